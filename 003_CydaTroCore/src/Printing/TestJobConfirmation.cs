namespace CydaTro.Core.Printing;

public sealed record TestJobVerdict(TestJobConfirmation Confirmation, string Reason);

/// <summary>
/// Classifies the last OBSERVED `PrintJobState` from `Get-PrintJob`. A job that
/// has vanished from the queue without being seen to print yields `Unresolved`,
/// never `Confirmed`.
/// </summary>
public static class TestJobConfirmationRules
{
    public static TestJobVerdict Classify(int? jobId, string? lastObservedJobStatus, bool jobStillListed, bool printerReportsError, bool timedOut)
    {
        // Checked before everything, even a printer error: without a job id no status counts.
        if (jobId is not > 0)
        {
            return new(TestJobConfirmation.Unresolved, "job_id_missing");
        }

        // Lowercased for case-insensitive matching; a null status matches nothing and falls
        // through.
        var status = (lastObservedJobStatus ?? string.Empty).ToLowerInvariant();
        // A printer error overrides any job status, including printed.
        if (printerReportsError)
        {
            return new(TestJobConfirmation.Failed, "printer_error");
        }

        // Failure words are tested before printed, so a combined status such as "printed, error"
        // is Failed.
        if (status.Contains("error") || status.Contains("offline") || status.Contains("paper")
            || status.Contains("deleted") || status.Contains("blocked") || status.Contains("user intervention"))
        {
            return new(TestJobConfirmation.Failed, $"job_status_failed:{status.Trim()}");
        }

        // "complete" is tested BEFORE `jobStillListed`: a healthy spooler holds a
        // Printed job in its queue briefly, and a normal listing must still read
        // as confirmed. Only an actual non-error Printed status is confirmed.
        if (status.Contains("printed") || status.Contains("complete"))
        {
            return new(TestJobConfirmation.Confirmed, "job_status_printed");
        }

        if (!jobStillListed)
        {
            // Vanished without ever being seen to print, so this is NOT success.
            return new(TestJobConfirmation.Unresolved, "job_status_missing");
        }

        // Reached only while the job is still listed; a vanished job reports missing even after
        // timeout.
        if (timedOut)
        {
            return new(TestJobConfirmation.Unresolved, "job_status_timeout");
        }

        // Still listed, no timeout, no final status yet.
        return new(TestJobConfirmation.Pending, "job_pending");
    }
}

/// <summary>
/// Every fact a proof capture needs, carried as ONE value.
/// </summary>
public sealed record PrinterProofCaptureFacts
{
    public required string DeviceId { get; init; }
    /// <summary>The operator's selected route; the proof is valid for this queue only.</summary>
    public required string SelectedQueue { get; init; }
    /// <summary>The queue the anchor job was submitted under; it can differ from
    /// the selected queue.</summary>
    public required string JobQueue { get; init; }
    public required int? JobId { get; init; }
    public required TestJobVerdict JobVerdict { get; init; }
    public required string ProfileHash { get; init; }
    public required string PrinterFingerprint { get; init; }
    public required DateTimeOffset ObservedAtUtc { get; init; }
    public string? RecordedBy { get; init; }
}
