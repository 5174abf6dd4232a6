/*
 * Drives the booth's cash handling from the service screen and the serial cash interface, and
 * holds self-checks for the on-screen choosers. The service panel reads the cash book store to
 * show the balance and the current period's entries, and a single background loop uploads unsynced
 * entries. Applying the interface configuration builds a controller keyed by a fingerprint, and a
 * timer tick keeps its watchdog alive, feeds it payment readiness and rebuilds it after a fault or
 * a failed start. Readiness is computed from UI-thread state and thrown away if the config, the
 * unpair epoch or the controller changed while it was being computed. Status objects for telemetry
 * come from whichever source is active: keystroke mode, the live controller or the last error.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CydaTro.Core.CashBook;
using CydaTro.Core.Config;
using CydaTro.Core.Looks;
using CydaTro.Core.Payments;
using CydaTro.Core.Runtime;
using CydaTro.Core.Serial;
using CydaTro.Core.Tools;
using CydaTro.Hardware.Camera;
using CydaTro.Hardware.Devices;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Threading;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>
    /// Rebuilds the service panel's cash summary and entry list from the store. Any exception
    /// replaces only the summary text, so the list keeps its previous items.
    /// </summary>
    private async Task RefreshCashBookAsync()
    {
        try
        {
            var store = await CashBookAsync();
            var all = await store.ListAsync();
            var booth = _nayaxDeviceId;
            // Balances are scoped to the booth id, so without one there is nothing to sum and the
            // list is cleared.
            if (string.IsNullOrWhiteSpace(booth))
            {
                ServiceCashSummaryText.Text = "Deze booth is nog niet gekoppeld; het kasboek is pas na koppelen beschikbaar.";
                ServiceCashEntriesList.ItemsSource = null;
                return;
            }
            var balance = CashBookRules.Balance(all, booth, CashCurrency);
            var sync = _cashUploader is null ? null : await _cashUploader.StatusAsync();
            // The uploader's pending count is preferred because it comes with timestamps and the
            // last error; without an uploader the store's unsynced count is used instead.
            var unsynced = sync?.Pending ?? (await store.UnsyncedAsync()).Count;
            ServiceCashSummaryText.Text =
                $"{(balance.IsOpen ? "Kas open" : "Kas gesloten")} · verwacht {CashBookRules.FormatMinor(balance.ExpectedMinor, CashCurrency)}" +
                (balance.LastCountedMinor is { } last
                    ? $"\nLaatst geteld {CashBookRules.FormatMinor(last, CashCurrency)} · verschil {CashBookRules.FormatMinor(balance.DifferenceMinor.GetValueOrDefault(), CashCurrency)}"
                    : "\nNog niet geteld in deze periode") +
                (unsynced > 0
                    ? $"\nLokaal veilig opgeslagen; {unsynced} boeking(en) nog niet centraal bevestigd" +
                      $"{(sync?.OldestPendingUtc is { } oldest ? $", oudste {oldest.ToLocalTime():dd-MM HH:mm}" : "")}" +
                      $"{(sync?.LastError is { } err ? ". Laatste fout: " + err : "")}."
                    : "\nAlles centraal bevestigd" +
                      $"{(sync?.LastAckUtc is { } laatst ? $" (laatst {laatst.ToLocalTime():dd-MM HH:mm})" : "")}.");
            // Each row's Tag holds the entry id so that ServiceCashBook_Click can map selected
            // rows back to entries. Reverse shows the period in the opposite of CurrentPeriod's
            // order.
            ServiceCashEntriesList.ItemsSource = CashBookRules
                .CurrentPeriod(all, booth, CashCurrency)
                .AsEnumerable()
                .Reverse()
                .Select(e => new ListBoxItem
                {
                    Tag = e.Id,
                    Content = $"{e.CreatedUtc.ToLocalTime():HH:mm} · {CashBookRules.KindLabel(e.Kind)} · {CashBookRules.FormatMinor(e.AmountMinor, e.Currency)}" +
                              (e.Reason is { } reason ? " · " + reason : "")
                })
                .ToList();
        }
        catch (Exception exception)
        {
            ServiceCashSummaryText.Text = "Kasboek kon niet worden gelezen. (" + exception.GetType().Name + ")";
        }
    }

    /// <summary>
    /// RefreshCashBookAsync catches its own exceptions, so this async void handler does not let
    /// them escape.
    /// </summary>
    private async void ServiceCashRefresh_Click(object sender, RoutedEventArgs e) => await RefreshCashBookAsync();

    private async void ServiceCashBook_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var store = await CashBookAsync();
            var all = await store.ListAsync();
            // Rows whose Tag is missing, or whose id no longer appears in the freshly listed
            // entries, are dropped. If none match, the kiosk receives an empty array.
            var rows = ServiceCashEntriesList.SelectedItems.OfType<ListBoxItem>()
                .Select(row => row.Tag?.ToString()).Where(id => id is not null)
                .Select(id => all.FirstOrDefault(entry => entry.Id == id)!)
                .Where(entry => entry is not null).ToArray();
            await CashBookKiosk.RunAsync(this, store, _nayaxDeviceId ?? "", CashCurrency, rows!);
        }
        catch (Exception ex)
        {
            ServiceCashSummaryText.Text = "Kasboek niet beschikbaar: " + ex.GetType().Name + ".";
        }
    }

    private void EnsureCashLedgerLoop()
    {
        // The exchange lets only the first caller start the loop; every later call sees 1 and
        // returns.
        if (Interlocked.Exchange(ref _cashLoopStarted, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            // Runs one upload pass per iteration until the remote-command lifetime is cancelled. A
            // failing pass is logged and the loop goes on to the wait.
            while (!_remoteCommandLifetime.IsCancellationRequested)
            {
                try
                {
                    await CashBookAsync();
                    // The current network availability is passed to every pass. The log line is
                    // written only when some entries failed, so passes where everything is
                    // confirmed stay quiet.
                    var result = await _cashUploader!.RunPassAsync(NetworkInterface.GetIsNetworkAvailable(), _remoteCommandLifetime.Token);
                    if (result.Failed > 0)
                        AppendRuntimeLog($"Kasboek: {result.Acked} bevestigd, {result.Failed} open ({result.LastError}).");
                }
                catch (OperationCanceledException) { break; }
                catch (Exception exception) { AppendRuntimeLog("Kasboek-lus: " + exception.GetType().Name); }
                // Waits up to 30 seconds, or less if _cashKick is signalled, so new entries can be
                // pushed without waiting a full interval.
                try { await _cashKick.WaitAsync(TimeSpan.FromSeconds(30), _remoteCommandLifetime.Token); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    /// <summary>
    /// Rebuilds the cash interface controller only when its inputs change. The fingerprint joins
    /// the owner ids with the serialized parsed config, so a call with identical settings returns
    /// at once.
    /// </summary>
    private async Task ApplyCashInterface2ConfigAsync()
    {
        var cfg = Ci2ConfigParser.Parse(_config.CashInterface2);
        var owner = _config;
        var fingerprint = owner.OwnerTenantId + "|" + owner.OwnerDeviceId + "|" + owner.OwnerEnrollmentId +
                          JsonSerializer.Serialize(cfg);
        if (fingerprint == _ci2Fingerprint) return;
        _ci2Fingerprint = fingerprint;
        // The old watchdog timer is stopped before the controller is disposed, so a tick cannot
        // run against a controller that is being released.
        _ci2Watchdog?.Dispose();
        if (_ci2 is not null)
        {
            // A changed configuration replaces the protocol controller; release the old one first.
            await _ci2.DisposeAsync();
            _ci2 = null;
        }
        _ci2Hold.Reset();
        ApplyCi2KeystrokeConfig(cfg);
        ExternalDeviceTelemetry.CashInterface2 = Ci2Status();
        // When disabled, no timer is created, so nothing re-applies until this method is called
        // again.
        if (!cfg.Enabled) return;
        try
        {
            // The serial link, the append-only input ledger file, the cash book credit sink and
            // the card sink are all handed to the new controller. The sink reads the booth id
            // through a lambda, so it sees later pairing changes.
            var link = OpenBoundSerial(owner, "ci2", cfg.Port, 19200);
            var inputs = new CashInputLedger(Path.Combine(AppPaths.DataDirectory, "ci2-inputs.jsonl"));
            _ci2 = new Ci2Controller(new Ci2Client(link), cfg, inputs,
                new CashBookCreditSink(CashBookAsync, () => _nayaxDeviceId),
                cardSink: new OutboxCardSink(this, owner));
            await _ci2.StartAsync(CancellationToken.None);
            _ci2Watchdog = new Timer(_ => _ = Ci2TickAsync(), null,
                ProtocolReadinessInterval, ProtocolReadinessInterval);
        }
        catch (Exception ex)
        {
            _ci2Error = "CASH-Interface2: " + ex.GetType().Name;
            // Clearing the fingerprint is what makes the next tick see a null controller with a
            // null fingerprint and re-apply. The timer is created here too, so those retry ticks
            // happen even though the start failed.
            _ci2Fingerprint = null; // retry on the next readiness tick
            _ci2Watchdog = new Timer(_ => _ = Ci2TickAsync(), null,
                ProtocolReadinessInterval, ProtocolReadinessInterval);
        }
    }

    private async Task Ci2TickAsync()
    {
        // Timer callbacks can overlap a tick that is still awaiting, so this flag makes a new tick
        // return at once until the running one has cleared it in finally.
        if (Interlocked.Exchange(ref _ci2Ticking, 1) == 1) return;
        try
        {
            await Ci2TickCoreAsync();
        }
        finally
        {
            Interlocked.Exchange(ref _ci2Ticking, 0);
        }
    }

    private async Task Ci2TickCoreAsync()
    {
        // Snapshots the controller and config, so a swap during the awaits below can be detected
        // by reference.
        var controller = _ci2;
        var owner = _config;
        if (controller is null)
        {
            // A null fingerprint means a previous apply failed. Re-applying goes through the
            // Dispatcher and Unwrap, so the tick waits for the whole async apply on the UI thread.
            if (_ci2Fingerprint is null)
                await Dispatcher.InvokeAsync(ApplyCashInterface2ConfigAsync).Task.Unwrap();
            return;
        }
        if (controller.State == Ci2State.Fault)
        {
            // On a fault the error is published and the fingerprint cleared, so the apply that
            // follows disposes the faulted controller and builds a new one.
            _ci2Error = "CASH-Interface2: " + (controller.LastError ?? "fault") + " (opnieuw verbinden)";
            ExternalDeviceTelemetry.CashInterface2 = Ci2Status();
            _ci2Fingerprint = null;
            try
            {
                await Dispatcher.InvokeAsync(ApplyCashInterface2ConfigAsync).Task.Unwrap();
            }
            catch
            {
            }
            return;
        }
        try
        {
            // The watchdog is reset when it never has been or when WatchdogInterval has passed
            // since the last reset. For example, with a 10 s interval and a reset 12 s ago, it is
            // reset on this tick.
            if (!controller.LastWatchdogReset.HasValue ||
                DateTimeOffset.UtcNow - controller.LastWatchdogReset.Value >= Ci2Controller.WatchdogInterval)
                await controller.WatchdogTickAsync(CancellationToken.None);
            // A price is passed only when some channel source is a card source; otherwise the
            // price agreement check is skipped.
            var ready = await ProtocolPaymentReadyAsync(_ci2Hold, controller.ReadyToRelease,
                controller.Config.ChannelSources.Values.Any(Ci2Sources.IsCard) ? controller.Config.PriceCents : (int?)null);
            // Drops the result if the controller or config was replaced or an unpair started
            // during the await, so stale readiness never reaches the new state.
            if (!ReferenceEquals(controller, _ci2) || !ReferenceEquals(owner, _config) || ServerUnpairPending) return;
            await controller.ApplyReadinessAsync(ready, CancellationToken.None);
            ExternalDeviceTelemetry.CashInterface2 = Ci2Status();
            ExternalDeviceTelemetry.Lighting = _lighting.StatusPayload();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Combines the price check, maintenance flags and UI-thread state into one readiness value,
    /// then lets the hold turn it into the value returned, using the current time.
    /// </summary>
    private async Task<bool> ProtocolPaymentReadyAsync(PaymentReleaseHold hold, bool controllerReady, int? hardwarePriceCents)
    {
        var appPrice = _config.Experience?.Payment.PriceCents;
        // The mismatch message is stored even when readiness is later refused for other reasons,
        // so the status payload can report it.
        var problem = hardwarePriceCents is { } hardware ? ProtocolPriceAgreement.Check(appPrice, hardware) : null;
        _protocolPriceProblem = problem is null
            ? null
            : ProtocolPriceAgreement.Message(problem, appPrice, hardwarePriceCents.GetValueOrDefault());
        // Config and unpair epoch are captured before the dispatcher await and compared
        // afterwards. A change in either turns the result into false.
        var config = _config;
        var epoch = EnrollmentStateStore.CurrentUnpairEpoch;
        var open = problem is null && !_activity.MaintenanceActive && !_toolMaintenanceLock;
        if (open)
        {
            // These checks read UI and session state, so they run on the Dispatcher. When the
            // native guest flow owns the booth, it must also be idle, not starting, not fenced,
            // and have a ready terminal source with no refusal for this config.
            open = await Dispatcher.InvokeAsync(() =>
                ServicePanel.Visibility != Visibility.Visible &&
                (!NativeGuestOwned ||
                 NativeStartReady() && _nativeSession is null && !_nativeStarting && !ConfigFence.Pending &&
                 NativeTerminalServerReady && NativeTerminalSource is not null && NativeGuestRefusal(config) is null) &&
                EvaluateLocalPaymentAvailability(PaymentConnection.Protocol, controllerReady, true).Active);
        }
        var ready = open && ReferenceEquals(config, _config) &&
                    epoch == EnrollmentStateStore.CurrentUnpairEpoch && !ServerUnpairPending;
        return hold.Update(ready, DateTimeOffset.UtcNow);
    }

    private object Ci2Board()
    {
        var settings = _ci2?.Settings;
        if (settings is not null)
        {
            // Keeps only keys starting with COIN or BILL, using a case-sensitive ordinal
            // comparison, and caches the result so that status can still report the last board
            // after the controller is gone.
            _ci2LastBoard = new
            {
                firmware = settings.Firmware,
                values = settings.Values
                    .Where(kv => kv.Key.StartsWith("COIN", StringComparison.Ordinal) || kv.Key.StartsWith("BILL", StringComparison.Ordinal))
                    .ToDictionary(kv => kv.Key, kv => kv.Value),
                readUtc = DateTimeOffset.UtcNow
            };
        }
        // Returns the cached board when no live settings are available. It is null if no board was
        // ever read.
        return _ci2LastBoard;
    }

    internal object Ci2Status()
    {
        // Keystroke mode takes precedence over a serial controller when building status.
        if (_ci2KsConfig is not null) return Ci2KeystrokeStatus();
        if (_ci2 is not null)
        {
            return new
            {
                enabled = true,
                state = _ci2.State.ToString(),
                firmware = _ci2.Settings?.Firmware,
                error = _ci2.LastError,
                lastWatchdogReset = _ci2.LastWatchdogReset,
                openCardBalanceCents = _ci2.OpenCardBalanceCents,
                reviewCardCents = _ci2.ReviewCardCents,
                priceProblem = _protocolPriceProblem,
                board = Ci2Board()
            };
        }
        // With no controller this reports the last start error and cached board; _ci2Error is only
        // assigned, never cleared, within this class part.
        return new { enabled = false, error = _ci2Error, board = _ci2LastBoard };
    }

    private static Border ChoiceCard(Grid overlay, string tag)
    {
        // Self-checks need a clear failure code, so a missing overlay or card throws instead of
        // returning null.
        if (overlay is null) throw new InvalidOperationException("chooser_missing");
        return FindTaggedBorder(overlay, tag) ?? throw new InvalidOperationException("choice_card_missing:" + tag);
    }

    /// <summary>
    /// Raises a synthetic touch-up or left-mouse-up event on the card, so the chooser's own input
    /// handlers run as they would for a real tap or click.
    /// </summary>
    private void ChoiceInput(Border card, bool touch)
    {
        if (touch)
        {
            card.RaiseEvent(new TouchEventArgs(new ChoiceSmokeTouch(), Environment.TickCount)
            {
                RoutedEvent = UIElement.TouchUpEvent
            });
            return;
        }
        card.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        {
            RoutedEvent = UIElement.MouseLeftButtonUpEvent
        });
    }

    /// <summary>
    /// Runs one chooser through five cases in order: click, touch, cancel, a late click on a stale
    /// card, and timeout. Each case checks the returned value and that the overlay closed. The
    /// first card is kept so the fourth case can click it after a new chooser has opened.
    /// </summary>
    private async Task CheckChoiceLifecycleAsync(string name, Func<CancellationToken, Task<string>> show,
        Func<Grid> overlay, string option, string expected, Action<string, bool, object> check)
    {
        var clicked = show(default);
        var oldCard = await WaitChoiceCardAsync(overlay, option, clicked);
        // Checked before any input is sent, to prove the chooser does not finish by itself.
        check(name + "_awaits_real_input", !clicked.IsCompleted, null);
        ChoiceInput(oldCard, false);
        check(name + "_click", await clicked == expected && overlay() is null, null);

        var touched = show(default);
        ChoiceInput(await WaitChoiceCardAsync(overlay, option, touched), true);
        check(name + "_touch", await touched == expected && overlay() is null, null);

        using var cancelled = new CancellationTokenSource();
        var aborted = show(cancelled.Token);
        await WaitChoiceCardAsync(overlay, option, aborted);
        cancelled.Cancel();
        var threw = false;
        try
        {
            await aborted;
        }
        catch (OperationCanceledException)
        {
            threw = true;
        }
        // Cancelling must throw OperationCanceledException instead of completing with a default
        // option.
        check(name + "_cancel_no_default", threw && overlay() is null, null);

        var next = show(default);
        var newCard = await WaitChoiceCardAsync(overlay, option, next);
        // Clicking the card from the first, already closed chooser must leave the new one pending;
        // only the new card's touch completes it.
        ChoiceInput(oldCard, false);
        check(name + "_late_old_click_dropped", !next.IsCompleted, null);
        ChoiceInput(newCard, true);
        check(name + "_new_choice_retained", await next == expected, null);

        var timeout = show(default);
        await WaitChoiceCardAsync(overlay, option, timeout);
        var timedOut = await timeout;
        // On timeout the AI chooser must return null, while the other chooser must return the
        // expected option. With the options built below, the virtual chooser returns "choice-0".
        check(name + "_timeout",
            (name == "ai_choice" ? timedOut is null : timedOut == expected) && overlay() is null, timedOut);
    }

    private async Task CheckAiChoicesAsync(Action<string, bool, object> check)
    {
        // Uses 24 styles with four-line hints so the list overflows and the scroll check has
        // something to scroll. ChoiceMs of 3000 keeps the timeout case to about three seconds.
        var ai = new DeviceExperienceNativeAi
        {
            Enabled = true,
            ChoiceMs = 3000,
            Styles = Enumerable.Range(0, 24).Select(i => new DeviceExperienceNativeAiStyle
            {
                Id = "choice-" + i,
                Label = "Keuze " + i,
                Hint = "Portret in kleur\nZacht getekend\nMet een rustig decor\nVoor iedere gast"
            }).ToArray()
        };
        await CheckChoiceLifecycleAsync("ai_choice", ct => ChooseAiStyleAsync(ai, ct), () => _aiChooserOverlay,
            "ai-option:choice-0", "choice-0", check);
        await CheckChoiceScrollAsync("ai_choice", ct => ChooseAiStyleAsync(ai, ct), () => _aiChooserOverlay,
            "ai-option:choice-23", check);
    }

    private async Task CheckVirtualChoicesAsync(VbSnapshot snap, Action<string, bool, object> check)
    {
        // Requires at least one background with an asset entry; an empty list or a missing key
        // throws here.
        var first = snap.Facts.Backgrounds[0];
        var options = Enumerable.Range(0, 24)
            .Select(i => first with { Id = "choice-" + i, Label = "Achtergrond " + i })
            .ToArray();
        // Every cloned option reuses the first background's asset with its Option swapped, and
        // ChooserSeconds of 1 keeps the timeout case short.
        var many = snap with
        {
            Facts = snap.Facts with { Backgrounds = options, ChooserSeconds = 1 },
            Assets = options.ToDictionary(o => o.Id, o => snap.Assets[first.Id] with { Option = o })
        };
        await CheckChoiceLifecycleAsync("vb_choice", ct => ShowVirtualChooserAsync(many, ct), () => _vbChooserOverlay,
            "vb-option:choice-0", "choice-0", check);
        await CheckChoiceScrollAsync("vb_choice", ct => ShowVirtualChooserAsync(many, ct), () => _vbChooserOverlay,
            "vb-option:choice-23", check);
    }

    private async Task CheckChoiceScrollAsync(string name, Func<CancellationToken, Task<string>> show,
        Func<Grid> overlay, string last, Action<string, bool, object> check)
    {
        // The root's size is saved and restored in finally, so the forced portrait and landscape
        // sizes do not outlive the check.
        var width = BoothRoot.Width;
        var height = BoothRoot.Height;
        try
        {
            foreach (var portrait in new[] { true, false })
            {
                BoothRoot.Width = portrait ? 540 : 960;
                BoothRoot.Height = portrait ? 960 : 540;
                BoothRoot.UpdateLayout();
                using var cancel = new CancellationTokenSource();
                var pending = show(cancel.Token);
                // Polls up to 200 times at 10 ms, about two seconds, for the overlay. If it never
                // appears, ChoiceCard throws chooser_missing.
                for (var i = 0; i < 200 && overlay() is null && !pending.IsCompleted; i++)
                    await Task.Delay(10);
                BoothRoot.UpdateLayout();
                var card = ChoiceCard(overlay(), last);
                var parent = VisualTreeHelper.GetParent(card);
                // Walks up the visual tree to the nearest ScrollViewer; the check fails with
                // choice_scroll_missing if there is none.
                while (parent is not null && parent is not ScrollViewer)
                    parent = VisualTreeHelper.GetParent(parent);
                if (parent is not ScrollViewer scroll) throw new InvalidOperationException("choice_scroll_missing");
                scroll.ScrollToEnd();
                scroll.UpdateLayout();
                card.BringIntoView();
                scroll.UpdateLayout();
                var bounds = card.TransformToAncestor(scroll).TransformBounds(new Rect(card.RenderSize));
                // The card's bounds are mapped into the scroll viewer's coordinates and must lie
                // within the viewport, allowing 1 pixel either way for rounding.
                var visible = bounds.Top >= -1 && bounds.Bottom <= scroll.ViewportHeight + 1;
                // Passes only if the list actually scrolls, the viewport has height, and the last
                // card is at least 44 by 44 and visible after scrolling.
                check(name + (portrait ? "_portrait_scroll" : "_landscape_scroll"),
                    scroll.ScrollableHeight > 0 && scroll.ViewportHeight > 0 &&
                    card.ActualWidth >= 44 && card.ActualHeight >= 44 && visible,
                    new
                    {
                        scrollable = scroll.ScrollableHeight,
                        viewport = scroll.ViewportHeight,
                        width = card.ActualWidth,
                        height = card.ActualHeight,
                        top = bounds.Top,
                        bottom = bounds.Bottom,
                        visible
                    });
                // Clicking the card completes the chooser, so the awaited task finishes before the
                // next orientation is tried.
                ChoiceInput(card, false);
                await pending;
            }
        }
        finally
        {
            BoothRoot.Width = width;
            BoothRoot.Height = height;
            BoothRoot.UpdateLayout();
        }
    }

    private static string Ci2KsStatePath => Path.Combine(AppPaths.DataDirectory, "ci2-keystroke-state.txt");

    /// <summary>
    /// Yields candidate credit file paths lazily in a fixed order: per-user, machine-wide, the
    /// program folders, then one fixed absolute path.
    /// </summary>
    internal static IEnumerable<string> Ci2KeystrokeCandidates()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Path.Combine(appData, "bksoft", "CI2Keystroke", "credits.txt");
        yield return Path.Combine(common, "bksoft", "CI2Keystroke", "credits.txt");
        yield return Path.Combine(pf86, "CI2Keystroke", "credits.txt");
        yield return Path.Combine(pf, "CI2Keystroke", "credits.txt");
        yield return Path.Combine(pf86, "bksoft", "CI2Keystroke", "credits.txt");
        yield return @"C:\SocialBooth\Credits.txt";
    }
}
