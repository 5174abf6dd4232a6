namespace CydaTro.Core.Printing;

/// <summary>
/// Which cut config applies to a session. Precedence: an operator local choice
/// beats Beheer, Beheer beats the profile default.
/// </summary>
public sealed record EffectiveCutConfig(
    string CutMode,
    string? CutPaperName,
    bool DriverConfirmed,
    string Source,
    string PendingStatus)
{
    /// <summary>Whether strips will actually be cut.</summary>
    public bool Cuts => PrintPlan.OutputsPerSheet(CutMode) == 2 || (!string.IsNullOrWhiteSpace(CutMode)
        && !CutOverridePolicy.IsNoCut(CutMode));
}
