/*
 * Holds a printer configuration exchanged as JSON, each property bound to a snake_case key by
 * System.Text.Json attributes. Every property is nullable and init-only, so a key missing from the
 * payload stays null rather than becoming false or zero.
 */
using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Device-side printer config.
/// </summary>
public sealed record DevicePrinterConfig
{
    /// <summary>
    /// The attribute strings, not the C# names, must match the payload, so renaming a property
    /// keeps the wire format but editing an attribute changes it.
    /// </summary>
    [JsonPropertyName("selected_name")]
    public string? SelectedName { get; init; }

    [JsonPropertyName("mode")]
    public string? Mode { get; init; }

    [JsonPropertyName("target_url")]
    public string? TargetUrl { get; init; }

    [JsonPropertyName("auto")]
    public bool? Auto { get; init; }

    /// <summary>
    /// Null here means no value was supplied, which differs from an explicit zero.
    /// </summary>
    [JsonPropertyName("copies")]
    public int? Copies { get; init; }

    [JsonPropertyName("cut_mode")]
    public string? CutMode { get; init; }

    [JsonPropertyName("duplicate_strip")]
    public bool? DuplicateStrip { get; init; }

    [JsonPropertyName("cut_paper_name")]
    public string? CutPaperName { get; init; }

    [JsonPropertyName("cut_driver_confirmed")]
    public bool? CutDriverConfirmed { get; init; }

    [JsonPropertyName("strips_queue")]
    public string? StripsQueue { get; init; }

    [JsonPropertyName("full_photo_queue")]
    public string? FullPhotoQueue { get; init; }

    [JsonPropertyName("cut_marks")]
    public bool? CutMarks { get; init; }

    [JsonPropertyName("color_correct")]
    public bool? ColorCorrect { get; init; }

    [JsonPropertyName("brightness")]
    public int? Brightness { get; init; }

    [JsonPropertyName("contrast")]
    public int? Contrast { get; init; }

    [JsonPropertyName("saturation")]
    public int? Saturation { get; init; }

    [JsonPropertyName("gamma")]
    public int? Gamma { get; init; }

    [JsonPropertyName("shadow_lift")]
    public int? ShadowLift { get; init; }

    /// <summary>
    /// The four insets are separate nullable values, so a payload may set some sides and leave
    /// others null.
    /// </summary>
    [JsonPropertyName("inset_top")]
    public int? InsetTop { get; init; }

    [JsonPropertyName("inset_right")]
    public int? InsetRight { get; init; }

    [JsonPropertyName("inset_bottom")]
    public int? InsetBottom { get; init; }

    [JsonPropertyName("inset_left")]
    public int? InsetLeft { get; init; }
}
