/*
 * Drives BoothWatchdog through timed cycles of observations and parsed app status reports. It
 * checks that a healthy booth is left alone and that a crash is restarted only once confirmed.
 * Uncertain facts must lead to caution rather than a restart, and repeated recoveries must end in
 * safe mode.
 */
using CydaTro.Core.Runtime;

namespace CydaTro.Tests;

public sealed class WatchdogTests
{
    private static readonly string HealthyStatus = new AppStatusReport
    {
        AtUtc = DateTimeOffset.UtcNow, AppVersion = "1.4.2+abc", CameraReady = true, PrinterReady = true, ConfigValid = true,
        ConfigInSync = true, UploadQueueRunning = true,
    }.ToJson();

    /// <summary>
    /// Setting bridge to false also ages the heartbeat to 120 s and fails the health check, so one
    /// flag stands for a stopped bridge.
    /// </summary>
    private static WatchdogObservation Seen(bool app = true, bool bridge = true, double statusAgeSeconds = 5) => new()
    {
        BoothAppProcessRunning = app, BridgeServiceRunning = bridge, BridgeHeartbeatAge = TimeSpan.FromSeconds(bridge ? 10 : 120),
        HealthEndpointOk = bridge, VersionSupported = true, AppStatusAge = TimeSpan.FromSeconds(statusAgeSeconds),
        AppStartTaskValid = true, ExpectedAppVersion = "1.4.2",
    };

    private static WatchdogVerdict Cycle(BoothWatchdog w, DateTimeOffset at, WatchdogObservation seen, string? status = null) =>
        w.Evaluate(at, WatchdogFactsBuilder.Build(seen, AppStatusReport.TryParse(status ?? HealthyStatus)));

    [Fact]
    public void A_healthy_booth_is_left_alone_and_a_crashed_app_is_restarted_after_three_cycles()
    {
        var watchdog = new BoothWatchdog();
        var now = DateTimeOffset.UtcNow;

        // App version 1.4.2+abc against an expected 1.4.2 still counts as healthy here.
        var healthy = Cycle(watchdog, now, Seen());
        Assert.Equal((true, false, RecoveryStep.None), (healthy.Healthy, healthy.BlockPayments, healthy.Step));

        Assert.Equal(RecoveryStep.None, Cycle(watchdog, now.AddSeconds(15), Seen(app: false)).Step);
        Assert.Equal(RecoveryStep.None, Cycle(watchdog, now.AddSeconds(30), Seen(app: false)).Step);
        // The third failed cycle in a row, at +45 s, confirms the crash: a restart after 5 s, with
        // payments blocked.
        var restart = Cycle(watchdog, now.AddSeconds(45), Seen(app: false));
        Assert.Equal((RecoveryStep.RestartBoothApp, TimeSpan.FromSeconds(5), true), (restart.Step, restart.Delay, restart.BlockPayments));
        Assert.Contains(WatchdogFault.ConfirmedAppCrash, restart.Faults);
    }

    [Fact]
    public void Busy_untaskable_stale_or_foreign_reports_never_restart_blindly_and_repeated_crashes_end_in_safe_mode()
    {
        var now = DateTimeOffset.UtcNow;
        var busyStatus = AppStatusReport.TryParse(HealthyStatus)! with { ActivityBusy = true, ActivePaidSession = true };
        // A paid session is not interrupted, unless the bridge has been confirmed stopped.
        var busy = new BoothWatchdog();
        var busySteps = Enumerable.Range(0, 3).Select(i => Cycle(busy, now.AddSeconds(i * 15), Seen(bridge: false), busyStatus.ToJson())).ToList();
        Assert.Equal([RecoveryStep.None, RecoveryStep.None, RecoveryStep.RestartBridge], busySteps.Select(v => v.Step));
        Assert.StartsWith("Sessie", busySteps[0].Reason);

        var noTask = new BoothWatchdog();
        // Without a valid start task the app is never restarted, even after three failed cycles.
        for (var i = 0; i < 3; i++) Assert.Equal(RecoveryStep.None, Cycle(noTask, now.AddSeconds(i), Seen(app: false) with { AppStartTaskValid = false }).Step);

        var stale = WatchdogFactsBuilder.Build(Seen(statusAgeSeconds: 61), AppStatusReport.TryParse(HealthyStatus));
        var foreign = WatchdogFactsBuilder.Build(Seen() with { ExpectedAppVersion = "1.5.0" }, AppStatusReport.TryParse(HealthyStatus));
        // A 61-second-old report is not trusted. Config counts as invalid and the camera as
        // unknown, while printer, paid session and print job are all assumed active.
        Assert.Equal((false, null, true, true, true), (stale.ConfigValid, stale.CameraAdapterAvailable, stale.PrinterRequired, stale.ActivePaidSession, stale.ActivePrintJob));
        Assert.True(new BoothWatchdog().Evaluate(now, foreign).BlockPayments);
        // A truncated report parses to null instead of throwing.
        Assert.Null(AppStatusReport.TryParse("{\"at_utc\":"));

        var crashing = new BoothWatchdog(maxAttemptsPerWindow: 2);
        // Cycles are 15 s apart. The crash is confirmed on the third and restarted twice, and the
        // fifth cycle exceeds the two allowed attempts, giving safe mode.
        var steps = Enumerable.Range(0, 5).Select(i => Cycle(crashing, now.AddSeconds(i * 15), Seen(app: false)).Step).ToList();
        Assert.Equal([RecoveryStep.None, RecoveryStep.None, RecoveryStep.RestartBoothApp, RecoveryStep.RestartBoothApp, RecoveryStep.SafeMode], steps);
    }
}
