/*
 * Describes the JSON shape of a device welcome screen and its background videos for
 * System.Text.Json, which maps each property by the explicit name in its attribute. Initializers
 * act as defaults only when a key is absent from the JSON; an explicit null still overwrites the
 * nullable ones.
 */
using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

public sealed record DeviceExperienceScreen
{
    [JsonPropertyName("themePack")] public string? ThemePack { get; init; }
    [JsonPropertyName("backgroundVideo")] public DeviceExperienceVideo? BackgroundVideo { get; init; }
    /// <summary>
    /// Starts empty so an omitted key leaves a usable array instead of null.
    /// </summary>
    [JsonPropertyName("backgroundVideos")] public DeviceExperienceVideo[] BackgroundVideos { get; init; } = [];
    [JsonPropertyName("backgroundImagePortrait")] public string? BackgroundImagePortrait { get; init; }
    [JsonPropertyName("id")] public string Id { get; init; } = "default-welcome";
    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;
    [JsonPropertyName("layout")] public string Layout { get; init; } = "standard";
    [JsonPropertyName("headline")] public string Headline { get; init; } = string.Empty;
    [JsonPropertyName("subline")] public string Subline { get; init; } = string.Empty;
    [JsonPropertyName("backgroundImage")] public string? BackgroundImage { get; init; }
    /// <summary>
    /// Colors and fit fall back to these values only when the key is missing; because the
    /// properties are nullable, a JSON null clears them.
    /// </summary>
    [JsonPropertyName("backgroundColor")] public string? BackgroundColor { get; init; } = "#071A31";
    [JsonPropertyName("backgroundFit")] public string? BackgroundFit { get; init; } = "cover";
    [JsonPropertyName("textColor")] public string? TextColor { get; init; } = "#FFFFFF";
    [JsonPropertyName("accentColor")] public string? AccentColor { get; init; } = "#16559D";
    [JsonPropertyName("orientation")] public string Orientation { get; init; } = "landscape";
    [JsonPropertyName("liveCamera")] public bool LiveCamera { get; init; }
    /// <summary>
    /// The three Show flags default to true, while LiveCamera stays false unless the JSON sets it.
    /// </summary>
    [JsonPropertyName("showTitle")] public bool ShowTitle { get; init; } = true;
    [JsonPropertyName("showInstruction")] public bool ShowInstruction { get; init; } = true;
    [JsonPropertyName("showStartButton")] public bool ShowStartButton { get; init; } = true;
}

public sealed record DeviceExperienceVideo
{
    [JsonPropertyName("url")] public string Url { get; init; } = "";
    [JsonPropertyName("durationS")] public double DurationS { get; init; }
    /// <summary>
    /// Both focus coordinates default to 50 when omitted.
    /// </summary>
    [JsonPropertyName("focusX")] public double FocusX { get; init; } = 50;
    [JsonPropertyName("focusY")] public double FocusY { get; init; } = 50;
}
