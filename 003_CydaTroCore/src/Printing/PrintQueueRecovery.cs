namespace CydaTro.Core.Printing;

/// <summary>
/// Decides what to do with a print job whose pickup did not happen, independent
/// of the print engine.
///
/// Per the Canon/OpenPrinting findings: when a job is rejected after the listing
/// step (the driver's synchronous status popup failed to dispatch), the job is
/// sometimes still in the system queue and prints, so blindly resubmitting that
/// exact job would print two copies. The safe rule is therefore: only resubmit a
/// job after a recovery has proven it is no longer in the queue, and prefer news
/// on the screen over silent retries.
/// </summary>
public static class PrintQueueRecovery
{
    /// <summary>Hard cap on total attempts for one logical copy.</summary>
    public const int MaxAttempts = 3;

    /// <summary>What to do after a failure, given how the job failed.</summary>
    public static PrintRecoveryPlan Plan(PrintAttemptRecord record)
    {
        // Queued, Printing, Completed and PaperProblem are handled before the attempt cap, so a
        // paper problem always waits for staff and never becomes GiveUp.
        switch (record.State)
        {
            case PrintJobState.Queued:
            case PrintJobState.Printing:
            case PrintJobState.Completed:
                // None means the job is in or through the queue, so resubmitting it could print a
                // second copy.
                return new PrintRecoveryPlan(PrintRecoveryAction.None, 0, "Opdracht staat in de wachtrij.");
            case PrintJobState.PaperProblem:
                return new PrintRecoveryPlan(
                    PrintRecoveryAction.WaitForOperator,
                    0,
                    "Papier op of papierstoring: eerst bijvullen of vrijmaken, daarna herdrukken.");
        }

        // Only failure states reach this cap: at 3 or more attempts no further automatic resubmit
        // is offered.
        if (record.Attempts >= MaxAttempts)
        {
            return new PrintRecoveryPlan(
                PrintRecoveryAction.GiveUp,
                0,
                "Na meerdere pogingen niet in de wachtrij gekomen; melden en handmatig herdrukken.");
        }

        switch (record.State)
        {
            case PrintJobState.NoJobCreated:
                // Never appeared in the queue: safe to offer again shortly.
                return new PrintRecoveryPlan(PrintRecoveryAction.Requeue, 5, "Opdracht niet teruggezien in de wachtrij; opnieuw aanbieden.");
            case PrintJobState.Offline:
                // Printer or service offline: come back once it may be up again,
                // without hammering the port of a printer that is powered off.
                return new PrintRecoveryPlan(PrintRecoveryAction.Requeue, 30, "Printer of wachtrij offline; over 30 seconden opnieuw aanbieden.");
            // Any other failure state, including Unknown, is offered again after 10 seconds.
            default:
                return new PrintRecoveryPlan(PrintRecoveryAction.Requeue, 10, "Printerfout; opnieuw aanbieden.");
        }
    }

    /// <summary>
    /// Jobs still worth resubmitting right after the helper is restarted: the
    /// ones the spooler had when the helper stopped are already in the system
    /// queue and will print, so they are excluded; jobs that never made it in
    /// are the ones to offer again.
    /// </summary>
    public static IReadOnlyList<PrintAttemptRecord> AfterRestart(IEnumerable<PrintAttemptRecord> records)
    {
        // Queued and Printing jobs are left out because they are already in the system queue;
        // confirmed prints and jobs at the cap are dropped too.
        return records
            .Where(
                record => record.State is PrintJobState.NoJobCreated or PrintJobState.Offline or PrintJobState.Unknown)
            .Where(record => !record.PhysicallyConfirmed && record.Attempts < MaxAttempts)
            .ToList();
    }

    /// <summary>
    /// Whether an operator-initiated reprint of a previously terminal attempt is
    /// allowed.
    /// </summary>
    public static bool AllowReprint(PrintJobState state)
    {
        return PrintJobTracking.AllowReprint(state);
    }
}
