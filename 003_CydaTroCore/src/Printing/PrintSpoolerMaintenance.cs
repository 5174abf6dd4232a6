namespace CydaTro.Core.Printing;

/// <summary>The Windows print spooler service, as the restart needs it.</summary>
public interface ISpoolerServiceControl
{
    SpoolerState Query();
    void RequestStop();
    void RequestStart();
}

/// <summary>
/// Restarts the print spooler only when nothing depends on it, and confirms each step from the
/// service state instead of assuming it. Queued jobs are never resubmitted.
/// </summary>
public static class PrintSpoolerMaintenance
{
    /// <summary>A restart within this time of the previous one is refused.</summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);
    /// <summary>How long the service may take to reach Stopped, and then Running.</summary>
    public static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(500);

    /// <summary>Null when a restart may run, else the first reason against it.</summary>
    public static string? BlockReason(SpoolerRestartFacts f)
    {
        if (!f.Elevated) return "not_elevated";
        if (!f.TicketRedeemed) return "unauthorized";
        if (f.SessionActive) return "session_active";
        if (f.PendingCapture != 0) return "capture_pending";
        if (f.PendingPrint != 0) return "print_pending";
        if (f.PendingPayment != 0) return "payment_pending";
        if (f.WatchedPrintJobs) return "print_jobs_watched";
        if (f.LastRestartAt is { } last && f.Now - last < Cooldown) return "cooldown";
        return null;
    }

    public static async Task<SpoolerRestartResult> RestartAsync(
        ISpoolerServiceControl control, SpoolerRestartFacts facts, CancellationToken ct)
    {
        var before = control.Query();
        if (BlockReason(facts) is { } reason)
            return new(SpoolerRestartStatus.Blocked, reason, before, before);
        if (before is SpoolerState.Missing or SpoolerState.NotFound)
            return new(SpoolerRestartStatus.Failed, "spooler_missing", before, before);
        try
        {
            if (before != SpoolerState.Stopped)
            {
                control.RequestStop();
                if (!await WaitForAsync(control, SpoolerState.Stopped, ct).ConfigureAwait(false))
                    return new(SpoolerRestartStatus.Failed, "stop_timeout", before, control.Query());
            }
            control.RequestStart();
            if (!await WaitForAsync(control, SpoolerState.Running, ct).ConfigureAwait(false))
                return new(SpoolerRestartStatus.Failed, "start_timeout", before, control.Query());
            return new(SpoolerRestartStatus.Succeeded, "restarted", before, SpoolerState.Running);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new(SpoolerRestartStatus.Failed, "exception_" + ex.GetType().Name, before, control.Query());
        }
    }

    /// <summary>The spooler state for device telemetry, in the shape of its timeout fallback.</summary>
    public static object Telemetry(SpoolerState state, DateTimeOffset now) => new
    {
        State = state.ToString().ToLowerInvariant(),
        Reason = (string?)null,
        CheckedAt = now
    };

    private static async Task<bool> WaitForAsync(ISpoolerServiceControl control, SpoolerState wanted, CancellationToken ct)
    {
        var deadline = DateTimeOffset.UtcNow + StepTimeout;
        while (control.Query() != wanted)
        {
            if (DateTimeOffset.UtcNow >= deadline) return false;
            await Task.Delay(Poll, ct).ConfigureAwait(false);
        }
        return true;
    }
}
