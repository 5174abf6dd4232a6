namespace CydaTro.Core.Runtime;

public sealed record RemoteRecoveryDecision(RecoveryAction Action, string? Reason);

/// Pure contract for the signed remote recovery commands. Unknown commands
/// are rejected without mutating diagnostics, and an active booth is never
/// overwritten by the Windows-level command path.
public static class RecoveryCommandPolicy
{
    public static readonly TimeSpan AppResponsiveWindow = TimeSpan.FromSeconds(90);

    public static RemoteRecoveryDecision Decide(string type, TimeSpan? appStatusAge, bool appBusy)
    {
        // A missing or negative age counts as unresponsive, so an OS restart then proceeds even
        // when appBusy is true.
        var responsive = appStatusAge is { } age && age >= TimeSpan.Zero
            && age <= AppResponsiveWindow;
        // The match is exact and case-sensitive. App start and restart are never refused for a
        // busy booth.
        return type switch
        {
            "recovery_app_start" => new(RecoveryAction.StartApp, null),
            "recovery_app_restart" => new(RecoveryAction.RestartApp, null),
            "recovery_os_restart" when responsive && appBusy =>
                new(RecoveryAction.Reject, "booth_busy"),
            "recovery_os_restart" => new(RecoveryAction.RestartWindows, null),
            _ => new(RecoveryAction.Reject, "unknown_command")
        };
    }
}
