namespace CydaTro.Core.Printing;

/// <summary>
/// One per-printer consumable read.
/// </summary>
public sealed record PrinterMediaReading
{
    /// <summary>
    /// Always set from the caller's queue; Accept fails a Read whose Queue differs.
    /// </summary>
    public required string Queue { get; init; }
    public string? Driver { get; init; }
    public string? Port { get; init; }
    /// <summary>machine-stable model id; null when the model is unsupported</summary>
    public string? ModelId { get; init; }
    public required PrinterMediaState State { get; init; }

    /// <summary>(estimated) remaining count; only meaningful when State == Read</summary>
    public int? Remaining { get; init; }
    /// <summary>unit of the remaining count; only meaningful when State == Read</summary>
    public string? Unit { get; init; }
    /// <summary>only meaningful when State == Read</summary>
    public string? MediaFormat { get; init; }
    /// <summary>stable channel id, e.g. "vendor:hiti:not_integrated" | "none"</summary>
    public required string Source { get; init; }
    public string? Serial { get; init; }
    /// <summary>
    /// Compared with the caller's now: a Read more than 5 s ahead or 120 s behind fails.
    /// </summary>
    public required DateTimeOffset ReadAtUtc { get; init; }
    public string? RawCode { get; init; }
    /// <summary>
    /// Machine code such as "timeout" or "reader_busy"; Describe shows unrecognized codes verbatim.
    /// </summary>
    public string? Reason { get; init; }
}
