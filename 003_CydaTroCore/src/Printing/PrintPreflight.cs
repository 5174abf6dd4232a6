namespace CydaTro.Core.Printing;

public enum PrintSourceKind
{
    /// <summary>Template-layout output whose placements become planner slots.</summary>
    StripLayout,
    /// <summary>Full single-output composition.</summary>
    FullSheet,
}

/// <summary>
/// The printability contract between a source image and the paper under it, computed once in the
/// core and named in the audit line: what the file is, what the sheet is, what will really land where.
/// </summary>
public sealed record PrintPreflight(
    bool Pass,
    string Reason,
    PrintSourceKind SourceKind,
    int OutputsPerSheet,
    int Placements,
    bool Landscape,
    int ImageWidth,
    int ImageHeight,
    int SheetWidth,
    int SheetHeight,
    float SlotWidth,
    float SlotHeight,
    double AspectMismatch,
    bool Letterboxed)
{
    /// <summary>
    /// Sizes are divided by 100 and labelled inches, so 600x400 prints as 6x4in. StripLayout is
    /// written as single_strip. The mismatch uses the current culture's percent format.
    /// </summary>
    public string Describe(string? driverPaper, string? cutRoute) =>
        $"preflight {(Pass ? "PASS" : "FAIL")} reason={Reason} source={ImageWidth}x{ImageHeight} " +
        $"{(SourceKind == PrintSourceKind.FullSheet ? "full_sheet" : "single_strip")} " +
        $"plan={OutputsPerSheet}-up placements={Placements} paper='{driverPaper}' " +
        $"sheet={SheetWidth / 100.0:0.##}x{SheetHeight / 100.0:0.##}in " +
        $"orientation={(Landscape ? "landscape" : "portrait")} slot={SlotWidth / 100.0:0.##}x{SlotHeight / 100.0:0.##}in " +
        $"mismatch={AspectMismatch:P1}{(Letterboxed ? " fit_letterbox" : "")} " +
        $"cut={cutRoute ?? "none"}";
}
