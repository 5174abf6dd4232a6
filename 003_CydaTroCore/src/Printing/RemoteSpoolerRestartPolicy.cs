namespace CydaTro.Core.Printing;

/// <summary>Everything the watchdog knows when a remote spooler restart command arrives.</summary>
public sealed record RemoteSpoolerFacts
{
    public string CommandId { get; init; } = "";
    public DateTimeOffset? ExpiresAt { get; init; }
    public bool AppRunning { get; init; }
    public TimeSpan? AppStatusAge { get; init; }
    /// <summary>Null when the app's status does not say.</summary>
    public bool? AppBusy { get; init; }
    /// <summary>Files in the spool directory; null when unreadable.</summary>
    public int? QueuedSpoolJobs { get; init; }
    /// <summary>Jobs over all Windows queues; null when unreadable.</summary>
    public int? WindowsQueueJobs { get; init; }
    /// <summary>Whether the running app granted the maintenance gate.</summary>
    public bool MaintenanceGateHeld { get; init; }
    public string? MaintenanceGateRefusal { get; init; }
    public DateTimeOffset? LastRestartAt { get; init; }
    public DateTimeOffset Now { get; init; }
}

/// <summary>
/// Decides whether a remote command may restart the spooler: never while a print job may still
/// be queued, while the app is busy or has not granted its maintenance gate, after the command
/// expired, or within the restart cooldown.
/// </summary>
public static class RemoteSpoolerRestartPolicy
{
    /// <summary>Null when the restart may run, else the first reason against it.</summary>
    public static string? BlockReason(RemoteSpoolerFacts f)
    {
        if (string.IsNullOrWhiteSpace(f.CommandId)) return "command_id_missing";
        if (f.ExpiresAt is { } expires && f.Now > expires) return "expired";
        if (f.AppRunning)
        {
            if (f.AppBusy == true) return "app_busy";
            if (f.AppBusy is null) return "app_state_unknown";
            if (!f.MaintenanceGateHeld) return f.MaintenanceGateRefusal ?? "maintenance_gate_not_held";
        }
        if (f.WindowsQueueJobs is null) return "queue_unreadable";
        if (f.WindowsQueueJobs > 0) return "queue_has_jobs";
        if (f.QueuedSpoolJobs is null) return "spool_files_unreadable";
        if (f.QueuedSpoolJobs > 0) return "spool_files_present";
        if (f.LastRestartAt is { } last && f.Now - last < PrintSpoolerMaintenance.Cooldown) return "cooldown";
        return null;
    }

    /// <summary>The restart facts for an accepted command: the policy's approval stands in for
    /// the operator ticket, and the queues' jobs count as pending prints.</summary>
    public static SpoolerRestartFacts ToRestartFacts(RemoteSpoolerFacts f) => new()
    {
        Elevated = Environment.IsPrivilegedProcess,
        TicketRedeemed = BlockReason(f) is null,
        SessionActive = f.AppBusy == true,
        PendingPrint = (f.WindowsQueueJobs ?? 0) + (f.QueuedSpoolJobs ?? 0),
        LastRestartAt = f.LastRestartAt,
        Now = f.Now,
    };
}
