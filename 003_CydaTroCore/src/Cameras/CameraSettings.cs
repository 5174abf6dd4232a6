namespace CydaTro.Core.Cameras;

using System.Text.Json;

/// <summary>The operator's camera setting — what 18_areas.js already SAVES
/// (data/camera-settings.json: source / selected_camera_id / dcc_route) and, after
/// this landing, the output choices beside them. Absent file ⇒ defaults identical to
/// the page's own defaults.
///
/// OutputMode Camera/Derived add OPTIONAL size fields: an absent or unparsable file
/// means Original — exactly what every installation has today.</summary>
public sealed record CameraSettings
{
    /// <summary>
    /// These defaults are exactly what Parse returns for an absent or non-object value.
    /// </summary>
    public CameraSourcePreference Source { get; init; } = CameraSourcePreference.Auto;
    // External DCC's named genus is the RAW serial — the page's own label can be ambiguous.
    public string? SelectedCameraId { get; init; }
    public DccRoute Route { get; init; } = DccRoute.Managed;
    public CameraOutputMode OutputMode { get; init; } = CameraOutputMode.Original;
    /// <summary>
    /// Null whenever OutputMode is Original. Parse keeps the sizes only for Camera or Derived with
    /// both edges in 16–12000.
    /// </summary>
    public int? RequestedWidth { get; init; }    // px, only for Camera/Derived
    public int? RequestedHeight { get; init; }
    /// <summary>
    /// Parse only ever yields 0, 90, 180 or 270.
    /// </summary>
    public int MountRotation { get; init; }
    public string? MicrophoneId { get; init; }   // null = automatic
}

public static class CameraSettingsConfig
{
    /// <summary>Tolerant, total, bounded: an unknown enum value falls back to its
    /// default; for Camera/Derived a missing or out-of-range size outside 16–12000 px
    /// refuses the MODE (→ Original).</summary>
    public const int MaxRequestedEdge = 12000;

    /// <summary>
    /// A null element or non-object JSON gives all defaults. Inside an object, each field falls
    /// back on its own.
    /// </summary>
    public static CameraSettings Parse(JsonElement? element)
    {
        if (element is null || element.Value.ValueKind != JsonValueKind.Object)
            return new CameraSettings();
        var e = element.Value;

        string? id = Str(e, "selected_camera_id");
        // Only the id is dropped, and the rest of the settings still load.
        if (!DccProtocol.IsSafeSerial(id)) id = null;      // an unsafe serial is dropped, not rejected as a whole

        // The match is exact and case-sensitive, so "Camera" falls back to Original.
        var output = (Str(e, "output_mode")) switch
        {
            "camera" => CameraOutputMode.Camera,
            "derived" => CameraOutputMode.Derived,
            _ => CameraOutputMode.Original                 // 0c contract: absent/unknown ⇒ Original
        };
        int? w = Int(e, "requested_width"), h = Int(e, "requested_height");
        // Both edges must be in range. 6000 × 4000 keeps Camera mode, while 6000 with no height,
        // or 12001 × 8000, falls back to Original.
        bool sizeOk = w is >= 16 and <= MaxRequestedEdge && h is >= 16 and <= MaxRequestedEdge;
        if (output != CameraOutputMode.Original && !sizeOk) output = CameraOutputMode.Original;

        // Microphone (Plug&Play id): absent/non-string/empty/control-filled ⇒ null ("automatic").
        string? mic = Str(e, "microphone_id");
        // Kept only when it has 1–512 characters and no control characters.
        if (mic is { Length: > 0 and <= 512 } && !mic.Any(char.IsControl)) { /* keep */ } else mic = null;

        // Route is ExistingExternalDcc only for the exact string "existing"; anything else is
        // Managed.
        return new CameraSettings
        {
            Source = Str(e, "source") switch
            {
                "dslr" => CameraSourcePreference.Dslr,
                "uvc" => CameraSourcePreference.Uvc,
                _ => CameraSourcePreference.Auto
            },
            SelectedCameraId = id,
            MicrophoneId = mic,
            Route = Str(e, "dcc_route") == "existing" ? DccRoute.ExistingExternalDcc : DccRoute.Managed,
            OutputMode = output,
            RequestedWidth = output == CameraOutputMode.Original ? null : w,
            RequestedHeight = output == CameraOutputMode.Original ? null : h,
            MountRotation = Int(e, "mount_rotation") is 90 or 180 or 270 ? Int(e, "mount_rotation")!.Value : 0
        };
    }

    /// <summary>What the operator's setting REQUESTS at readiness — "requested" stays
    /// visible until an observed original confirms it; the CR2 stays original.</summary>
    public static string RequestedOutcome(CameraSettings s, int actualWidth, int actualHeight) =>
        s.OutputMode switch
        {
            CameraOutputMode.Original => "original_only",
            CameraOutputMode.Derived => "derived_pending",
            _ when (actualWidth == s.RequestedWidth && actualHeight == s.RequestedHeight) ||
                   (actualWidth == s.RequestedHeight && actualHeight == s.RequestedWidth) => "camera_matched",
            _ => "camera_mismatch"
        };

    /// <summary>
    /// Non-string values, JSON null included, read as absent.
    /// </summary>
    private static string? Str(in JsonElement e, string k) =>
        e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    /// <summary>
    /// Only JSON numbers that fit an Int32 count. A string "6000" or the number 6000.5 reads as
    /// null.
    /// </summary>
    private static int? Int(in JsonElement e, string k) =>
        e.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int i) ? i : null;
}
