using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// The print/collage template of an experience: canvas size in pixels, background, frame overlay,
/// photo slots (in percent of the canvas) and free design elements kept as raw JSON.
/// </summary>
public sealed record DeviceExperienceTemplate
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;
    [JsonPropertyName("version")] public int? Version { get; init; }
    [JsonPropertyName("width")] public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
    [JsonPropertyName("background")] public string? Background { get; init; }
    [JsonPropertyName("backgroundImage")] public string? BackgroundImage { get; init; }
    [JsonPropertyName("backgroundGradient")] public DeviceExperienceStripGradient? BackgroundGradient { get; init; }
    [JsonPropertyName("frameOverlay")] public string? FrameOverlay { get; init; }
    /// <summary>A missing key leaves an empty array rather than null.</summary>
    [JsonPropertyName("slots")] public DeviceExperienceTemplateSlot[] Slots { get; set; } = [];
    [JsonPropertyName("elements")] public JsonElement[] Elements { get; set; } = [];
}

/// <summary>A linear background gradient from From to To at Angle degrees, drawn when Enabled.</summary>
public sealed record DeviceExperienceStripGradient(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("to")] string To,
    [property: JsonPropertyName("angle")] double Angle);

/// <summary>What a session delivers: print (copies, automatic) and the share QR.</summary>
public sealed record DeviceExperienceOutputs
{
    [JsonPropertyName("printActive")] public bool PrintActive { get; init; }
    [JsonPropertyName("printAuto")] public bool PrintAuto { get; init; }
    [JsonPropertyName("printCopies")] public int PrintCopies { get; init; } = 1;
    [JsonPropertyName("qrActive")] public bool QrActive { get; init; }
}
