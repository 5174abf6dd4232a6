/*
 * Gathers the booth window's license handling, lighting control, switchable USB lamp,
 * capture-timing log and local input wiring, plus a smoke check for serial device identities. A
 * lighting config change is wrapped as a snapshot and handed to a lazily built applier. Inside a
 * maintenance window the applier applies the lighting config, applies the USB power config,
 * publishes telemetry and then schedules the timers and the service text on the dispatcher. A
 * 5-second timer retries the idle cue while the light is not ready, and a 1-second timer hands USB
 * lamp observations to the thread pool. License state is loaded once from a JSON file, replaced
 * only through BoothLicensePolicy.Apply and saved before it is used.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CydaTro.Core.Config;
using CydaTro.Core.Lighting;
using CydaTro.Core.Lighting.UsbPower;
using CydaTro.Core.Runtime;
using CydaTro.Core.Serial;
using CydaTro.Core.Tools;
using CydaTro.Hardware.Devices;

namespace CydaTro.App;

public partial class BoothWindow : IRemoteCommandExecutor
{
    /// <summary>
    /// Reads the serial identities on the thread pool. WaitAsync throws TimeoutException after 10
    /// seconds but does not stop the read itself. The check passes when every port starts with
    /// "COM" and each unique identity has an instance id. An empty list also passes, because All is
    /// true on no items.
    /// </summary>
    async Task CheckHardwareIdentityReadAsync(Action<string, bool, object?> check)
    {
        var identities = await Task.Run(() => new WindowsLocalDeviceInventory(null, null).SerialIdentities())
            .WaitAsync(TimeSpan.FromSeconds(10));
        check("windows_serial_identity_read_adapter",
            identities.All(d => d.Port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                && (!d.UniqueId || !string.IsNullOrWhiteSpace(d.InstanceId))),
            new
            {
                total = identities.Count,
                unique = identities.Count(d => d.UniqueId),
                portOnly = identities.Count(d => !d.UniqueId),
            });
        // A fresh GUID-named directory keeps each run's bindings apart. The finally block deletes
        // it even when a check throws.
        var root = Path.Combine(Path.GetTempPath(), "torrinia-identity-smoke-" + Guid.NewGuid());
        try
        {
            var store = new SerialDeviceBindingStore(root);
            var original = new SerialDeviceIdentity("COM3", "SMOKE-UNIQUE-A", true);
            store.GetOrBind("smoke/tenant/device/enrollment", "COM3", [original]);
            // A second store over the same root acts like a restart, so the binding must come from
            // disk. The same unique id now reports COM9, and Resolve is expected to follow it to
            // COM9.
            var binding = new SerialDeviceBindingStore(root)
                .GetOrBind("smoke/tenant/device/enrollment", "COM3", [original with { Port = "COM9" }]);
            check("windows_serial_durable_identity_reboot",
                binding.Resolve([original with { Port = "COM9" }]) == "COM9", null);
            var refused = false;
            // Only an IOException counts as a refusal. Any other exception escapes the method
            // after the temp directory is removed.
            try { binding.Resolve([new SerialDeviceIdentity("COM3", "SMOKE-WRONG", true)]); }
            catch (IOException) { refused = true; }
            check("windows_serial_replacement_refused", refused, null);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Built on first use and then reused. The file is license.json in the app data directory.
    /// </summary>
    private BoothLicenseStore LicenseStore => _licenseStore ??= new BoothLicenseStore(
        Path.Combine(CydaTro.Infrastructure.Storage.AppPaths.DataDirectory, "license.json"));
    /// <summary>
    /// Load runs at most once per window, guarded by _licenseLoaded rather than by null. A null
    /// result therefore stays cached as "not checked yet" and is not reloaded on each access.
    /// </summary>
    private BoothLicenseState? LicenseState
    {
        get
        {
            if (!_licenseLoaded)
            {
                _license = LicenseStore.Load();
                _licenseLoaded = true;
            }
            return _license;
        }
    }
    /// <summary>
    /// Evaluated again on every read against the current UTC time. An allowance can lapse with no
    /// new observation.
    /// </summary>
    internal BoothLicenseDecision LicenseDecision =>
        BoothLicensePolicy.Evaluate(LicenseState, DateTimeOffset.UtcNow);
    /// <summary>
    /// Apply returning the same instance means nothing changed, so nothing is saved, logged or
    /// refreshed. The decision is taken before _license is swapped, so only a flip of Allowed logs
    /// one line and refreshes the session UI.
    /// </summary>
    internal void ObserveLicense(BoothLicenseState? observed)
    {
        var before = LicenseDecision;
        var previous = LicenseState;
        var next = BoothLicensePolicy.Apply(previous, observed);
        if (ReferenceEquals(next, previous))
            return;
        // Nieuwe status eerst persisteren; een opslagfout wordt gelogd en de controle gaat door.
        try { LicenseStore.Save(next); }
        catch (Exception ex) { AppendRuntimeLog($"Licentiestatus niet opgeslagen: {ex.GetType().Name}"); }
        // The in-memory state is updated even when Save failed above. The booth then follows the
        // new status for this run.
        _license = next;
        var after = LicenseDecision;
        if (before.Allowed != after.Allowed)
        {
            // The block reason comes from the observation itself. It falls back to "verlopen" when
            // the observation or its Block is null.
            AppendRuntimeLog(after.Allowed ? "Licentie actief." : $"Licentie: geen nieuwe sessies ({observed?.Block ?? "verlopen"}).");
            RefreshSessionUi();
        }
    }
    internal string LicenseSummary()
    {
        var state = this.LicenseState;
        if (state is null) return "Licentie: nog niet gecontroleerd";
        if (!state.Applies) return "Licentie: bestaand pakket";
        var decision = LicenseDecision;
        if (!decision.Allowed) return "Licentie: " + decision.Message;
        // Offline time left is OfflineGrace minus the time since the last check. Example: with a
        // 7-day grace and a check 2.5 days ago, 4.5 days remain and the text shows 4. An overdue
        // check clamps to 0.
        var remaining = BoothLicensePolicy.OfflineGrace - (DateTimeOffset.UtcNow - state.CheckedAt);
        return $"Licentie: actief · laatst gecontroleerd {state.CheckedAt.ToLocalTime():dd-MM HH:mm} · zonder internet nog {Math.Max(0, (int)remaining.TotalDays)} dagen";
    }

    /// <summary>
    /// Picks an adapter by provider, and any other provider gives null. The serial providers open a
    /// bound port here at fixed rates: 115200 for the LED strip and 9600 for the relay. The RGB
    /// binding key joins owner, address, port and device index with '|', so changing any of them
    /// gives a separate stored binding.
    /// </summary>
    CydaTro.Core.Lighting.ILightAdapter? CreateLightAdapter(CydaTro.Core.Lighting.LightingSettings s) => s.Provider switch
    {
        CydaTro.Core.Lighting.LightProviderKind.WledLan =>
            new CydaTro.Core.Lighting.WledAdapter(new CydaTro.Core.Lighting.WledLanTransport(s.Address),
                CydaTro.Core.Lighting.LightProviderKind.WledLan),
        CydaTro.Core.Lighting.LightProviderKind.WledSerial =>
            new CydaTro.Core.Lighting.WledAdapter(new WledSerialSession(
                OpenBoundSerial(_config, "wled", s.Address, 115200)),
                CydaTro.Core.Lighting.LightProviderKind.WledSerial),
        CydaTro.Core.Lighting.LightProviderKind.BleGatt => new CydaTro.Core.Lighting.BleGattLightAdapter(
            new WinRtBleGattLink(), s.Ble),
        CydaTro.Core.Lighting.LightProviderKind.UsbRelay => new CydaTro.Core.Lighting.NumatoRelayAdapter(
            OpenBoundSerial(_config, "relay", s.Address, 9600),
            s.RelayModel, s.RelayChannel),
        CydaTro.Core.Lighting.LightProviderKind.OpenRgbSdk => new CydaTro.Core.Lighting.OpenRgbAdapter(
            ct => CydaTro.Core.Lighting.OpenRgbTcpConnection.ConnectAsync(s.Address, s.Port, ct),
            s.DeviceIndex,
            s.LedCount,
            s.ControllerKey,
            new OpenRgbBindingStore(
                Path.Combine(CydaTro.Infrastructure.Storage.AppPaths.DataDirectory, "openrgb-bindings"),
                HardwareOwner(_config, "rgb") + "|" + s.Address + "|" + s.Port + "|" + s.DeviceIndex)),
        _ => null,
    };

    /// <summary>
    /// Built once and reused until DisposeLightingAsync clears it. The two trailing delegates enter
    /// maintenance and leave it again. Entry is refused while the tool maintenance lock is held or
    /// the activity tracker declines.
    /// </summary>
    CydaTro.Core.Lighting.LatestSnapshotApplier<LightingSnapshot> LightingApplier =>
        _lightingApplier ??= new(
            async (snap, ct) =>
            {
                StartOpenRgbSupervision();
                var cfg = LightingConfig.Parse(snap.Raw);
                // The idle cue is sent only when the new config was applied successfully.
                if (await _lighting.ApplyAsync(cfg))
                    await _lighting.Controller.ApplyCueAsync(LightCue.Idle, ct);
                await _usbLight.ApplyAsync(UsbPowerConfig.Parse(snap.Raw), ct);
                // Timers and service text are dispatcher objects, so they are queued with
                // BeginInvoke. The apply delegate never touches them directly.
                Dispatcher.BeginInvoke(new Action(EnsureUsbLightTimer));
                ExternalDeviceTelemetry.Lighting = _lighting.StatusPayload();
                PublishUsbLightStatus();
                Dispatcher.BeginInvoke(new Action(RefreshLightingService));
                Dispatcher.BeginInvoke(new Action(EnsureLightingReconnectTimer));
            },
            () => !_toolMaintenanceLock && _activity.TryEnterMaintenance(DateTimeOffset.UtcNow, out _),
            () => _activity.ExitMaintenance());

    /// <summary>
    /// Takes a snapshot of the current _config.Lighting. Later edits to the config are only seen
    /// through a new Submit.
    /// </summary>
    void ApplyLightingConfig() =>
        LightingApplier.Submit(new LightingSnapshot(_config.Lighting));

    /// <summary>
    /// Creates the timer only once. After DisposeLightingAsync stops it, it is never started again
    /// because the field stays set.
    /// </summary>
    void EnsureLightingReconnectTimer()
    {
        if (_lightingReconnectTimer is not null) return;
        _lightingReconnectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _lightingReconnectTimer.Tick += async (_, _) =>
        {
            var controller = _lighting.Controller;
            // A tick does nothing while a retry is running, lighting is disabled, a service menu
            // is open, the booth is busy or the light is already Ready.
            if (_lightingReconnectBusy || !controller.Enabled || ServiceMenuOpenAnywhere
                || _activity.Snapshot(DateTimeOffset.UtcNow).Busy
                || controller.Status.Health == LightHealth.Ready) return;
            _lightingReconnectBusy = true;
            try
            {
                // The token is linked to the remote command lifetime so that shutdown cancels it,
                // and it is capped at 3 seconds. Only cancellation is swallowed here.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_remoteCommandLifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(3));
                await controller.ApplyCueAsync(LightCue.Idle, timeout.Token);
                // A config apply may have replaced the controller during the await. Status is
                // published only when this controller is still the live one.
                if (ReferenceEquals(controller, _lighting.Controller))
                {
                    ExternalDeviceTelemetry.Lighting = _lighting.StatusPayload();
                    RefreshLightingService();
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally { _lightingReconnectBusy = false; }
        };
        _lightingReconnectTimer.Start();
    }

    /// <summary>
    /// The applier is disposed and cleared first, so the next LightingApplier access builds a new
    /// one. _usbShuttingDown is set before the USB timer stops and the lamp is disposed. Any
    /// observation still running then treats shutdown as forcing.
    /// </summary>
    async Task DisposeLightingAsync()
    {
        var applier = _lightingApplier;
        if (applier is not null) await applier.DisposeAsync();
        _lightingApplier = null;
        _lightingReconnectTimer?.Stop();
        _usbShuttingDown = true;
        _usbLightTimer?.Stop();
        try { await _usbLight.DisposeAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        PublishUsbLightStatus();
    }

    /// <summary>
    /// Called after every apply. If the lamp was disabled at first, a later apply that enables it
    /// still creates the timer.
    /// </summary>
    void EnsureUsbLightTimer()
    {
        if (_usbLightTimer is not null || !_usbLight.Settings.Enabled) return;
        _usbLightTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _usbLightTimer.Tick += (_, _) => ObserveUsbLight();
        _usbLightTimer.Start();
    }

    /// <summary>
    /// Sends a null payload while the USB lamp is disabled.
    /// </summary>
    void PublishUsbLightStatus() =>
        ExternalDeviceTelemetry.UsbPower = _usbLight.Settings.Enabled
            ? _usbLight.StatusPayload() : null;

    // Nooit de UI blokkeren: de observatie loopt op de threadpool en verversen
    // gaat via de dispatcher terug naar de UI.
    void ObserveUsbLight()
    {
        // Skips the tick while a service test owns the switch.
        if (!_usbLight.Settings.Enabled || _usbLight.ServiceTestOwned) return;
        var observation = _usbLight.NextObservation();
        // Both force and desired read ServicePanel visibility, which is a UI property. They are
        // therefore computed here on the UI thread, before the work moves to the pool.
        var force = _activity.MaintenanceActive || _toolMaintenanceLock
            || ServicePanel.Visibility == Visibility.Visible || _usbShuttingDown;
        var desired = UsbPowerLight.DesiredOn(
            CurrentConfigGate().GuestSessionActive,
            _activity.MaintenanceActive,
            ServicePanel.Visibility == Visibility.Visible,
            _toolMaintenanceLock,
            _usbShuttingDown);
        // Hooguit één observatie tegelijk in behandeling.
        if (Interlocked.CompareExchange(ref _usbObserveInflight, 1, 0) != 0) return;
        // The lifetime token is captured before Task.Run, so the background work cancels together
        // with remote commands.
        var token = _remoteCommandLifetime.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await _usbLight.ObserveAsync(desired, token, force, observation).ConfigureAwait(false);
                PublishUsbLightStatus();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
            finally
            {
                // The flag is cleared in finally, so a failed or cancelled observation does not
                // block later ticks.
                Volatile.Write(ref _usbObserveInflight, 0);
                // No refresh is queued once the dispatcher is shutting down.
                if (!Dispatcher.HasShutdownStarted)
                    Dispatcher.BeginInvoke(new Action(RefreshLightingService));
            }
        });
    }

    /// <summary>
    /// Passes a refusal function that reads the live state, along with LeaseWait, Task.Delay and
    /// the lifetime token. A non-null refusal is returned as {ok=false, error}. A missing web UI
    /// state counts as no guest session because of the == true test.
    /// </summary>
    async Task<object> PrepareUsbLightForWebCaptureAsync()
    {
        var leaseRefusal = await UsbPowerLight.AwaitPrepareAllowedAsync(() => UsbPowerLight.PrepareRefusal(
                _usbLight.Settings.Enabled,
                _activity.MaintenanceActive || _toolMaintenanceLock,
                ServicePanel.Visibility == Visibility.Visible,
                ServerUnpairPending,
                _usbShuttingDown,
                FreshWebUiState()?.GuestSessionActive == true),
            UsbPowerLight.LeaseWait, Task.Delay, _remoteCommandLifetime.Token);
        if (leaseRefusal is not null) return new { ok = false, error = leaseRefusal };
        var on = false;
        // Any failure other than OutOfMemoryException leaves on false. The error is then the
        // switch's last error, or "not_confirmed".
        try { on = await _usbLight.EnsureOnBeforeCaptureAsync(_remoteCommandLifetime.Token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        PublishUsbLightStatus();
        return new { ok = on, error = on ? null : _usbLight.Status.LastError ?? "not_confirmed" };
    }

    /// <summary>
    /// Same switch-on step but with no refusal checks and no result. It returns at once when the
    /// lamp is disabled.
    /// </summary>
    async Task EnsureUsbLightBeforeCaptureAsync()
    {
        if (!_usbLight.Settings.Enabled) return;
        try { await _usbLight.EnsureOnBeforeCaptureAsync(_remoteCommandLifetime.Token).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        PublishUsbLightStatus();
    }

    async void ServiceUsbLight_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag chooses the action. A button with no string Tag means "detect".
        var action = ((System.Windows.Controls.Button)sender).Tag as string ?? "detect";
        await ServiceUsbLightAsync(action);
    }

    // Service: de aparte USB-lamp zoeken of testen via de YKUSH XS-schakelaar.
    async Task ServiceUsbLightAsync(string action)
    {
        // The fence is captured before any await. After each await IsCurrentServiceDeviceOperation
        // is checked before the panel text is written, so a stale operation does not overwrite
        // newer results.
        var fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        if (action == "detect")
        {
            // Detection does not enter maintenance. It reports whether the configured serial is
            // among the found ones, and a null setting is compared as an empty string.
            var ids = await Task.Run(YkushHidTransport.ListSerials);
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            ServiceLightResultText.Text = ids.Count == 0
                ? "Geen YKUSH XS gevonden. Een gewone USB-poort kan de lamp niet schakelen."
                : "YKUSH XS gevonden: " + string.Join(", ", ids)
                    + (ids.Contains(_usbLight.Settings.Serial ?? "")
                        ? " (ingesteld)." : " — vul dit serienummer in Beheer in.");
            return;
        }
        // Every other action runs a switch test. "on" requests on and any other value requests
        // off. The test needs maintenance, and the tracker's reason is shown when it is refused.
        if (!_activity.TryEnterMaintenance(DateTimeOffset.UtcNow, out var reason))
        { ServiceLightResultText.Text = "Niet nu: " + (reason ?? "booth bezig") + "."; return; }
        try
        {
            var ok = await _usbLight.RunServiceTestAsync(
                action == "on", TimeSpan.FromSeconds(3), _remoteCommandLifetime.Token);
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            ServiceLightResultText.Text = ok
                ? "USB-schakelaar bevestigt: lamp " + (action == "on" ? "aan (3 s, daarna weer uit)" : "uit") + " (teruggelezen)."
                : "Mislukt: " + (_usbLight.Status.LastError ?? "niet ingesteld of test al bezig");
        }
        finally
        {
            // Runs even when the fence check returned early, so maintenance is always left again.
            _activity.ExitMaintenance();
            PublishUsbLightStatus();
            RefreshLightingService();
        }
    }

    // Opnametiming per sequentie; de laatste tien regels blijven bewaard voor het servicepaneel.
    object RecordCaptureTiming(System.Text.Json.JsonElement p)
    {
        // A missing or non-numeric field shows "–". Numbers are rounded to whole milliseconds, so
        // 12.6 becomes "13".
        static string Num(System.Text.Json.JsonElement e, string k)
        { if (!e.TryGetProperty(k, out var v) || v.ValueKind != System.Text.Json.JsonValueKind.Number) return "–"; return $"{v.GetDouble():0}"; }
        // Only a JSON object is accepted. Anything else returns ok=false and is not logged.
        if (p.ValueKind != System.Text.Json.JsonValueKind.Object) return new { ok = false };
        var seq = Num(p, "sequenceId");
        string? err = p.TryGetProperty("error", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() : null;
        var light = Num(p, "light_on_vs_shutter"); string? lightErr = p.TryGetProperty("light_error", out var le) && le.ValueKind == System.Text.Json.JsonValueKind.String ? le.GetString() : null;
        // The LED error text is cut to 30 characters and the general error to 40, to keep each
        // line short.
        var line = $"#{seq}: LED aan t.o.v. capture-opdracht {light} ms" + (lightErr is null ? "" : " (LED: " + lightErr[..Math.Min(30, lightErr.Length)] + ")")
            + $" · schermflits {Num(p, "flash_on")} ms · capture-opdracht (software, geen gemeten belichting) {Num(p, "shutter")} ms · overdracht klaar {Num(p, "image_received")} ms · preview {Num(p, "shown")} ms"
            + (err is null ? "" : " · fout " + err[..Math.Min(40, err.Length)]);
        // The newest line goes first and the list is trimmed to 10 entries. RefreshLightingService
        // takes the same lock when it reads the list.
        lock (_captureTimings) { _captureTimings.AddFirst(line); while (_captureTimings.Count > 10) _captureTimings.RemoveLast(); }
        Dispatcher.BeginInvoke(new Action(RefreshLightingService));
        return new { ok = true };
    }

    /// <summary>
    /// Null buttons are skipped.
    /// </summary>
    void SetLightButtons(bool enabled)
    {
        foreach (var b in new[] { ServiceLightProbeButton, ServiceLightFlashButton, ServiceLightIdleButton })
            if (b is not null) b.IsEnabled = enabled;
    }

    /// <summary>
    /// Sets TextBlocks, so it must run on the UI thread. The background paths reach it through
    /// BeginInvoke.
    /// </summary>
    void RefreshLightingService()
    {
        var light = _lighting.Controller.Status;
        // Health chooses the first line, and the controller's SyncClaim always follows on a second
        // line.
        ServiceLightStatusText.Text = (light.Health switch
        {
            LightHealth.Disabled => "LED-rand staat uit (Beheer → Booth → Camera & printer).",
            LightHealth.Checking => $"{light.Provider}: ingesteld, nog niet getest.",
            LightHealth.Ready => $"{light.Provider}: antwoordt ({light.LastCommandMs:0} ms).",
            _ => $"{light.Provider}: storing — {light.LastError ?? "onbekende fout"}",
        }) + "\n" + light.SyncClaim;
        var usb = _usbLight.Status;
        ServiceUsbLightStatusText.Text = usb.Health switch
        {
            CydaTro.Core.Lighting.UsbPower.UsbPowerHealth.Disabled => "Extra USB-lamp: staat uit (Beheer → Booth → Camera & printer).",
            CydaTro.Core.Lighting.UsbPower.UsbPowerHealth.Unknown => "Extra USB-lamp: ingesteld, nog niet bevestigd door de schakelaar.",
            CydaTro.Core.Lighting.UsbPower.UsbPowerHealth.On => "Extra USB-lamp: aan (bevestigd door YKUSH XS).",
            CydaTro.Core.Lighting.UsbPower.UsbPowerHealth.Off => "Extra USB-lamp: uit (bevestigd door YKUSH XS).",
            _ => "Extra USB-lamp: storing — " + usb.LastError,
        };
        // Reads the timing list under the lock that RecordCaptureTiming uses for writes.
        lock (_captureTimings)
            ServiceCaptureTimingsText.Text = _captureTimings.Count == 0
                ? "Nog geen opnames gemeten sinds de start."
                : string.Join("\n", _captureTimings);
    }

    /// <summary>
    /// Created on first call and cached. Each handler captures _localInputOwner when the event
    /// fires and compares it with _config on the dispatcher. Events raised under an older config
    /// are therefore dropped, and so are events while a server unpair is pending.
    /// </summary>
    CydaTro.Hardware.Payments.LocalPulseService LocalInput()
    {
        if (_localInput is not null) return _localInput;
        var service = new CydaTro.Hardware.Payments.LocalPulseService();
        service.SignalObserved += (_, entry) =>
        {
            var owner = _localInputOwner;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ReferenceEquals(owner, _config)
                    && !ServerUnpairPending)
                    RenderLocalInput(entry);
            }));
        };
        // Button presses are forwarded only while the payment input reports connected.
        service.ButtonPressed += (_, press) =>
        {
            var owner = _localInputOwner;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ReferenceEquals(owner, _config)
                    && !ServerUnpairPending && service.PaymentInputConnected)
                    ForwardButtonToOnline(press);
            }));
        };
        _localInput = service;
        return service;
    }

    /// <summary>
    /// Type depends on two flags. A configured pulse input plus a button other than "none" gives
    /// Combined, pulse alone gives the pulse type, and a button alone gives Button. With neither,
    /// the type is None.
    /// </summary>
    CydaTro.Core.Hardware.LocalInputConfig LocalInputConfig()
    {
        var profile = _config.Config.Profile;
        var bridgeNayax = profile.NayaxHidPulseConfigured;
        var nayaxConfigured = profile.NayaxPulseBridgeConfigured || bridgeNayax;
        var hasButton = !StringComparer.Ordinal.Equals(profile.Button, "none");
        var type = nayaxConfigured && hasButton
            ? CydaTro.Core.Hardware.LocalInputType.Combined
            : nayaxConfigured ? CydaTro.Core.Hardware.LocalInputType.NayaxHidPulse
                : hasButton ? CydaTro.Core.Hardware.LocalInputType.Button
                    : CydaTro.Core.Hardware.LocalInputType.None;
        // With the HID pulse bridge, the device path is the trimmed InputDevicePath or empty.
        // Otherwise it is InputDevicePath, then the pulse port, then empty. A blank protocol
        // becomes "unknown", and an unrecognised action string maps to None.
        return new CydaTro.Core.Hardware.LocalInputConfig
        {
            Type = type,
            DevicePath = bridgeNayax ? profile.InputDevicePath?.Trim() ?? string.Empty
                : profile.InputDevicePath ?? profile.NayaxPort ?? string.Empty,
            PulseProtocol = string.IsNullOrWhiteSpace(profile.InputPulseProtocol)
                ? "unknown" : profile.InputPulseProtocol,
            Baud = profile.InputBaud,
            DataBits = profile.InputDataBits,
            Parity = profile.InputParity,
            StopBits = profile.InputStopBits,
            PulseMinMs = profile.InputPulseMinMs,
            PulseMaxMs = profile.InputPulseMaxMs,
            JoystickButton = profile.InputJoystickButton,
            DebounceMs = profile.InputDebounceMs,
            CooldownMs = profile.InputCooldownMs,
            LongPressMs = profile.InputLongPressMs,
            ActiveLow = profile.InputActiveLow,
            Action = profile.InputAction switch
            {
                "payment_confirmed" => CydaTro.Core.Hardware.LocalInputAction.PaymentConfirmed,
                "release_booth" => CydaTro.Core.Hardware.LocalInputAction.ReleaseBooth,
                "test_trigger" => CydaTro.Core.Hardware.LocalInputAction.TestTrigger,
                _ => CydaTro.Core.Hardware.LocalInputAction.None,
            },
        };
    }
}
