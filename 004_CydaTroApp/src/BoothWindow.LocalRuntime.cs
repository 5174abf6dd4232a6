/*
 * Runs the booth's local side: it connects the local payment or button input, serves a loopback
 * HTTP bridge with JSON status, device and payment data, writes heartbeat and app-status files
 * every 15 seconds, queues captures and blocked-payment audits in the outbox, and handles the
 * guest's capture-mode choice. StartLocalRuntimeAsync opens the database and outbox, then starts
 * the bridge, then the heartbeat and recovery registration, and StopLocalRuntimeAsync tears down
 * the timer and bridge. The automatic start and the service-panel connect both set the serial
 * identity under the hardware-bindings folder and record _localInputOwner before calling Connect.
 * The bridge payload methods read LocalInput().Status() fresh on each request, except
 * pendingUploads, which the heartbeat caches.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using CydaTro.Core.Hardware;
using CydaTro.Hardware.Camera;
using CydaTro.Hardware.Payments;
using CydaTro.Core.Cameras;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Core.Sync;
using CydaTro.Core.Printing;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using System.ComponentModel;
using System.ServiceProcess;
using System.Text.Json;
using CydaTro.Core.Bridge;
using CydaTro.Core.Payments;
using CydaTro.Hardware.Devices;
using CydaTro.Infrastructure.Security;

namespace CydaTro.App;

public partial class BoothWindow : Window, CydaTro.Core.Runtime.IRemoteCommandExecutor
{
    /// <summary>
    /// Connects the configured local input without any UI and reports only to the runtime log. It
    /// returns quietly when the type is None, and stops with a log line when
    /// LocalInputContract.Missing lists fields. Exceptions are logged by type name only, so a
    /// broken device does not stop the caller.
    /// </summary>
    private void AutoStartLocalInputForOnline()
    {
        try
        {
            var config = LocalInputConfig();
            if (config.Type == LocalInputType.None)
            {
                return;
            }

            var missing = LocalInputContract.Missing(config);
            if (missing.Count > 0)
            {
                AppendRuntimeLog("Lokale invoer niet gestart: ontbreekt " + string.Join(", ", missing));
                return;
            }

            var input = LocalInput();
            // Serial identity is bound before Connect, with an owner taken from the current
            // _config, and _localInputOwner records which config the connection was made for.
            input.ConfigureSerialIdentity(
                Path.Combine(AppPaths.DataDirectory, "hardware-bindings"),
                HardwareOwner(_config, "local-input"));
            _localInputOwner = _config;
            var connected = input.Connect(config);
            // A successful connect is logged as not yet confirmed because confirmation only comes
            // from a validated pulse, which the payment payload reports as Validated > 0.
            AppendRuntimeLog(connected
                ? "Lokale invoer verbonden (nog geen puls bevestigd)"
                : "Lokale invoer verbinden mislukt");
            // The HID payment route starts only after a successful connect, and only when the
            // contract treats the config as a joystick and the type is HidButton or HidJoystick.
            if (connected
                && LocalInputContract.IsJoystick(config)
                && config.Type is LocalInputType.HidButton or LocalInputType.HidJoystick)
            {
                StartHidPaymentRoute(config);
            }
        }
        catch (Exception ex)
        {
            AppendRuntimeLog("Lokale invoer fout: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// In the native guest flow a button press starts the native session instead of going to the
    /// web page. Otherwise it becomes a 'torrinia:native-input' CustomEvent in the kiosk WebView,
    /// and the press is dropped when the WebView core is not yet created.
    /// </summary>
    private void ForwardButtonToOnline(LocalInputEvent press)
    {
        if (NativeGuestOwned)
        {
            StartFromNativeButton();
            return;
        }

        var core = OnlineKioskWebView?.CoreWebView2;
        if (core is null)
        {
            return;
        }

        // JsonSerializer builds the detail, so it is dropped into the script as a plain JSON
        // object literal. simulated is false to mark a real hardware press.
        var detail = JsonSerializer.Serialize(new
        {
            kind = "button",
            sequence = press.Sequence,
            durationMs = press.DurationMs,
            simulated = false,
        });
        // The script task is discarded and not awaited, so a script failure does not reach this
        // handler.
        _ = core.ExecuteScriptAsync(
            "window.dispatchEvent(new CustomEvent('torrinia:native-input', { detail: " + detail + " }));");
    }

    /// <summary>
    /// Device enumeration runs on the thread pool and is waited on for at most 10 seconds. The
    /// fence taken first is checked again after the await, so a result that arrives after the panel
    /// moved on does not overwrite newer text.
    /// </summary>
    private async void ServiceInputDiscover_Click(object sender, RoutedEventArgs e)
    {
        var fence = CaptureServiceDeviceFence();
        if (fence is null)
        {
            return;
        }

        ServiceInputDevicesText.Text = "Apparaten zoeken…";
        IReadOnlyList<LocalDeviceInfo> devices;
        try
        {
            var service = LocalInput();
            devices = await Task.Run(() => service.Devices()).WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            if (!IsCurrentServiceDeviceOperation(fence, false))
            {
                return;
            }

            // A TimeoutException here comes from the 10-second WaitAsync limit. Any other failure
            // is shown by its exception type name.
            ServiceInputDevicesText.Text = ex is System.TimeoutException
                ? "Windows reageerde niet op tijd."
                : "Zoeken mislukt (" + ex.GetType().Name + ").";
            return;
        }

        if (!IsCurrentServiceDeviceOperation(fence, false))
        {
            return;
        }

        // Each device becomes one line such as "Kind path - maker model (connection, status x)",
        // and a null status is shown as "onbekend".
        ServiceInputDevicesText.Text = devices.Count == 0
            ? "Geen COM/USB/HID-apparaten gevonden op deze pc."
            : string.Join(Environment.NewLine, devices.Select(device =>
                $"{device.Kind} {device.DevicePath} - {device.Manufacturer} {device.Model} ({device.Connection}, status {device.Status ?? "onbekend"})"));
    }

    /// <summary>
    /// Does the same connect sequence as the automatic start but reports to the service panel. On
    /// failure it shows the input's LastError. The fence is checked only for null because nothing
    /// here awaits.
    /// </summary>
    private void ServiceInputConnect_Click(object sender, RoutedEventArgs e)
    {
        if (CaptureServiceDeviceFence() is null)
        {
            return;
        }

        var config = LocalInputConfig();
        var missing = LocalInputContract.Missing(config);
        if (missing.Count > 0)
        {
            ServiceInputStateText.Text = "NO-GO: " + string.Join(", ", missing);
            return;
        }

        var input = LocalInput();
        input.ConfigureSerialIdentity(
            Path.Combine(AppPaths.DataDirectory, "hardware-bindings"),
            HardwareOwner(_config, "local-input"));
        _localInputOwner = _config;
        var connected = input.Connect(config);
        ServiceInputStateText.Text = connected
            ? "verbonden - nog niet bevestigd (wacht op echte puls)"
            : "verbinden mislukt: " + (LocalInput().Status().LastError ?? "onbekend");
        RenderLocalInputStatus();
    }

    /// <summary>
    /// Does not wait for anything itself. It only tells the operator whether a pulse can arrive,
    /// based on the current Connected flag.
    /// </summary>
    private void ServiceInputAwait_Click(object sender, RoutedEventArgs e)
    {
        var status = LocalInput().Status();
        ServiceInputStateText.Text = status.Connected
            ? "wacht op een echte puls of knopdruk van de hardware"
            : "NO-GO: lokale bridge niet verbonden";
        RenderLocalInputStatus();
    }

    private void RenderLocalInput(PulseAuditEntry entry)
    {
        ServiceInputLastEventText.Text = $"{entry.Outcome} ({entry.Reason}) - {entry.DurationMs} ms via {entry.DeviceSource}";
        RenderLocalInputStatus();
    }

    /// <summary>
    /// Device text shows the path and protocol, with a note when the identity evidence is
    /// "port_bound_no_unique_serial". Counts read validated / rejected, for example "3 / 1". The
    /// state text becomes NO-GO only when the input is disconnected and has a LastError; otherwise
    /// the caller's text stays.
    /// </summary>
    private void RenderLocalInputStatus()
    {
        var status = LocalInput().Status();
        ServiceInputDeviceText.Text = string.IsNullOrWhiteSpace(status.DevicePath)
            ? "niet ingesteld"
            : status.DevicePath + " (" + status.Protocol + ")" +
              (status.IdentityEvidence == "port_bound_no_unique_serial"
                  ? " · poortgebonden, geen uniek serienummer bewezen"
                  : "");
        ServiceInputCountsText.Text = $"{status.Validated} / {status.Rejected}";
        if (!status.Connected && !string.IsNullOrEmpty(status.LastError))
        {
            ServiceInputStateText.Text = "NO-GO: " + status.LastError;
        }
    }

    /// <summary>
    /// Each stage has its own try block, so an outbox failure does not stop the bridge, and neither
    /// failure stops the heartbeat or recovery registration. If the database fails to initialize,
    /// _outbox stays unassigned and the outbox-dependent methods return early.
    /// </summary>
    private async Task StartLocalRuntimeAsync(CancellationToken cancellationToken)
    {
        AppPaths.EnsureCreated();
        try
        {
            var database = new LocalDatabase(null);
            await database.InitializeAsync(cancellationToken);
            _outbox = new OutboxStore(database);
            await _outbox.InitializeAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            AppendRuntimeLog("Lokale wachtrij kon niet starten: " + ex.Message);
        }

        LocalBridgeServer? bridge = null;
        try
        {
            _bridgeToken = LoadOrCreateBridgeToken();
            var security = BridgeTokenStore.SecurityFor(_bridgeToken);
            // The bridge port comes from BridgePortPolicy, given whether the bridge service is
            // installed (true, false, or null when unknown).
            var port = BridgePortPolicy.AppPort(BridgeServiceInstalled());
            bridge = new LocalBridgeServer(security, port, null, AppendRuntimeLog, null);
            // Status is built on the dispatcher because it reads window state such as Topmost. The
            // request token is passed to InvokeAsync. The other routes run on the request's own
            // thread.
            bridge.Map("/bridge/status", (_, token) =>
                Dispatcher.InvokeAsync(StatusPayload, DispatcherPriority.Normal, token).Task);
            bridge.Map("/bridge/devices", (_, _) => Task.FromResult(DevicePayload()));
            bridge.Map("/bridge/payment/status", (_, _) => Task.FromResult(PaymentInputPayload()));
            bridge.Map("/bridge/payment/devices", (_, _) => Task.FromResult(PaymentDevicesPayload()));
            bridge.Map("/bridge/payment/audit", (_, _) => Task.FromResult(PaymentAuditPayload()));
            bridge.Start();
            // _bridge is assigned only after Start succeeds, so StopLocalRuntimeAsync never sees a
            // half-started bridge. On failure the local instance is disposed instead.
            _bridge = bridge;
        }
        catch (Exception exception)
        {
            if (bridge is not null)
            {
                await bridge.DisposeAsync();
            }

            AppendRuntimeLog("Lokale brug kon niet starten: " + exception.Message);
        }

        StartHeartbeat();
        StartRecoveryRegistration();
    }

    private static string LoadOrCreateBridgeToken() => BridgeTokenStore.LoadOrCreate();

    /// <summary>
    /// Returns a three-way answer. Reading Status forces the service lookup. Win32 error 1060,
    /// which Windows uses for a service that does not exist, means false. Any other failure means
    /// unknown (null).
    /// </summary>
    private static bool? BridgeServiceInstalled()
    {
        try
        {
            using var controller = new ServiceController("CydaTroBridge");
            _ = controller.Status;
            return true;
        }
        catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: 1060 })
        {
            return false;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Blocks the caller for up to 2 seconds. It returns true only when the /healthz body contains
    /// the exact text "service":true with no spaces, and false on any error.
    /// </summary>
    private static bool BridgeServiceListening(int port)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            var body = client.GetStringAsync($"http://127.0.0.1:{port}/healthz").GetAwaiter().GetResult();
            return body.Contains("\"service\":true", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Disposing the old timer first keeps a restart from leaving two heartbeats running. The
    /// callback fires at once and then every 15 seconds on a thread-pool thread.
    /// </summary>
    private void StartHeartbeat()
    {
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = new System.Threading.Timer(_ =>
        {
            try
            {
                // The file write and watchdog.Recovered share one try block, so a failed write
                // skips Recovered. WriteAppStatus still runs on every tick.
                File.WriteAllText(AppPaths.HeartbeatPath, DateTimeOffset.UtcNow.ToString("O"));
                _watchdog.Recovered();
            }
            catch
            {
            }

            WriteAppStatus();
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// Runs on the heartbeat thread and waits synchronously for the outbox counts. It caches
    /// _pendingOutboxItems for StatusPayload. Any failure is swallowed, and the status file keeps
    /// its previous content for that tick.
    /// </summary>
    private void WriteAppStatus()
    {
        try
        {
            AppPaths.EnsureSharedCreated();
            var counts = _outbox?.CountsAsync(CancellationToken.None).GetAwaiter().GetResult();
            // Failed items count as pending along with Pending, Sending and Retrying. For
            // example, 2 pending, 1 retrying and 3 failed gives 6. With no outbox the count is 0.
            _pendingOutboxItems = counts?
                .Where(item => item.Key is OutboxState.Pending or OutboxState.Sending
                    or OutboxState.Retrying or OutboxState.Failed)
                .Sum(item => item.Value) ?? 0;
            // Camera readiness is refreshed before the report reads _cameraReady, but only in the
            // online edition.
            if (OnlineEditionOwnsWebcam)
            {
                UpdateOnlineCameraReadiness();
            }

            var activity = ActivitySnapshot();
            // ConfigInSync needs a loaded config that is not in maintenance and a known desired
            // version. ActivePaidSession uses the web activity in the online edition and the Paid,
            // Capturing or Printing session states natively. Maintenance is true if any of its
            // three sources is true.
            var report = new AppStatusReport
            {
                AtUtc = DateTimeOffset.UtcNow,
                AppVersion = App.GetAppVersion(),
                CameraReady = _cameraReady,
                PrinterReady = PrinterReadyOrUnknown(),
                ConfigValid = _config.Config is not null,
                ConfigInSync = _config.Config is not null && !_config.Config.Maintenance && _config.DesiredVersion is not null,
                UploadQueueRunning = _outbox is not null,
                ActivePaidSession = OnlineEditionOwnsWebcam
                    ? activity.SessionActive || activity.PendingCapture > 0
                    : _session.State is BoothSessionState.Paid or BoothSessionState.Capturing or BoothSessionState.Printing,
                ActivePrintJob = activity.PendingPrint > 0 || (_printWatcher?.HasActiveJobs ?? false),
                OnlineEdition = OnlineEditionOwnsWebcam,
                PrintRequired = PrintRequired,
                RendererBeatAgeMs = (long?)activity.BeatAge?.TotalMilliseconds,
                RendererDetail = OnlineEditionOwnsWebcam ? RendererDetail : null,
                WebState = activity.WebState,
                WebStateAgeMs = (long?)activity.StateAge?.TotalMilliseconds,
                PendingCapture = activity.PendingCapture,
                PendingPrint = activity.PendingPrint,
                ActivityBusy = activity.Busy || (_printWatcher?.HasActiveJobs ?? false),
                PendingUploads = _pendingOutboxItems,
                Maintenance = (_config.Config?.Maintenance ?? false) || _toolMaintenanceLock || _activity.MaintenanceActive,
            };
            File.WriteAllText(AppPaths.AppStatusPath, report.ToJson());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null when the state is unknown, which covers an unsupported spooler or any
    /// exception. It returns false when no printer is configured or the name is not found, compared
    /// case-insensitively. It returns true only for an online printer whose status contains neither
    /// "fout" nor "error", so "Error - paper" gives false.
    /// </summary>
    private bool? PrinterReadyOrUnknown()
    {
        try
        {
            var inventory = new WindowsPrinterInventory().GetCurrent();
            if (string.Equals(inventory.SpoolerStatus, "unsupported", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var configured = EffectivePrinterName();
            if (string.IsNullOrWhiteSpace(configured))
            {
                return false;
            }

            var printer = inventory.Printers.FirstOrDefault(p =>
                string.Equals(p.Name, configured, StringComparison.OrdinalIgnoreCase));
            if (printer is null)
            {
                return false;
            }

            return !printer.WorkOffline
                && !printer.Status.Contains("fout", StringComparison.OrdinalIgnoreCase)
                && !printer.Status.Contains("error", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// pendingUploads is the value from the last heartbeat and is not recounted here. bridgePort is
    /// null when the bridge did not start.
    /// </summary>
    private string StatusPayload() => JsonSerializer.Serialize(new
    {
        ok = true,
        appVersion = App.GetAppVersion(),
        desiredVersion = _config.DesiredVersion,
        topmost = Topmost,
        sessionsBlocked = _config.Config?.SessionsBlocked ?? false,
        maintenance = _config.Config?.Maintenance ?? false,
        cameraReady = _cameraReady,
        bridgePort = _bridge?.Port,
        native = true,
        onlineKioskReady = _onlineKioskReady,
        pendingUploads = _pendingOutboxItems,
    });

    /// <summary>
    /// confirmed turns true after the first validated pulse. missing is recomputed from the current
    /// input config on every request.
    /// </summary>
    private string PaymentInputPayload()
    {
        var status = LocalInput().Status();
        return JsonSerializer.Serialize(new
        {
            ok = true,
            bridge = true,
            appVersion = App.GetAppVersion(),
            atMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            deviceId = _nayaxDeviceId,
            confirmed = status.Validated > 0,
            connected = status.Connected,
            devicePath = status.DevicePath,
            protocol = status.Protocol,
            inputState = status.InputState,
            missing = LocalInputContract.Missing(LocalInputConfig()),
            lastOutcome = status.LastOutcome,
            lastReason = status.LastReason,
            validated = status.Validated,
            rejected = status.Rejected,
            lastError = status.LastError,
            lastEventAtMs = status.LastEventAtMs,
        });
    }

    /// <summary>
    /// Enumerates devices synchronously on each request, without the 10-second limit used by the
    /// service panel.
    /// </summary>
    private string PaymentDevicesPayload() => JsonSerializer.Serialize(new
    {
        ok = true,
        devices = LocalInput().Devices().Select(device => new
        {
            kind = device.Kind,
            devicePath = device.DevicePath,
            manufacturer = device.Manufacturer,
            model = device.Model,
            connection = device.Connection,
        }),
    });

    /// <summary>
    /// The outcome is lowercased, while the reason keeps its enum name casing.
    /// </summary>
    private string PaymentAuditPayload() => JsonSerializer.Serialize(new
    {
        ok = true,
        entries = LocalInput().Audit.Select(entry => new
        {
            atMs = entry.AtMs,
            deviceSource = entry.DeviceSource,
            devicePath = entry.DevicePath,
            durationMs = entry.DurationMs,
            intentId = entry.IntentId,
            sessionId = entry.SessionId,
            outcome = entry.Outcome.ToString().ToLowerInvariant(),
            reason = entry.Reason.ToString(),
        }),
    });

    /// <summary>
    /// Cameras come from the cached _cameraDevices list, not from a new scan.
    /// </summary>
    private string DevicePayload() => JsonSerializer.Serialize(new
    {
        ok = true,
        cameras = _cameraDevices.Select(device => new
        {
            index = device.Index,
            name = device.Name,
        }),
        hardware = DescribeCameraHardware(),
    });

    /// <summary>
    /// Returns an empty dictionary when there is no outbox, so callers need no null check.
    /// </summary>
    private async Task<IReadOnlyDictionary<OutboxState, int>> OutboxCountsAsync()
    {
        if (_outbox is null)
        {
            return new Dictionary<OutboxState, int>();
        }

        return await _outbox.CountsAsync(CancellationToken.None);
    }

    private async Task EnqueueCaptureAsync(string filePath, string source)
    {
        if (_outbox is null || !File.Exists(filePath))
        {
            return;
        }

        // The key is the file name without its extension, so "…\IMG_0042.jpg" becomes
        // "photo:IMG_0042", and files with the same base name get the same key. Missing files and
        // a missing outbox are skipped before this point.
        var key = "photo:" + Path.GetFileNameWithoutExtension(filePath);
        var payload = JsonSerializer.Serialize(new
        {
            source,
            filePath,
            createdUtc = File.GetCreationTimeUtc(filePath),
            configVersion = _config.DesiredVersion,
        });
        await _outbox.EnqueueAsync(OutboxItemKind.Capture, key, payload, filePath, CancellationToken.None);
    }

    private async Task LogBlockedPaymentInputAsync(string source, IReadOnlyList<string> reasons)
    {
        if (_outbox is null)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var payload = JsonSerializer.Serialize(new
        {
            source,
            status = "blocked",
            reasons,
            atUtc = now,
        });
        // The key joins the source, the millisecond time and a GUID, so two blocked inputs in the
        // same millisecond still get different keys.
        await _outbox.EnqueueAsync(
            OutboxItemKind.Audit,
            $"blocked-payment:{source}:{now.ToUnixTimeMilliseconds()}:{Guid.NewGuid():N}",
            payload,
            null,
            CancellationToken.None);
    }

    /// <summary>
    /// Each line starts with the UTC time in round-trip (O) format. Write failures are ignored, so
    /// logging never throws to its many callers.
    /// </summary>
    internal void AppendRuntimeLog(string message)
    {
        try
        {
            File.AppendAllText(
                Path.Combine(AppPaths.LogsDirectory, "runtime.log"),
                $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fields are cleared before the bridge is disposed, so later calls see no bridge. With no
    /// bridge it returns a completed ValueTask.
    /// </summary>
    private ValueTask StopLocalRuntimeAsync()
    {
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;
        var bridge = _bridge;
        _bridge = null;
        return bridge?.DisposeAsync() ?? ValueTask.CompletedTask;
    }

    /// <summary>
    /// True when a smoke-test motion source is set, or when the source is not Webcam and the
    /// compatibility chooser picks a backend other than WindowsWebcam. A missing DSLR report is
    /// replaced with an all-false report.
    /// </summary>
    private bool MotionCamera => _nativeSmokeMotion is not null || (
        CurrentCameraSettings.Source != CameraSourcePreference.Webcam &&
        CameraCompatibility.Choose(
            _dslrReport ?? new CameraDetectionReport(false, false, null, false, false, false),
            true,
            CurrentCameraSettings.Source,
            true).Backend != CameraBackend.WindowsWebcam);

    /// <summary>
    /// Re-evaluated on every read. Motion modes are offered only when MotionCamera holds and the
    /// parsed camera config source is not Webcam.
    /// </summary>
    private NativeCaptureModes.Decision CaptureModes => NativeCaptureModes.For(
        _config.Experience?.Session.CaptureModes,
        MotionCamera && CameraSettingsConfig.Parse(_config.Camera).Source != CameraSourcePreference.Webcam,
        testimonialReady: TestimonialReadyFor(_config));

    // Alleen een expliciete geldige keuze telt. Patch of Centrale kan onderweg
    // de toegestane modi wijzigen; een oude gastkeuze mag dan niet opnieuw starten.
    private string ResolveStartMode()
    {
        // Falls back to capture.Single when no choice is stored or the stored one is no longer
        // startable. For example, a guest picks "boomerang" and a later config removes it, so
        // Single is used.
        var capture = CaptureModes;
        return capture.IsStartable(_chosenMode) ? _chosenMode! : capture.Single;
    }

    /// <summary>
    /// The chooser timeout is clamped to 3–120 seconds, with 15 seconds as the default: 500 becomes
    /// 3000 and 200000 becomes 120000. The tick clears the choice and returns to Idle only if the
    /// phase is still Choose.
    /// </summary>
    private void ShowModeChooser()
    {
        SetGuestPhase(GuestPhase.Choose);
        _chooserTimer?.Stop();
        var delay = Math.Clamp(_config.Experience?.Session.ModeChooserMs ?? 15_000, 3_000, 120_000);
        _chooserTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delay) };
        _chooserTimer.Tick += (_, _) =>
        {
            _chooserTimer?.Stop();
            if (_guestPhase == GuestPhase.Choose)
            {
                _chosenMode = null;
                SetGuestPhase(GuestPhase.Idle);
                RefreshSessionUi();
            }
        };
        _chooserTimer.Start();
    }

    private void ChooseMode(string mode)
    {
        // Guard ook hier: de knop-zichtbaarheid is geen veiligheidsgrens
        // (modus-ids zijn niet geheim; is-only toegestaan mag nooit door).
        _chooserTimer?.Stop();
        // The timer is already stopped here, so the countdown ends even when the mode is rejected.
        if (!CaptureModes.IsStartable(mode))
        {
            return;
        }

        _chosenMode = mode;
        if (_guestPhase == GuestPhase.Choose)
        {
            // The phase is moved out of Choose only when it is still Choose, before the
            // welcome-design start runs with _chosenMode set.
            _guestPhase = GuestPhase.Idle;
        }

        StartFromWelcomeDesign();
    }

    /// <summary>
    /// Any unknown mode id falls back to the "GIF" label.
    /// </summary>
    private static string MotionLabel(string mode) => mode switch
    {
        "boomerang" => "Boomerang",
        "slomo" => "Slow motion",
        TestimonialPolicyMode => "Videoboodschap",
        _ => "GIF",
    };
}
