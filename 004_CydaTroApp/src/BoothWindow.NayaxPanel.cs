/*
 * Drives the service panel for the payment terminal bridge, the HID payment route and the network
 * status line. When a protocol controller is active, the panel only mirrors that controller and
 * the bridge actions are refused. Otherwise it shows status from a serial or test bridge, the last
 * event and the stored open release. Connecting replaces any earlier bridge and seeds it with
 * known processed keys before it opens. The HID route wraps a pulse outbox and an intent journal
 * in a pipeline kept alive by a background loop, with submission and credit storage tied to the
 * config object captured at start.
 */
using System.IO;
using System.Windows;
using CydaTro.Infrastructure.Storage;
using CydaTro.Infrastructure.Networking;
using CydaTro.Core.Payments;

namespace CydaTro.App;

public partial class BoothWindow : Window, CydaTro.Core.Runtime.IRemoteCommandExecutor
{
    /// <summary>
    /// Has two exclusive paths. With an active protocol controller, every field is filled from that
    /// controller, the test pulse button is disabled and the method returns early. Only without a
    /// controller does it read the bridge status and the store.
    /// </summary>
    private void RefreshNayaxPanel() {
        var controller = ActiveProtocolController();
        if (controller is not null) {
            ServiceNayaxTerminalText.Text = NayaxTerminalLabel();
            ServiceNayaxStateText.Text = controller.Value.Ready
                ? controller.Value.Name + ": verbonden (" + controller.Value.Detail + ")"
                : controller.Value.Name + ": niet gereed (" +
                  controller.Value.Detail + ")";
            ServiceNayaxBridgeText.Text = controller.Value.Name;
            ServiceNayaxLastEventText.Text = controller.Value.LastEvent ?? "geen";
            ServiceNayaxLastReleaseText.Text = "via " + controller.Value.Name;
            ServiceNayaxTestPulseButton.IsEnabled = false;
            return;
        }
        // Status is null when no bridge exists, so the switch below falls to its default arm: a
        // blank terminal serial reads as not configured, and any other serial reads as not
        // connected.
        var status = _nayaxBridge?.Status;
        ServiceNayaxTerminalText.Text = NayaxTerminalLabel();
        ServiceNayaxStateText.Text = status?.Connection switch {
            CydaTro.Hardware.Payments.NayaxBridgeConnection.Connected =>
                _nayaxTestMode ? "verbonden (testmodus)" : "verbonden",
            CydaTro.Hardware.Payments.NayaxBridgeConnection.Connecting => "verbinden...",
            CydaTro.Hardware.Payments.NayaxBridgeConnection.Error => "fout",
            _ => string.IsNullOrWhiteSpace(_config.Experience?.Payment.TerminalSerial)
                ?"Niet ingesteld" : "niet verbonden",
        };
        ServiceNayaxBridgeText.Text = status is null
            ? "niet verbonden"
            : $"{status.Port} ({status.AcceptedPulses} geaccepteerd / {status.RejectedPulses} geweigerd)";
        // When the bridge recorded an event time, the Unix milliseconds are shown as local
        // HH:mm:ss, followed by the last refusal in parentheses if there is one. Otherwise the
        // last error is shown, or a plain "none" text.
        ServiceNayaxLastEventText.Text = status?.LastEventAtMs is long eventAt
            ? System.DateTimeOffset.FromUnixTimeMilliseconds(eventAt).LocalDateTime.ToString("HH:mm:ss") +
              (string.IsNullOrEmpty(status.LastRefusal) ? "" : " (" + status.LastRefusal + ")")
            : status?.LastError ?? "geen";

        // Reading the store can throw. It is caught so that a broken store only changes this one
        // field, showing the exception type name, and the rest of the refresh still runs. Null
        // tenant and device ids are passed as empty strings.
        try {
            var stored = NayaxStore().OpenRelease(_nayaxTenantId ?? string.Empty, _nayaxDeviceId ?? string.Empty);
            // Cents become a two-decimal amount in the current culture, so 250 cents shows as 2.50
            // with the local decimal separator, followed by the expiry as local HH:mm.
            ServiceNayaxLastReleaseText.Text = stored is null
                ? "geen openstaande vrijgave"
                : $"{stored.AmountCents / 100m:0.00} tot {DateTimeOffset.FromUnixTimeMilliseconds(stored.ExpiresAtMs).LocalDateTime:HH:mm}";
        } catch (Exception ex) {
            ServiceNayaxLastReleaseText.Text = "niet leesbaar (" + ex.GetType().Name + ")";
        }

        // De testpuls mag alleen tegen een echte testbrug, nooit tegen de seriële.
        ServiceNayaxTestPulseButton.IsEnabled =
            _nayaxTestMode && _nayaxBridge is CydaTro.Hardware.Payments.NayaxTestBridge;
    }

    /// <summary>
    /// Test mode is set into the HID pipeline's diagnostic flag. Turning it on also cancels the
    /// pipeline's active item with reason diagnostic_mode. The bridge type is not switched here; it
    /// is chosen only on the next connect.
    /// </summary>
    private void ServiceNayaxTestMode_Changed(object sender, RoutedEventArgs e) {
        _nayaxTestMode = ServiceNayaxTestModeCheckBox.IsChecked == true;
        if (_hidPayment is not null) {
            _hidPayment.DiagnosticMode = _nayaxTestMode;
            if (_nayaxTestMode) _hidPayment.CancelActive("diagnostic_mode");
        }
        NayaxAudit(_nayaxTestMode
            ? "testmodus aan (geen echte betalingen)"
            : "testmodus uit");
        RefreshNayaxPanel();
    }

    /// <summary>
    /// The port list is only written to the audit and is not passed on. The connect uses the
    /// configured settings, and only after NayaxGate accepts them.
    /// </summary>
    private async void ServiceNayaxDetect_Click(object sender, RoutedEventArgs e) {
        if (RefuseBridgeForProtocol("poortdetectie/verbinden")) return;
        string[] ports;
        try {
            ports = System.IO.Ports.SerialPort.GetPortNames();
        } catch (Exception ex) {
            NayaxAudit("poorten niet leesbaar: " + ex.Message);
            return;
        }
        NayaxAudit(ports.Length == 0
            ? "geen seriële poorten gevonden"
            : "poorten gevonden: " + string.Join(", ", ports));

        var config = NayaxConfig();
        var validation = NayaxGate.ValidateBridgeConfig(config);
        if (!validation.Ok) {
            NayaxAudit($"configuratie afgekeurd: {validation.Reason}");
            RefreshNayaxPanel();
            return;
        }
        await ConnectNayaxBridgeAsync(config);
    }

    /// <summary>
    /// Any existing bridge is unsubscribed before it is disconnected and disposed, so the old
    /// bridge's late pulses never reach the handler. The new bridge is then created, seeded and
    /// connected in that order.
    /// </summary>
    private async Task ConnectNayaxBridgeAsync(Core.Payments.NayaxBridgeConfig config) {
        if (RefuseBridgeForProtocol("brug verbinden")) return;
        if (_nayaxBridge is not null) {
            _nayaxBridge.PulseObserved -= NayaxBridge_PulseObserved;
            await _nayaxBridge.DisconnectAsync();
            _nayaxBridge.Dispose();
            _nayaxBridge = null;
        }

        // Without an experience config, the bridge gets the literal fallback serial shown here.
        var serial = _config.Experience?.Payment.TerminalSerial ?? "onbekend";

        // The bridge type follows test mode at the moment of connecting. Toggling test mode later
        // keeps the current bridge until the next connect.
        _nayaxBridge = _nayaxTestMode
            ? new CydaTro.Hardware.Payments.NayaxTestBridge(serial)
            : new CydaTro.Hardware.Payments.SerialNayaxBridge(serial);
        // Only the serial bridge receives an identity binding, stored under the hardware-bindings
        // folder of the data directory with the owner computed for nayax-pulse.
        if (_nayaxBridge is CydaTro.Hardware.Payments.SerialNayaxBridge serialBridge) {
            serialBridge.ConfigureIdentity(Path.Combine(AppPaths.DataDirectory,
                "hardware-bindings"), HardwareOwner(_config, "nayax-pulse"));
        }
        _nayaxBridge.PulseObserved += NayaxBridge_PulseObserved;

        // Geef de brug eerst de recente bekende sleutels, pas daarna de seriële verbinding.
        // Daardoor kan ook een wachtende of dubbele puls bij herstel niet twee keer worden gemeld.
        try {
            // Up to 500 processed keys are read. If reading fails, the failure is audited and the
            // connect still goes ahead with an unseeded bridge.
            var knownKeys = NayaxStore().ProcessedKeys(500);
            if (_nayaxBridge is CydaTro.Hardware.Payments.SerialNayaxBridge seed) seed.SeedProcessedKeys(knownKeys);
            if (_nayaxBridge is CydaTro.Hardware.Payments.NayaxTestBridge testSeed) testSeed.SeedProcessedKeys(knownKeys);
        } catch (Exception ex) {
            NayaxAudit("eerdere betalingen niet gelezen: " + ex.GetType().Name);
        }

        // The connect is cancelled with the remote command lifetime token. Its returned status
        // decides between the connected and the failed audit line.
        var status = await _nayaxBridge.ConnectAsync(config, _remoteCommandLifetime.Token);
        NayaxAudit(status.Connection == CydaTro.Hardware.Payments.NayaxBridgeConnection.Connected
            ? "brug verbonden op " + status.Port
            : "brug niet verbonden: " + (status.LastError ?? status.Connection.ToString()));
        RefreshNayaxPanel();
    }

    /// <summary>
    /// Returns null when the status file is missing, when TryParse yields nothing, or when any
    /// exception occurs while reading or parsing.
    /// </summary>
    private static CydaTro.Core.Bridge.WatchdogStatusFile? ReadWatchdogStatusForPayment() {
        try {
            return File.Exists(AppPaths.WatchdogStatusPath)
                ? CydaTro.Core.Bridge.WatchdogStatusFile.TryParse(File.ReadAllText(AppPaths.WatchdogStatusPath))
                : null;
        } catch { return null; }
    }

    /// <summary>
    /// The event can arrive off the UI thread. Dispatcher.Invoke blocks until the audit and the
    /// refresh have run there, and reporting to the server is then started without being awaited.
    /// </summary>
    private void NayaxBridge_PulseObserved(object? sender, CydaTro.Hardware.Payments.NayaxPulseEventArgs e) {
        Dispatcher.Invoke(() => {
            NayaxAudit(e.Accepted
                ? $"puls geaccepteerd ({e.Observation.DurationMs} ms)" + (e.Simulated ? " - simulatie, geeft niets vrij" : " - gemeld bij server")
                : $"puls geweigerd: {e.Refusal}");
            RefreshNayaxPanel();
        });

        // Alleen een geaccepteerde, echte puls vertegenwoordigt betaling.
        if (e.Accepted && !e.Simulated) _ = ReportNayaxPulseAsync(e);
    }

    /// <summary>
    /// With a controller active, this only reports the controller's readiness. An invalid config is
    /// audited without a refresh, and a missing bridge triggers a full connect. An existing bridge
    /// is not probed; its current Status is reported as it is.
    /// </summary>
    private async void ServiceNayaxTestConnection_Click(object sender, RoutedEventArgs e) {
        var controller = ActiveProtocolController();
        if (controller is not null) {
            NayaxAudit(controller.Value.Ready
                ? controller.Value.Name + " in orde (" + controller.Value.Detail + ")"
                : controller.Value.Name + " niet gereed: " + (controller.Value.LastEvent ?? controller.Value.Detail));
            RefreshNayaxPanel();
            return;
        }
        var config = NayaxConfig();
        var validation = NayaxGate.ValidateBridgeConfig(config);
        if (!validation.Ok) {
            NayaxAudit($"configuratie afgekeurd: {validation.Reason}");
            return;
        }
        if (_nayaxBridge is null) {
            await ConnectNayaxBridgeAsync(config);
            return;
        }
        var status = _nayaxBridge.Status;
        NayaxAudit(status.Connection == CydaTro.Hardware.Payments.NayaxBridgeConnection.Connected
            ? "verbinding in orde op " + status.Port
            : "verbinding niet in orde: " + (status.LastError ?? status.Connection.ToString()));
        RefreshNayaxPanel();
    }

    /// <summary>
    /// Refused unless test mode is on and the current bridge is the test bridge. A bridge created
    /// while test mode was off stays serial even after the mode is switched on.
    /// </summary>
    private void ServiceNayaxTestPulse_Click(object sender, RoutedEventArgs e) {
        if (RefuseBridgeForProtocol("testpuls")) return;
        if (!_nayaxTestMode || _nayaxBridge is not CydaTro.Hardware.Payments.NayaxTestBridge testBridge) {
            NayaxAudit("testpuls geweigerd: alleen mogelijk in testmodus");
            return;
        }

        var pulse = testBridge.SimulatePulse();
        NayaxAudit(pulse.Accepted
            ? "testpuls gesimuleerd - er is geen sessie vrijgegeven"
            : $"testpuls geweigerd: {pulse.Refusal}");
        RefreshNayaxPanel();
    }

    /// <summary>
    /// Refused under a protocol controller or when no bridge exists. The reset's returned
    /// connection state is audited.
    /// </summary>
    private async void ServiceNayaxReset_Click(object sender, RoutedEventArgs e) {
        if (RefuseBridgeForProtocol("brugreset")) return;
        if (_nayaxBridge is null) {
            NayaxAudit("geen brug om te resetten");
            return;
        }
        var status = await _nayaxBridge.ResetAsync(_remoteCommandLifetime.Token);
        NayaxAudit($"brug gereset: {status.Connection}");
        RefreshNayaxPanel();
    }

    // --- HID-betaalroute en Nayax-uitgaandpad ------------------------------

    private NayaxIntentJournal IntentJournal() =>
        _nayaxIntents ??= new NayaxIntentJournal(Path.Combine(AppPaths.DataDirectory, "nayax-intent-journal.json"));

    /// <summary>
    /// Binding ids prefer the owner config, then the stored terminal ids, then an empty string. An
    /// incomplete binding only logs and leaves any earlier pipeline and loop untouched.
    /// </summary>
    private void StartHidPaymentRoute(CydaTro.Core.Hardware.LocalInputConfig config) {
        RefreshNayaxIdentity();
        var ownerConfig = _config;
        var binding = new HidPaymentBinding(
            ownerConfig.OwnerTenantId ?? _nayaxTenantId ?? string.Empty,
            ownerConfig.OwnerDeviceId ?? _nayaxDeviceId ?? string.Empty,
            _config.Experience?.Payment.TerminalSerial ?? string.Empty,
            config.DevicePath);
        if (!binding.Complete) {
            AppendRuntimeLog("HID-betaalroute niet gestart: koppeling, terminal of apparaatpad ontbreekt");
            return;
        }
        // The outbox's blocked reason is checked before the journal's. Either one stops the route
        // before a pipeline is built.
        var durableBlock = PulseOutbox().BlockedReason ?? IntentJournal().BlockedReason;
        if (durableBlock != null) {
            AppendRuntimeLog("HID-betaalroute geblokkeerd: " + durableBlock);
            return;
        }
        // The closures capture ownerConfig. Once _config is replaced by another object, the gate
        // reports both flags false with config_owner_changed, and credit storage returns false
        // without writing anything.
        _hidPayment = new HidNayaxPaymentPipeline(
            PulseOutbox(),
            IntentJournal(),
            binding,
            () => ownerConfig == _config
                ? HidGateSnapshot()
                : new PaymentGateSnapshot(false, false, new[] { "config_owner_changed" }),
            (entry, ct) => SubmitHidPulseAsync(entry, config, ownerConfig, ct),
            (entry, credit, expires) => ownerConfig == _config && StoreHidCredit(entry, credit, expires, binding));
        _hidPayment.DiagnosticMode = _nayaxTestMode;
        // The handlers are attached only once across restarts. They resolve _hidPayment at pulse
        // time, so a restarted route still receives pulses. Heartbeat diagnostics are not audited.
        if (!_hidPulseSubscribed) {
            LocalInput().HidPaymentPulse += (_, pulse) => _ = HandleHidPulseAsync(pulse);
            LocalInput().HidDiagnostic += (_, diag) => Dispatcher.Invoke(() => {
                if (diag.Kind != CydaTro.Core.Hardware.HidSourceDiagnosticKind.Heartbeat)
                    NayaxAudit($"HID {diag.Kind} ({diag.DurationMs} ms) - geen tegoed");
            });
            _hidPulseSubscribed = true;
        }
        // Any previous loop is cancelled before the new token source replaces it, so only one loop
        // keeps refreshing intents.
        _hidPaymentLoop?.Cancel();
        var cts = new CancellationTokenSource();
        _hidPaymentLoop = cts;
        _ = Task.Run(() => HidPaymentLoopAsync(cts.Token));
        AppendRuntimeLog("HID-betaalroute actief (wacht op echte puls)");
    }

    /// <summary>
    /// Wakes every 5 seconds to ensure an intent for the current price, which is 0 without an
    /// experience config. Pending entries are replayed at most every 30 seconds. Because lastReplay
    /// starts at MinValue, the first pass replays at once.
    /// </summary>
    private async Task HidPaymentLoopAsync(CancellationToken ct) {
        var replayEvery = TimeSpan.FromSeconds(30);
        var lastReplay = DateTimeOffset.MinValue;
        while (!ct.IsCancellationRequested) {
            try {
                // The field is read again on each pass, so a pipeline replaced by a restart is
                // picked up without restarting this loop.
                var pipeline = _hidPayment;
                if (pipeline != null) {
                    pipeline.EnsureIntent(_config.Experience?.Payment.PriceCents ?? 0, HidIntentTtl);
                    if (DateTimeOffset.UtcNow - lastReplay >= replayEvery) {
                        lastReplay = DateTimeOffset.UtcNow;
                        await pipeline.ReplayPendingAsync(ct);
                    }
                }
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                break;
            } catch {
                // De lus mag nooit afsterven.
            }
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Runs off the UI thread, so every audit is marshalled through Dispatcher. A missing pipeline
    /// or a thrown exception is audited and grants no credit.
    /// </summary>
    private async Task HandleHidPulseAsync(CydaTro.Core.Hardware.HidPulseObservation pulse) {
        var pipeline = _hidPayment;
        if (pipeline is null) {
            Dispatcher.Invoke(() => NayaxAudit("HID-puls zonder actieve betaalroute - genegeerd, geen tegoed"));
            return;
        }
        HidPulseOutcome outcome;
        try {
            outcome = await pipeline.HandlePulseAsync(pulse);
        } catch (Exception ex) {
            Dispatcher.Invoke(() => NayaxAudit("HID-puls fout: " + ex.GetType().Name));
            return;
        }
        Dispatcher.Invoke(() => {
            // Every outcome not listed, including any added later, falls to the warning that the
            // pulse was not recorded durably.
            var message = outcome switch {
                HidPulseOutcome.Released => "HID-puls: server bevestigde tegoed - sessie vrijgegeven",
                HidPulseOutcome.Duplicate => "HID-puls: server kende deze betaling al - geen tweede sessie",
                HidPulseOutcome.Backlogged => "HID-puls bewaard - wordt opnieuw gemeld",
                HidPulseOutcome.ManualReview => "HID-puls bewaard voor beheer (geen actieve intentie of booth niet gereed)",
                HidPulseOutcome.Diagnostic => "HID-puls in diagnose - nooit tegoed",
                HidPulseOutcome.IgnoredOtherOwner => "HID-puls van ander apparaat - geweigerd",
                _ => "LET OP: HID-puls niet duurzaam vastgelegd - niet gemeld",
            };
            NayaxAudit(message);
            RefreshNayaxPanel();
            RefreshSessionUi();
        });
    }

    /// <summary>
    /// Called from the pipeline, possibly off the UI thread, so UI-owned state is read via
    /// Dispatcher.Invoke. Admission is ready when no native guest is owned. Otherwise every native
    /// condition must hold, including no session in progress and no pending config fence.
    /// </summary>
    private PaymentGateSnapshot HidGateSnapshot() {
        var ready = Dispatcher.Invoke(() =>
            !NativeGuestOwned || (NativeTerminalServerReady && NativeStartReady()
                && !_nativeStarting && _nativeSession is null
                && !ConfigFence.Pending && NativeGuestRefusal(_config) is null));
        if (!ready) {
            // When native admission is not ready, both pulse input and credit creation are denied
            // before local payment availability is evaluated.
            return new PaymentGateSnapshot(false, false, new[] { "native_admission_not_ready" });
        }
        var verdict = Dispatcher.Invoke(() => EvaluateLocalPaymentAvailability(PaymentConnection.Hid, null, true));
        return new PaymentGateSnapshot(verdict.AllowPulseInput, verdict.AllowCreditCreation, verdict.Blocks);
    }

    /// <summary>
    /// The request owner is captured before the config is checked. The pulse's intent record must
    /// match that owner's tenant and device and the config's terminal serial; if not, or if there
    /// is no intent, a payment_owner_changed result returns without contacting the server.
    /// </summary>
    private async Task<HidPulseSubmitResult> SubmitHidPulseAsync(
        NayaxPulseOutboxEntry entry, CydaTro.Core.Hardware.LocalInputConfig config,
        CydaTro.Infrastructure.Networking.LocalDeviceConfig ownerConfig, CancellationToken ct) {
        var owner = await ConfigRequestOwner.CaptureAsync(NativeDatabase, ct);
        if (ownerConfig != _config) throw new InvalidOperationException("config_owner_changed");
        var journal = IntentJournal();
        NayaxIntentRecord? ownerRecord = null;
        if (entry.IntentId is { } id) ownerRecord = journal.Get(id);
        if (ownerRecord is null || ownerRecord.TenantId != owner.Tenant
            || ownerRecord.PublicDeviceId != owner.Device
            || ownerRecord.TerminalSerial != ownerConfig.Experience?.Payment.TerminalSerial)
            return new HidPulseSubmitResult(false, false, null, "payment_owner_changed");
        var report = new CydaTro.Infrastructure.Networking.NayaxPulseReport {
            TerminalSerial = _config.Experience?.Payment.TerminalSerial,
            DurationMs = entry.DurationMs,
            Signal = "joystick",
            Sequence = entry.Sequence,
            BridgeSession = entry.BridgeSession,
            AmountCents = entry.AmountCents,
            PulseMs = (config.PulseMinMs + config.PulseMaxMs) / 2,
            PulseToleranceMs = Math.Max(0, (config.PulseMaxMs - config.PulseMinMs) / 2),
            DebounceMs = config.CooldownMs,
            ExpectedSignal = "joystick",
            TestMode = false,
            IntentId = entry.IntentId,
            InputSource = "hid",
        };
        var response = await NayaxApi().ReportPulseAsync(report);
        // Ownership is verified again after the server call and the config object is rechecked. A
        // change during the request therefore surfaces as an exception instead of a result.
        await owner.VerifyAsync(NativeDatabase, true, ct);
        if (ownerConfig != _config) throw new InvalidOperationException("config_owner_changed");
        return new HidPulseSubmitResult(false, response.Ok, response.CreditId, response.Reason, response.ExpiresAt);
    }

    /// <summary>
    /// Saves the release first and marks the key processed second. Any exception, including one
    /// between the two writes, returns false.
    /// </summary>
    private bool StoreHidCredit(NayaxPulseOutboxEntry entry, string creditId, string? expiresAt,
        HidPaymentBinding binding) {
        try {
            var storedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            NayaxStore().SaveRelease(new CydaTro.Infrastructure.Storage.StoredNayaxRelease(
                creditId, entry.Key, binding.TenantId, binding.PublicDeviceId,
                entry.AmountCents,
                NayaxPulseReporting.ExpiryMs(expiresAt, storedAt + 600_000), null), storedAt);
            NayaxStore().MarkProcessed(entry.Key, storedAt);
            return true;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Created lazily on first use. Entering maintenance returns (true, null) on success, or
    /// (false, reason) when the activity state refuses it.
    /// </summary>
    private CydaTro.Core.Network.NetworkMaintenance Network =>
        _network ??= new CydaTro.Core.Network.NetworkMaintenance(
            new CydaTro.Hardware.Network.NativeWifiBackend(),
            new CydaTro.Hardware.Network.WindowsNetworkProbe("connectivity.kiosk.example", CloudApiBase.Resolve()),
            () => _activity.TryEnterMaintenance(DateTimeOffset.UtcNow, out var reason)
                ? (true, (string?)null) : (false, reason),
            () => _activity.ExitMaintenance());

    // MARK: Internet en adapters ------------------------------------------------

    private async Task RefreshNetworkServiceAsync() {
        // The fence captured here makes the results ignored if the service device context changed
        // while the snapshot was awaited, including on failure.
        var fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        try {
            var snapshot = await Network.SnapshotAsync(_remoteCommandLifetime.Token);
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            // The last Wi-Fi link is kept only when it has a non-empty profile name, so a link
            // without a profile does not overwrite an earlier one.
            if (snapshot.Wifi is { } link && link.ProfileName is { Length: > 0 }) _lastWifiLink = link;
            ServiceWifiStatusText.Text = DescribeSnapshot(snapshot);
        } catch (Exception ex) {
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            ServiceWifiStatusText.Text = CydaTro.Core.Network.NetworkMaintenance.Describe(ex);
        }
    }

    /// <summary>
    /// The link text prefers a Wi-Fi SSID with its signal quality, then an ethernet adapter that is
    /// up and has an IP, then a missing Wi-Fi adapter, then not connected. For example, ethernet up
    /// and no SSID gives the cable text even when Wi-Fi exists.
    /// </summary>
    private static string DescribeSnapshot(CydaTro.Core.Network.NetworkSnapshot s) {
        var ethernetUp = s.Adapters.Any(a => a.Up && a.Kind == "ethernet" && a.Ip is not null);
        var wifi = s.Wifi?.Ssid is { Length: > 0 } ssid ? $"Verbonden met {ssid} ({s.Wifi!.SignalQuality}%)"
                 : ethernetUp ? "Verbonden via kabel" : !s.WifiAdapterPresent ? "Geen wifi-adapter gevonden"
                 : "Niet verbonden";
        var internet = s.Internet switch {
            CydaTro.Core.Network.InternetState.Reachable => "internet bereikbaar",
            CydaTro.Core.Network.InternetState.CloudUnreachable => "internet bereikbaar, TORRINIA niet bereikbaar",
            CydaTro.Core.Network.InternetState.CaptivePortal => "inloggen op het netwerk nodig",
            CydaTro.Core.Network.InternetState.Unreachable or CydaTro.Core.Network.InternetState.NotConnected => "internet niet bereikbaar",
            _ => "internet niet gecontroleerd",
        };
        var line = $"{wifi} · {internet}";
        // A reported problem is appended on its own second line.
        return s.Problem is { } p ? $"{line}\n{p}" : line;
    }

    /// <summary>
    /// The refresh runs through RunNetworkUiAsync and returns null as its result.
    /// </summary>
    private async void ServiceNetworkRefresh_Click(object sender, RoutedEventArgs e) =>
        await RunNetworkUiAsync(async _ => { await RefreshNetworkServiceAsync(); return null; });
}
