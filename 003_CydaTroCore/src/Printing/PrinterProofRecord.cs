/*
 * Holds the stored proof record and the result of evaluating it. The status exposes a pass or fail
 * flag and a short display label that groups several failure states together.
 */
namespace CydaTro.Core.Printing;

public sealed record PrinterProof(string DeviceId, string Queue, string ProfileHash, DateTimeOffset TestedAtUtc, PrinterProofSource Source, string? RecordedBy = null, int? JobId = null, string? PrinterFingerprint = null);
public sealed record PrinterProofStatus(PrinterProofState State, string Reason)
{
    /// <summary>
    /// NotRequired counts as passing, so callers can gate on Valid alone whether or not printing is
    /// required.
    /// </summary>
    public bool Valid => State is PrinterProofState.Valid or PrinterProofState.NotRequired;
    /// <summary>
    /// Missing, Incomplete, SourceNotAccepted and FutureTimestamp all fall to the "unknown" label.
    /// </summary>
    public string Display => State switch
    {
        PrinterProofState.Valid => "valid",
        PrinterProofState.NotRequired => "not_required",
        PrinterProofState.Stale => "expired",
        PrinterProofState.DeviceMismatch or PrinterProofState.QueueMismatch or PrinterProofState.ProfileChanged or PrinterProofState.PrinterChanged => "mismatch",
        _ => "unknown"
    };
}
