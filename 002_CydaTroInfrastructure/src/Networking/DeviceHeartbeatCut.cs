/*
 * Defines the immutable cut state for one heartbeat, mapped to snake_case JSON keys by
 * System.Text.Json through JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

// De rijdeling die de agent bij iedere heartbeat meestuurt.
public sealed record DeviceHeartbeatCut
{
    [JsonPropertyName("printer")]
    public string? Printer { get; init; }

    [JsonPropertyName("cutter_supported")]
    public required string CutterSupported { get; init; }

    [JsonPropertyName("method")]
    public required string Method { get; init; }

    [JsonPropertyName("supported_cut_modes")]
    public string[] SupportedCutModes { get; init; } = Array.Empty<string>();

    [JsonPropertyName("active_cut_mode")]
    public required string ActiveCutMode { get; init; }

    /// <summary>
    /// A missing key leaves this false. The same holds for the other bool flags.
    /// </summary>
    [JsonPropertyName("cut_requested")]
    public bool CutRequested { get; init; }

    [JsonPropertyName("layout_two_up")]
    public bool LayoutTwoUp { get; init; }

    [JsonPropertyName("paper_names")]
    public string[] PaperNames { get; init; } = Array.Empty<string>();

    [JsonPropertyName("cut_paper_candidates")]
    public string[] CutPaperCandidates { get; init; } = Array.Empty<string>();

    [JsonPropertyName("cut_paper_name")]
    public string? CutPaperName { get; init; }

    [JsonPropertyName("block_reason")]
    public string? BlockReason { get; init; }

    [JsonPropertyName("block_text")]
    public string? BlockText { get; init; }

    [JsonPropertyName("driver_cut_option")]
    public string? DriverCutOption { get; init; }

    [JsonPropertyName("manual_driver_cut_required")]
    public bool ManualDriverCutRequired { get; init; }
}
