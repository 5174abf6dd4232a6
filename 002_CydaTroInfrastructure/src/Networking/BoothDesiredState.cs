/*
 * Maps the api's JSON device configuration onto an immutable record, using the initializer
 * defaults for any property the JSON omits.
 */
using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Desired device configuration cached from cydatro-api and exposed read-only to booth-core.
/// Extra fields from the api are ignored.
/// </summary>
public sealed record BoothDesiredState
{
    [JsonPropertyName("defaultLang")]
    public string DefaultLang { get; init; } = "nl";

    /// <summary>
    /// Record equality compares this array by reference, so two states with equal language lists
    /// are unequal unless they share one array.
    /// </summary>
    [JsonPropertyName("guestLangs")]
    public string[] GuestLangs { get; init; } = new[] { "nl" };

    [JsonPropertyName("serviceLang")]
    public string ServiceLang { get; init; } = "nl";

    [JsonPropertyName("guestLangPicker")]
    public bool GuestLangPicker { get; init; }

    [JsonPropertyName("input")]
    public string Input { get; init; } = "both";

    [JsonPropertyName("orientation")]
    public string Orientation { get; init; } = "portrait";

    /// <summary>
    /// Falls back to 0 when the JSON has no screenIndex.
    /// </summary>
    [JsonPropertyName("screenIndex")]
    public int ScreenIndex { get; init; }

    [JsonPropertyName("maintenance")]
    public bool Maintenance { get; init; }

    [JsonPropertyName("sessionsBlocked")]
    public bool SessionsBlocked { get; init; }

    [JsonPropertyName("blockReason")]
    public string? BlockReason { get; init; }

    /// <summary>
    /// Each instance gets its own new profile object when the JSON has no profile.
    /// </summary>
    [JsonPropertyName("profile")]
    public BoothDeviceProfile Profile { get; init; } = new BoothDeviceProfile();
}
