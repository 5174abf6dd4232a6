namespace CydaTro.Core.Runtime;

/// <summary>
/// Toestand die de planner toetst om te beslissen of een herstart veilig is.
/// </summary>
public sealed record ShutdownState(bool ActivePaidSession, bool ActivePrintJob, int PendingUploads);

public sealed record RebootPlan(RebootGuard Guard, bool BlockNewSessions, bool MarkSessionInterrupted,
    bool PreserveUploadQueue, bool SuppressPrintReplay, string Reason);

public static class RebootPlanner
{
    /// <summary>
    /// Bouw een herstartplan. Een betaalde sessie of printopdracht blokkeert een herstart
    /// (`BlockedActiveSession` resp. `BlockedActivePrintJob`), behalve bij een noodgeval.
    /// </summary>
    public static RebootPlan Plan(ShutdownState state, bool emergency, string reason)
    {
        // The session rule is listed first, so when both are active the refusal names the session.
        // An emergency skips both rules.
        var guard = state switch
        {
            { ActivePaidSession: true } when !emergency => RebootGuard.BlockedActiveSession,
            { ActivePrintJob: true } when !emergency => RebootGuard.BlockedActivePrintJob,
            _ => RebootGuard.Allowed,
        };
        // A refused plan still blocks new sessions and keeps the upload queue. The running session
        // is not marked interrupted because it continues.
        if (guard != RebootGuard.Allowed)
            return new RebootPlan(guard, BlockNewSessions: true, MarkSessionInterrupted: false,
                PreserveUploadQueue: true, SuppressPrintReplay: true,
                Reason: guard == RebootGuard.BlockedActiveSession
                    ? "Er loopt een betaalde sessie; herstart geweigerd."
                    : "Er loopt een printopdracht; herstart geweigerd.");

        // MarkSessionInterrupted can only be true when an emergency overrode an active paid
        // session.
        return new RebootPlan(RebootGuard.Allowed, BlockNewSessions: true,
            MarkSessionInterrupted: state.ActivePaidSession, PreserveUploadQueue: true,
            SuppressPrintReplay: true, Reason: reason);
    }

    /// <summary>
    /// Na de herstart is de booth gereed wanneer hij gezond is en de synchronisatie
    /// is voltooid.
    /// </summary>
    public static bool ReadyAfterBoot(WatchdogVerdict verdict, bool syncCompleted) =>
        verdict.Healthy & syncCompleted;
}
