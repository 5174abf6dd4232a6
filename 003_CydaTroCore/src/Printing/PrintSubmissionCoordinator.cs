namespace CydaTro.Core.Printing;

/// <summary>
/// Runs one print request through the request ledger and the spooler: the request id is
/// claimed first, the spooler job id is recorded before the start counts, and the entry is
/// settled from the spooler's outcome. A repeated id returns the first job instead of printing
/// twice; a request that may already be in the queue is never submitted again.
/// </summary>
public sealed class PrintSubmissionCoordinator(PrintRequestLedger ledger, IPrintSpooler spooler)
{
    public PrintSubmitReport Submit(PrintSubmission submission, CancellationToken ct)
    {
        var s = submission;
        PrintSubmitReport Report(string state, int? jobId, string? reason, PrintFault? fault = null,
            bool duplicate = false, bool persisted = false)
            => new(s.RequestId, state, jobId, s.Printer, s.JobName, reason, fault, duplicate, persisted);

        var claim = ledger.Claim(s.RequestId, s.Printer, s.PayloadSha256, s.Kind.ToString());
        switch (claim.Decision)
        {
            case PrintClaimDecision.Invalid:
                return Report("rejected", null, "print_invalid_request");
            case PrintClaimDecision.StorageFailed:
                return Report("rejected", null, ledger.BlockedReason ?? "print_ledger_write_failed");
            case PrintClaimDecision.Conflict:
                return Report("conflict", null, "print_request_conflict");
            case PrintClaimDecision.ReturnSubmitted:
                return Report("submitted", claim.Entry!.JobId, "duplicate", claim.Entry.Fault,
                    duplicate: true, persisted: true);
            case PrintClaimDecision.Uncertain:
                return Report("uncertain", claim.Entry?.JobId, "print_outcome_uncertain");
        }

        int? started = null;
        SpoolerSubmitResult result;
        try
        {
            result = spooler.Submit(s, jobId =>
            {
                // The job id is durable before the spooler's start is acknowledged.
                if (!ledger.MarkStarted(s.RequestId, s.JobName, jobId))
                    throw new PrintJobRecordException("print_ledger_write_failed");
                started = jobId;
            }, ct);
        }
        catch (PrintJobRecordException ex)
        {
            // A job may exist that the ledger could not record: never reported as rejected.
            return Report("uncertain", started, ex.Message);
        }

        switch (result.Outcome)
        {
            case SpoolerSubmitOutcome.Submitted or SpoolerSubmitOutcome.Started
                when result.JobId is { } jobId:
                return Report("submitted", jobId, result.Message, result.Fault,
                    persisted: ledger.MarkSubmitted(s.RequestId, s.JobName, jobId, s.Printer));
            case SpoolerSubmitOutcome.NotStarted or SpoolerSubmitOutcome.NotSubmitted
                when started is null && result.JobId is null:
                var reason = result.Message ?? "print_not_submitted";
                ledger.MarkRejected(s.RequestId, reason, fault: result.Fault);
                return Report("rejected", null, reason, result.Fault);
            default:
                // Lost after start, or no job id to go with a submit: the job may print.
                return Report("uncertain", result.JobId ?? started, result.Message ?? "print_outcome_uncertain", result.Fault);
        }
    }
}
