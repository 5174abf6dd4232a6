using System;

namespace CydaTro.Core.Printing;

/// <summary>
/// Outcome of attempting to turn a confirmed diagnostic job into a PrinterProof.
/// </summary>
public sealed record PrinterProofCaptureResult(PrinterProof? Proof, string Reason)
{
    public bool Created => Proof is not null;
}

/// <summary>
/// Builds a <see cref="PrinterProof"/> from a confirmed diagnostic job — and ONLY
/// when every fact needed for trust is present and consistent.
///
/// This is where "проверенное диагностическое задание" becomes a durable,
/// machine-verifiable record.
///
/// Every missing/mismatched fact yields NO proof with an explicit reason.
/// </summary>
public static class PrinterProofCapture
{
    public static PrinterProofCaptureResult TryCreate(PrinterProofCaptureFacts f)
    {
        // Confirmation is checked first, so an unconfirmed job reports its own reason even when
        // other facts are also missing.
        if (f.JobVerdict.Confirmation != TestJobConfirmation.Confirmed)
            return new(null, "not_confirmed:" + f.JobVerdict.Reason);

        // A null or non-positive job id yields no proof; the unwrapped id is what the proof
        // records.
        if (f.JobId is not { } jobId || jobId <= 0)
            return new(null, "job_id_missing");

        // The job must be on the SAME queue we selected. A mismatch means the runtime
        // prints elsewhere.
        if (string.IsNullOrWhiteSpace(f.SelectedQueue) || string.IsNullOrWhiteSpace(f.JobQueue) ||
            !string.Equals(f.SelectedQueue, f.JobQueue, StringComparison.Ordinal))
            return new(null, "queue_mismatch");

        // The exact profile hash of the frozen config we just printed with. Unknown
        // hash = no proof (we cannot bind the proof to anything checkable).
        if (string.IsNullOrWhiteSpace(f.ProfileHash))
            return new(null, "profile_hash_unknown");

        // Printer identity recorded with the proof.
        if (string.IsNullOrWhiteSpace(f.PrinterFingerprint))
            return new(null, "printer_identity_unknown");

        // Durable anchor for cross-machine proof alignment.
        if (string.IsNullOrWhiteSpace(f.DeviceId))
            return new(null, "device_id_missing");

        // An unset DateTimeOffset equals default, so it is rejected; any other value is accepted.
        if (f.ObservedAtUtc == default)
            return new(null, "timestamp_missing");

        // Every string fact here has passed a non-blank check but is stored as given, untrimmed,
        // and the queue matched with case and spaces significant.
        return new(new PrinterProof(
            f.DeviceId,
            f.SelectedQueue, f.ProfileHash, f.ObservedAtUtc, PrinterProofSource.ConfirmedTestJob,
            f.RecordedBy, jobId, f.PrinterFingerprint), "created");
    }
}
