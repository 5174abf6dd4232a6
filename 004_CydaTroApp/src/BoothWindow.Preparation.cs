/*
 * Runs three service routines for the booth window: forgetting a Wi-Fi network, staging and
 * verifying the offline content set, and loading printer facts from the print agent. Each routine
 * awaits a background service, then updates UI state through the dispatcher and writes runtime log
 * lines. Offline preparation is bracketed by OfflinePrepareState.TryBegin and Finish, so a second
 * run is refused while one is active. Print agent preparation clears _agentPrepareRunning on every
 * exit path, and only after the guest stage refresh has finished.
 */
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using CydaTro.Core.Network;
using CydaTro.Core.Offline;
using CydaTro.Core.Runtime;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// Returns the service's message, or null when the fence shows this operation is no longer
    /// current.
    /// </summary>
    async Task<string?> ForgetServiceNetworkAsync(WifiNetworkInfo n, ServiceOperationFence fence)
    {
        var result = await Network.ForgetAsync(n, _remoteCommandLifetime.Token);
        // The fence is checked after the await, so a stale result changes neither the log nor the
        // UI.
        if (!IsCurrentServiceDeviceOperation(fence, false)) return null;
        AppendRuntimeLog("Netwerk: vergeten " + (result.Ok ? "gelukt" : "mislukt") + ".");
        if (result.Snapshot is { } snapshot) ServiceWifiStatusText.Text = DescribeSnapshot(snapshot);
        if (result.Ok)
        {
            // Items are removed only when their Tag is the same network instance as n.
            var remaining = (ServiceNetworkList.ItemsSource as IEnumerable<ListBoxItem>)?.Where(i => !ReferenceEquals(i.Tag, n)).ToList();
            // If ItemsSource is not a sequence of ListBoxItem, remaining is null and the list is
            // emptied.
            ServiceNetworkList.ItemsSource = remaining;
        }
        return result.Message;
    }

    /// <summary>
    /// Returns null when the run is skipped. Manual runs bypass the running and need checks.
    /// </summary>
    async Task<SnapshotStageResult?> PrepareOfflineSetAsync(string trigger, bool manual)
    {
        var ct = _remoteCommandLifetime.Token;
        if (!manual && (OfflinePrepareState.Current.Running || !await PeriodicPrepareNeededAsync(ct))) return null;
        // TryBegin is the real single-run guard. The Running check above only avoids a needless
        // need check.
        if (!OfflinePrepareState.TryBegin(trigger, DateTimeOffset.UtcNow))
        {
            AppendRuntimeLog("Offline set (" + trigger + "): er loopt al een voorbereiding; niet dubbel gestart.");
            return null;
        }

        var result = new SnapshotStageResult(SnapshotStageOutcome.Failed, "prepare_failed", null);
        bool ready = false;
        try
        {
            result = await PrepareOfflineSetOnceAsync(ct);
            // Unchanged counts as staged, so an existing set still goes through verification.
            bool staged = result.Outcome is SnapshotStageOutcome.Staged or SnapshotStageOutcome.Unchanged;
            if (staged) OfflinePrepareState.Update(st => st with { Stage = "verify" });
            // Readiness is refreshed even when staging failed. The set is ready only when it is
            // both staged and verified.
            bool verified = await RefreshOfflineReadinessAsync(ct);
            ready = staged & verified;
            // A staged set that fails verification is reported as Failed with reason
            // verify_failed. Its version is kept.
            if (staged && !verified) result = result with { Outcome = SnapshotStageOutcome.Failed, Reason = "verify_failed" };
        }
        catch (OperationCanceledException)
        {
            result = new SnapshotStageResult(SnapshotStageOutcome.Failed, "prepare_canceled", null);
        }
        catch (Exception ex)
        {
            result = new SnapshotStageResult(SnapshotStageOutcome.Failed, OfflinePrepareErrors.Classify(ex), null);
        }
        finally
        {
            // Finish runs on every path. After an exception, ready stays false.
            OfflinePrepareState.Finish(ready, result.Outcome.ToString(), result.Reason, DateTimeOffset.UtcNow);
        }

        var state = OfflinePrepareState.Current;
        var reason = result.Reason == null ? "" : " (" + result.Reason + ")";
        AppendRuntimeLog($"Offline set ({trigger}): {result.Outcome}{reason} {result.Version} · fase {state.Stage} · {state.FilesDone}/{state.FilesTotal} bestanden · http {state.HttpStatus?.ToString() ?? "-"} · offline klaar {(state.OfflineReady ? "ja" : "nee")}");
        // Config sync is kicked only for a newly staged set, and not when the trigger is
        // config_candidate.
        if (result.Outcome == SnapshotStageOutcome.Staged && trigger != "config_candidate") ConfigSync?.Kick();
        if (!Dispatcher.HasShutdownStarted)
        {
            // This dispatch is not awaited, so the method returns without waiting for the UI
            // refresh.
            Dispatcher.InvokeAsync(() =>
            {
                RefreshServiceOfflineText();
                if (_guestStartupState == GuestStartupState.Preparing) UpdateGuestStage();
            });
        }
        return result;
    }

    async Task PreparePrintAgentAsync(bool force)
    {
        try
        {
            try
            {
                var message = await PrintAgent.PrepareAsync(force, default).ConfigureAwait(false);
                // A null message or null Facts means the agent did not answer. Health is cleared
                // and printing stays blocked.
                if (message?.Facts == null)
                {
                    _agentHealth = null;
                    var error = PrintAgent.LastError ?? "unknown";
                    // The same error text is logged only once until it changes.
                    if (error != _agentLastLoggedError)
                    {
                        _agentLastLoggedError = error;
                        AppendRuntimeLog("PrintAgent niet bereikbaar (" + error + "); printen geblokkeerd tot de agent antwoordt (geen directe terugval).");
                    }
                    bool launched = EnsurePrintAgentProcess();
                    // The retry is not awaited. It waits 4 seconds when a process was just
                    // launched, otherwise 15.
                    Task.Delay(TimeSpan.FromSeconds(launched ? 4 : 15)).ContinueWith(_ => PrewarmPrintAgent(launched), TaskScheduler.Default);
                    return;
                }

                _agentLastLoggedError = null;
                // The facts cache is invalidated and refilled on the UI thread, then the plan is
                // rebuilt from it.
                var printerName = await Dispatcher.InvokeAsync(() =>
                {
                    _agentHealth = message.Health;
                    _printerFacts.Invalidate();
                    foreach (var facts in message.Facts)
                    {
                        // A printer with no reported status is recorded as "prepared".
                        var printer = new WindowsPrinterInfo(facts.Name, facts.DriverName, facts.PortName, facts.Status ?? "prepared", null, false, facts.IsVirtual, facts.WorkOffline)
                        {
                            PaperSizes = facts.PaperSizes,
                            Device = facts.Device,
                        };
                        _printerFacts.Put(facts.Name, new PreparedPrinterFacts(printer, facts.CutTicket, facts.DriverSignature, facts.DriverPapers, facts.DefaultPaper));
                    }
                    BuildPreparedPlan();
                    return EffectivePrinterName();
                });

                // The booth printer counts as found only when its cache entry holds a Printer.
                bool found = printerName != null && _printerFacts.TryGet(printerName) is { Printer: not null };
                var lastError = message.Health?.LastError;
                var summary = $"PrintAgent: {message.Facts.Count} wachtrij(en) voorbereid, gereed={message.Health?.Ready}, boothprinter '{printerName ?? "-"}' {(found ? "gevonden" : "NIET gevonden")}"
                    + (lastError != null ? ", fout " + lastError : "");
                if (summary != _agentLastSummary)
                {
                    _agentLastSummary = summary;
                    AppendRuntimeLog(summary);
                }
                // When the agent answers but reports not ready, another prewarm follows after 5
                // seconds.
                if (message.Health is { Ready: false })
                    Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ => PrewarmPrintAgent(false), TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                AppendRuntimeLog("PrintAgent prepare mislukt: " + ex.GetType().Name);
            }
        }
        finally
        {
            try
            {
                if (!Dispatcher.HasShutdownStarted)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The guest stage is redrawn only in idle-like phases while the guest
                        // design is owned.
                        if (GuestDesignOwned && _guestPhase is GuestPhase.Idle or GuestPhase.Attract or GuestPhase.Welcome or GuestPhase.Error)
                            UpdateGuestStage();
                    });
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The flag is cleared last, even when the dispatch is canceled.
                Interlocked.Exchange(ref _agentPrepareRunning, 0);
            }
        }
    }
}
