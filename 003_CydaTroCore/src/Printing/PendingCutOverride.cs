/*
 * Holds one cut-settings change together with its version, creation time and origin.
 */
namespace CydaTro.Core.Printing;

public sealed record PendingCutOverride(
    string CutMode,
    string? CutPaperName,
    bool DriverConfirmed,
    string BaseDesiredVersion,
    DateTimeOffset CreatedAt,
    string Origin);
