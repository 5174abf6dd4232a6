/*
 * Checks remote spooler-restart maintenance from three sides: the "enter" line the watchdog sends,
 * the app-side gate that refuses while the booth is busy, and the restart policy that decides from
 * a snapshot of facts. Each assertion starts from a fully permitted state and changes one field
 * with a `with` copy, so the reason code it expects comes from that single change.
 */
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;

namespace CydaTro.Tests;

/// <summary>
/// The remote spooler restart: the watchdog's signed "enter" line, the app's gate and the
/// restart policy. The pipe, the process identity and the spooler itself only run on Windows.
/// </summary>
public sealed class RemoteMaintenanceTests
{
    /// <summary>
    /// Baseline facts with every flag false and the count at zero, meaning an idle app; tests flip
    /// single fields from here.
    /// </summary>
    private static readonly RemoteMaintenanceGate.AppFacts Idle = new(false, false, false, false, false, false, 0, false);

    [Fact]
    public void A_verified_restart_request_is_granted_only_on_an_idle_booth_with_empty_queues()
    {
        // Asks for a TTL of 600; validation hands back MaxTtl instead, so the caller never gets
        // more than that cap.
        var line = RemoteMaintenanceGate.Serialize(new RemoteMaintenanceGate.Request("enter", RemoteMaintenanceGate.PurposeSpoolerRestart, "cmd-1", 600));
        Assert.True(RemoteMaintenanceGate.TryValidateEnter(line, out _, out var ttl, out _));
        Assert.Equal(RemoteMaintenanceGate.MaxTtl, ttl);
        Assert.Null(RemoteMaintenanceGate.AppBlockReason(Idle));

        var now = DateTimeOffset.UtcNow;
        var facts = new RemoteSpoolerFacts
        {
            CommandId = "cmd-1", ExpiresAt = now.AddMinutes(5), AppRunning = true, AppBusy = false, MaintenanceGateHeld = true,
            WindowsQueueJobs = 0, QueuedSpoolJobs = 0, Now = now,
        };
        // Every precondition holds here: same command id, expiry five minutes ahead, app running
        // and not busy, gate held, both queues empty.
        Assert.Null(RemoteSpoolerRestartPolicy.BlockReason(facts));

        Assert.Equal("queue_has_jobs", RemoteSpoolerRestartPolicy.BlockReason(facts with { WindowsQueueJobs = 1 }));
        // A null AppBusy means the busy state could not be read, and it blocks the restart just as
        // a busy app would.
        Assert.Equal("app_state_unknown", RemoteSpoolerRestartPolicy.BlockReason(facts with { AppBusy = null }));
        Assert.Equal("print_in_progress", RemoteMaintenanceGate.AppBlockReason(Idle with { PrintWatcherActive = true }));
        // With both a lease and a guest session active, the lease reason wins.
        Assert.Equal("lease_already_held", RemoteMaintenanceGate.AppBlockReason(Idle with { RemoteLeaseHeld = true, GuestSessionActive = true }));
        // Only the purpose text changes, so the line is refused on its purpose and not on its
        // format.
        Assert.False(RemoteMaintenanceGate.TryValidateEnter(line.Replace("spooler_restart", "recovery"), out _, out _, out var why));
        Assert.Equal("purpose_not_allowed", why);
        // The app path must fall inside the install folder as a directory. "/opt/cydatro-old"
        // starts with the same characters and is still refused, and so is a path that climbs out
        // with "..".
        Assert.False(RemoteMaintenanceGate.IsTrustedAppPath("/opt/cydatro-old/CydaTro.App.exe", "/opt/cydatro", "/programs"));
        Assert.False(RemoteMaintenanceGate.IsTrustedAppPath("/opt/cydatro/../tmp/CydaTro.App.exe", "/opt/cydatro", "/programs"));
        Assert.True(RemoteMaintenanceGate.IsTrustedAppPath("/opt/cydatro/bin/CydaTro.App.exe", "/opt/cydatro", "/programs"));
    }
}
