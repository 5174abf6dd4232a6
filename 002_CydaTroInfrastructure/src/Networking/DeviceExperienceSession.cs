/*
 * Holds per-device session settings as an immutable record that System.Text.Json reads and writes
 * under the camelCase key named on each property. Every non-nullable property has an initializer
 * or its type default, so a payload that leaves out a key still gives a fully populated object.
 * The three nullable properties have no initializer and stay null when their key is absent, which
 * keeps "not sent" apart from any real value.
 */
using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Sealed record: equality compares property values, and because every setter is init-only, changed
/// copies are made with a with expression.
/// </summary>
public sealed record DeviceExperienceSession
{
    [JsonPropertyName("captureTimeZone")]
    public string CaptureTimeZone { get; init; } = "Europe/Amsterdam";

    /// <summary>
    /// Record equality compares this array by reference, so two sessions with the same modes are
    /// equal only when they share one array instance.
    /// </summary>
    [JsonPropertyName("captureModes")]
    public string[] CaptureModes { get; init; } = ["photo"];

    [JsonPropertyName("photoCount")]
    public int PhotoCount { get; init; } = 1;

    [JsonPropertyName("countdownSeconds")]
    public int CountdownSeconds { get; init; } = 3;

    [JsonPropertyName("countdownAnimation")]
    public string CountdownAnimation { get; init; } = "pop";

    [JsonPropertyName("countdownStyle")]
    public string CountdownStyle { get; init; } = "spectacular";

    [JsonPropertyName("effectFlash")]
    public bool EffectFlash { get; init; } = true;

    [JsonPropertyName("effectSound")]
    public bool EffectSound { get; init; }

    [JsonPropertyName("countdownSound")]
    public bool CountdownSound { get; init; } = true;

    [JsonPropertyName("resultCelebration")]
    public string ResultCelebration { get; init; } = "confetti";

    [JsonPropertyName("countdownRing")]
    public bool CountdownRing { get; init; }

    [JsonPropertyName("countdownSize")]
    public double CountdownSize { get; init; } = 45;

    [JsonPropertyName("countdownFinalWord")]
    public string CountdownFinalWord { get; init; } = string.Empty;

    [JsonPropertyName("prepareSeconds")]
    public double PrepareSeconds { get; init; }

    [JsonPropertyName("betweenPhotosMs")]
    public double BetweenPhotosMs { get; init; } = 1800;

    [JsonPropertyName("previewMs")]
    public double PreviewMs { get; init; } = 2000;

    [JsonPropertyName("completeMs")]
    public double CompleteMs { get; init; } = 10000;

    /// <summary>
    /// Nullable with no initializer, so a missing or null key leaves this null instead of falling
    /// back to a number.
    /// </summary>
    [JsonPropertyName("completeWaitMs")]
    public double? CompleteWaitMs { get; init; }

    [JsonPropertyName("jpegQuality")]
    public double JpegQuality { get; init; } = 0.97;

    [JsonPropertyName("reviewMode")]
    public string ReviewMode { get; init; } = "auto";

    [JsonPropertyName("reviewSeconds")]
    public double ReviewSeconds { get; init; } = 12;

    [JsonPropertyName("maxRetakes")]
    public int MaxRetakes { get; init; } = 1;

    [JsonPropertyName("allowAnotherSet")]
    public bool AllowAnotherSet { get; init; } = true;

    [JsonPropertyName("liveCameraOnIdle")]
    public bool LiveCameraOnIdle { get; init; } = true;

    [JsonPropertyName("mirrorPreview")]
    public bool MirrorPreview { get; init; } = true;

    [JsonPropertyName("mirrorSaved")]
    public bool MirrorSaved { get; init; }

    [JsonPropertyName("modeChooserMs")]
    public double ModeChooserMs { get; init; } = 15000;

    [JsonPropertyName("motionSeconds")]
    public double MotionSeconds { get; init; } = 3;

    [JsonPropertyName("slomoFactor")]
    public double SlomoFactor { get; init; } = 2.5;

    /// <summary>
    /// Both testimonial settings are nullable with no initializer, so null here means the payload
    /// gave no value.
    /// </summary>
    [JsonPropertyName("testimonialSeconds")]
    public double? TestimonialSeconds { get; init; }

    [JsonPropertyName("testimonialRetake")]
    public bool? TestimonialRetake { get; init; }
}
