/*
 * One slot read from the JSON keys x, y, w, h and radius, with w and h mapped to Width and Height;
 * Photo is nullable, so an absent key leaves null, not zero.
 */
using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

public sealed record DeviceExperienceTemplateSlot
{
    [JsonPropertyName("x")]
    public double X { get; init; }

    [JsonPropertyName("y")]
    public double Y { get; init; }

    [JsonPropertyName("w")]
    public double Width { get; init; }

    [JsonPropertyName("h")]
    public double Height { get; init; }

    [JsonPropertyName("radius")]
    public double Radius { get; init; }

    [JsonPropertyName("photo")]
    public int? Photo { get; init; }
}
