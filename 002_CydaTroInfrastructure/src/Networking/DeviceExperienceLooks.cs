/*
 * Holds device experience settings read from JSON, with initializer defaults used for any property
 * the JSON leaves out. The looks record turns its chroma-key and background settings into two core
 * fact records: virtual-background facts and greenscreen facts. Both conversions round the numeric
 * settings to integers with Math.Round's default midpoint-to-even rule, so 2.5 becomes 2.
 */
using System.Text.Json.Serialization;
using CydaTro.Core.Looks;

namespace CydaTro.Infrastructure.Networking;

public sealed record DeviceExperienceLooks
{
    [JsonPropertyName("enabled")] public bool Enabled { get; init; }
    [JsonPropertyName("backgroundEnabled")] public bool BackgroundEnabled { get; init; }
    [JsonPropertyName("backgroundMode")] public string BackgroundMode { get; init; } = "chroma";
    [JsonPropertyName("backgroundPick")] public string BackgroundPick { get; init; } = "gast";
    [JsonPropertyName("chromaColor")] public string ChromaColor { get; init; } = "#22b14c";
    [JsonPropertyName("chromaTolerance")] public double ChromaTolerance { get; init; } = 32;
    [JsonPropertyName("chromaSoftness")] public double ChromaSoftness { get; init; } = 18;
    [JsonPropertyName("chromaDespill")] public double ChromaDespill { get; init; } = 60;
    [JsonPropertyName("chromaEdgeRefine")] public double ChromaEdgeRefine { get; init; } = 25;
    /// <summary>
    /// Has no initializer, so it defaults to 0, which is the middle of the -100..100 range that
    /// ToVirtualFacts clamps it to.
    /// </summary>
    [JsonPropertyName("chromaMaskAdjust")] public double ChromaMaskAdjust { get; init; }
    [JsonPropertyName("chooserSeconds")] public double ChooserSeconds { get; init; } = 15;
    [JsonPropertyName("backgrounds")] public DeviceExperienceLookBackground[] Backgrounds { get; init; } = [];

    /// <summary>
    /// Mask adjust and edge refine are clamped and then rounded; chooser seconds are rounded and
    /// then clamped to 3..120, so 1.4 gives 3 and 500 gives 120. A blank or whitespace label falls
    /// back to the background's id.
    /// </summary>
    public VirtualBackgroundFacts ToVirtualFacts()
        => new(
            BackgroundEnabled,
            BackgroundMode,
            BackgroundPick,
            (int)Math.Round(Math.Clamp(ChromaMaskAdjust, -100, 100)),
            (int)Math.Round(Math.Clamp(ChromaEdgeRefine, 0, 100)),
            (int)Math.Clamp(Math.Round(ChooserSeconds), 3, 120),
            Backgrounds
                .Select(b => new VirtualBackgroundOption(b.Id, string.IsNullOrWhiteSpace(b.Label) ? b.Id : b.Label, b.Url))
                .ToArray());

    /// <summary>
    /// Unlike ToVirtualFacts, nothing is clamped here, so a tolerance of 400.6 passes through as
    /// 401. Only each background's URL is kept.
    /// </summary>
    public GreenscreenLookFacts ToFacts()
        => new(
            Enabled,
            BackgroundEnabled,
            BackgroundMode,
            BackgroundPick,
            ChromaColor,
            (int)Math.Round(ChromaTolerance),
            (int)Math.Round(ChromaSoftness),
            (int)Math.Round(ChromaDespill),
            Backgrounds.Select(b => b.Url).ToArray());
}

public sealed record DeviceExperienceLookBackground
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("url")] public string Url { get; init; } = "";
    [JsonPropertyName("label")] public string Label { get; init; } = "";
}

public sealed record DeviceExperienceNativeAi
{
    [JsonPropertyName("enabled")] public bool Enabled { get; init; }
    [JsonPropertyName("reason")] public string Reason { get; init; } = "";
    /// <summary>
    /// Given in milliseconds, unlike ChooserSeconds on the looks record, which is in seconds.
    /// </summary>
    [JsonPropertyName("choiceMs")] public double ChoiceMs { get; init; } = 9000;
    [JsonPropertyName("maxPhotosPerSession")] public int MaxPhotosPerSession { get; init; } = 1;
    [JsonPropertyName("styles")] public DeviceExperienceNativeAiStyle[] Styles { get; init; } = [];
}

public sealed record DeviceExperienceNativeAiStyle
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("label")] public string Label { get; init; } = "";
    [JsonPropertyName("hint")] public string Hint { get; init; } = "";
    [JsonPropertyName("stripUse")] public string StripUse { get; init; } = "ai";
    [JsonPropertyName("previewUrl")] public string PreviewUrl { get; init; } = "";
}
