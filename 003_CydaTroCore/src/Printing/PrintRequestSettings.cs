namespace CydaTro.Core.Printing;

/// <summary>
/// Per-request printing options: the helper receives these alongside the
/// PNG path and applies them to this job's driver.
/// </summary>
public sealed record PrintRequestSettings
{
    public string? MediaLabel { get; init; }
    /// <summary>
    /// Defaults to one copy when the request does not set it.
    /// </summary>
    public int Copies { get; init; } = 1;
    public bool Cut { get; init; }
    public bool ColorCorrection { get; init; }
    /// <summary>DS-RX1 double-strip: one 4x6 that is cut into two strips.</summary>
    public bool DoubleStrip { get; init; }
    public string? CutPaperName { get; init; }
}
