/*
 * Holds the latest camera status as an immutable snapshot and turns it into nested dictionaries
 * with snake_case keys for telemetry. A producer builds a complete CameraTelemetrySnapshot and
 * passes it to CameraTelemetry.Publish, which swaps one shared reference. A reader takes Current
 * and calls ToTelemetry on it, so it sees one whole snapshot rather than a mix of fields. Current
 * stays null until the first Publish.
 */
using System.Linq;
using System.Threading;

namespace CydaTro.Core.Cameras;

/// <summary>
/// Canonieke momentopname van de camerastatus, gepubliceerd via
/// <see cref="CameraTelemetry"/> en als telemetrie uit te lezen.
/// </summary>
public sealed record CameraTelemetrySnapshot
{
    /// <summary>
    /// A snapshot built without these values reports "none", "none" and "dcc_unavailable", so
    /// telemetry shows an explicit state instead of null.
    /// </summary>
    public string Source { get; init; } = "none";
    public string DccOwner { get; init; } = "none";
    public string Selection { get; init; } = "dcc_unavailable";
    public string? SelectedCameraId { get; init; }
    public string? ConfiguredCameraId { get; init; }
    public string? Model { get; init; }
    public string? CatalogModel { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a snapshot with no cameras emits an empty "cameras" list.
    /// </summary>
    public IReadOnlyList<DccCameraEntry> Cameras { get; init; } = Array.Empty<DccCameraEntry>();
    public CameraCapabilitySet? Capabilities { get; init; }
    /// <summary>
    /// Recovery "idle" and OutputMode "original" are what telemetry shows until a publisher sets
    /// them.
    /// </summary>
    public string Recovery { get; init; } = "idle";
    public string? LastFault { get; init; }
    public DateTimeOffset? DetectedAt { get; init; }
    public string OutputMode { get; init; } = "original";
    public int? RequestedWidth { get; init; }
    public int? RequestedHeight { get; init; }
    public CameraOriginalRecord? LastOriginal { get; init; }
    public string? LastRefusal { get; init; }
    public SlomoModeEvidence? Slomo { get; init; }

    /// <summary>
    /// Builds a fresh dictionary on every call. Missing optional parts such as capabilities,
    /// last_original and slomo appear as keys with null values rather than being left out.
    /// catalog_source is filled only when CatalogModel is set. Each camera's catalog entry is
    /// looked up by model first and then by name, and is null when neither matches. Timestamps use
    /// the round-trip "O" format, which keeps the offset.
    /// </summary>
    public Dictionary<string, object?> ToTelemetry() => new()
    {
        ["source"] = Source,
        ["dcc_owner"] = DccOwner,
        ["selection"] = Selection,
        ["selected_camera_id"] = SelectedCameraId,
        ["configured_camera_id"] = ConfiguredCameraId,
        ["model"] = Model,
        ["catalog_model"] = CatalogModel,
        ["catalog_source"] = CatalogModel is null ? null : DccCatalog.Source,
        ["cameras"] = Cameras.Select(c => new Dictionary<string, object?>
        {
            ["id"] = c.Serial,
            ["model"] = c.Model,
            ["name"] = c.Name,
            ["catalog"] = (DccCatalog.Find(c.Model) ?? DccCatalog.Find(c.Name)) is { } hit ? hit.Model : null,
        }).ToList(),
        ["capabilities"] = Capabilities is null ? null : new Dictionary<string, object?>
        {
            ["capture"] = Cap(Capabilities.Capture),
            ["file_transfer"] = Cap(Capabilities.FileTransfer),
            ["live_view"] = Cap(Capabilities.LiveView),
            ["video"] = Cap(Capabilities.Video),
            ["autofocus"] = Cap(Capabilities.Autofocus),
        },
        ["recovery"] = Recovery,
        ["last_fault"] = LastFault,
        ["detected_at"] = DetectedAt?.ToString("O"),
        ["output"] = new Dictionary<string, object?>
        {
            ["mode"] = OutputMode,
            ["requested_width"] = RequestedWidth,
            ["requested_height"] = RequestedHeight,
        },
        ["last_original"] = LastOriginal is null ? null : new Dictionary<string, object?>
        {
            ["width"] = LastOriginal.Width,
            ["height"] = LastOriginal.Height,
            ["bytes"] = LastOriginal.Bytes,
            ["sha256"] = LastOriginal.Sha256,
            ["has_exif"] = LastOriginal.HasExif,
            ["backend"] = LastOriginal.Backend,
            ["camera_id"] = LastOriginal.CameraId,
            ["at"] = LastOriginal.PersistedAtUtc.ToString("O"),
            ["proof"] = CameraOriginal.WireProof(LastOriginal.Proof),
            ["requested_outcome"] = LastOriginal.RequestedOutcome,
            ["inspect_ms"] = LastOriginal.InspectMs,
        },
        ["last_refusal"] = LastRefusal,
        ["slomo"] = Slomo is null ? null : new Dictionary<string, object?>
        {
            ["available"] = Slomo.Available,
            ["reason"] = Slomo.Reason,
            ["width"] = Slomo.Mode?.Width,
            ["height"] = Slomo.Mode?.Height,
            ["format"] = Slomo.Mode?.Format,
            ["requested_fps"] = Slomo.Mode?.Fps,
            ["measured_fps"] = Slomo.MeasuredFps,
            ["measurement_seconds"] = Slomo.MeasurementSeconds,
            ["fresh_frames"] = Slomo.FreshFrames,
            ["checked_at"] = Slomo.CheckedAt.ToString("O"),
        },
    };

    /// <summary>
    /// Flattens one capability into its wire status, wire source and free-text detail, and is used
    /// for each of the five capability keys.
    /// </summary>
    private static Dictionary<string, object?> Cap(CameraCapability c) => new()
    {
        ["status"] = c.Wire(),
        ["source"] = c.WireSource(),
        ["detail"] = c.Detail,
    };
}

public static class CameraTelemetry
{
    /// <summary>
    /// Shared across threads and replaced as a whole by Publish, so Volatile read and write are
    /// enough to pass a fully built snapshot to readers.
    /// </summary>
    private static CameraTelemetrySnapshot? _current;
    public static CameraTelemetrySnapshot? Current => Volatile.Read(ref _current);

    /// <summary>
    /// Last writer wins; the earlier snapshot is dropped and no history is kept.
    /// </summary>
    public static void Publish(CameraTelemetrySnapshot s) => Volatile.Write(ref _current, s);
}
