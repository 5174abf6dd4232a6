/*
 * Routes named commands from the online web guest to booth-side handlers and returns anonymous
 * result objects. Refused requests come back as ok=false with a reason string instead of an
 * exception. HandleOnlineRemoteCommandAsync checks maintenance, service-menu, unpair and
 * admin-block state before the commands that drive hardware. It also records browser camera
 * reports in fields that UpdateOnlineCameraReadiness reads. NativeTestStillAsync saves a test
 * photo and stores its path in _lastOriginalPath, which is what openLastOriginal then uses.
 * Awaited hardware and credential work passes _remoteCommandLifetime.Token so it can be cancelled.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CydaTro.Core.Cameras;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;

#pragma warning disable CA1416

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// Each case either returns a handler's result directly or first applies its own gates; any
    /// method name not listed falls through to default and gets action_not_allowed.
    /// </summary>
    private async Task<object> HandleOnlineRemoteCommandAsync(string method, JsonElement parameters)
    {
        switch (method)
        {
            case "offlineBootstrap":
                return OfflineBootstrapPayload();
            case "localGuestReady":
                return OnLocalGuestReady(parameters);
            case "localGuestFailure":
                return OnLocalGuestFailure(parameters);
            case "localTransportMissing":
                return OnLocalTransportMissing(parameters);
            case "status":
                // The identity is refreshed first so that deviceId below carries the current
                // _nayaxDeviceId value.
                RefreshNayaxIdentity();
                var localDb = new CydaTro.Infrastructure.Storage.LocalDatabase();
                var identity = new DeviceIdentityService(localDb, AppPaths.DevicePrivateKeyPath);
                var credentialService = new DeviceCredentialService(localDb, identity);
                // The device credential is loaded or created before signing, because its DeviceKey
                // is the key named in the signature.
                var credential = await credentialService.GetOrCreateAsync(_remoteCommandLifetime.Token);
                var signer = new DeviceRequestSigner(AppPaths.DevicePrivateKeyPath);
                // The signature covers a POST to the browser-session path with an empty body, and
                // its parts are returned under browserSession so the caller gets the key,
                // timestamp, nonce and signature for exactly that request.
                var browserSessionSignature = signer.Sign(
                    credential.DeviceKey,
                    HttpMethod.Post,
                    "/api/public/booth/device/browser-session",
                    string.Empty);
                // blockScope prefers the admin block's own scope; when only the config blocks
                // sessions it reports "sessions", otherwise null. printerNeedsPrepare is computed
                // separately from printerReady, so an unprepared printer reports both printerReady
                // false and printerNeedsPrepare true.
                return new
                {
                    authorized = true,
                    desiredVersion = _config.DesiredVersion,
                    currentVersion = _config.DesiredVersion,
                    appVersion = App.TryGetAppVersion(),
                    blocked = AdminBlock.Blocked || _config.Config?.SessionsBlocked == true,
                    blockScope = AdminBlock.Blocked ? AdminBlock.Scope : _config.Config?.SessionsBlocked == true ? "sessions" : null,
                    configAppliedAt = AdminBlock.CheckedAtUtc?.ToString("O"),
                    agentTime = DateTimeOffset.UtcNow.ToString("O"),
                    deviceId = _nayaxDeviceId,
                    hardwareTestedPassed = HardwareTestEvidence.Passed(
                        _dslrProfile?.Detection == CameraCapabilityStatus.Supported,
                        NativeHealthSnapshot.HasFreshCameraProof(DateTimeOffset.UtcNow),
                        PrinterReadyOrUnknown() == true),
                    cameraReady = _cameraReady,
                    cameraState = !_dslrDetectedAtUtc.HasValue ? "warming_up" : "ready",
                    printerReady = PrinterReadyOrUnknown() == true && PrinterPrepared(EffectivePrinterName()),
                    printerNeedsPrepare = !PrinterPrepared(EffectivePrinterName()),
                    printAgent = new { ready = _agentHealth?.Ready ?? false, version = _agentHealth?.Version, queue = _preparedPlan?.Queue },
                    onlineGuest = _onlineKioskReady ? "kiosk-ready" : "kiosk-starting",
                    customerWorking = _activity.MaintenanceActive || _toolMaintenanceLock,
                    browserSession = new
                    {
                        path = "/api/public/booth/device/browser-session",
                        deviceKey = browserSessionSignature.DeviceKey,
                        timestamp = browserSessionSignature.Timestamp,
                        nonce = browserSessionSignature.Nonce,
                        signature = browserSessionSignature.Signature
                    }
                };
            case "activity":
                return NativeActivityForWeb();
            case "captureScreen":
                return await CaptureScreenForOnlineAsync(parameters, null);
            case "configGuestSnapshot":
                return await Dispatcher.InvokeAsync(HandleConfigGuestSnapshot);
            case "uiState":
                return HandleWebUiState(parameters);
            case "serverUnpaired":
                return await HandleServerUnpairedFromWebAsync();
            case "openServiceMenu":
                return await OpenServiceMenuFromWebAsync(parameters);
            case "devices":
                await RedetectDslrIfStaleAsync();
                return DeviceSnapshot();
            case "capture":
                // The gates run in order: maintenance, a visible service panel, a pending unpair,
                // then an admin or config block. The first one that matches supplies the reason.
                if (_activity.MaintenanceActive || _toolMaintenanceLock)
                    return new { ok = false, reason = "maintenance" };
                if (ServicePanel.Visibility == Visibility.Visible)
                    return new { ok = false, reason = "service_menu_open" };
                // A pending unpair blocks capture only while the web UI does not report an active
                // guest session, so a session already under way can keep capturing.
                if (ServerUnpairPending && FreshWebUiState()?.GuestSessionActive != true)
                    return new { ok = false, reason = "server_unpaired" };
                // A block is bypassed while a guest session or the service menu is open.
                // FreshWebUiState returning null counts as neither being open.
                if ((AdminBlock.Blocked || _config.Config.SessionsBlocked)
                    && FreshWebUiState()?.GuestSessionActive != true
                    && FreshWebUiState()?.ServiceMenuOpen != true)
                    return new { ok = false, reason = "admin_blocked" };
                // The USB light is handled before the capture request is passed on.
                await EnsureUsbLightBeforeCaptureAsync();
                return await CaptureForOnlineAsync(Text(parameters, "requestId"));
            case "usbLightPrepare":
                return await PrepareUsbLightForWebCaptureAsync();
            case "nativeStill":
                // This gate depends on the web UI reporting the service menu open; a null state
                // refuses the command.
                if (FreshWebUiState()?.ServiceMenuOpen != true)
                    return new { ok = false, reason = "service_menu_required" };
                return await NativeTestStillAsync(Text(parameters, "label"));
            case "openLastOriginal":
                if (FreshWebUiState()?.ServiceMenuOpen != true)
                    return new { ok = false, reason = "service_menu_required" };
                return OpenLastOriginal();
            case "cameraReadiness":
                // streaming is true only when parameters is an object whose streaming property is
                // literally true. A string "true" or a missing property gives false.
                _browserCameraStreaming = parameters.ValueKind == JsonValueKind.Object &&
                    parameters.TryGetProperty("streaming", out var streaming) && streaming.ValueKind == JsonValueKind.True;
                // Given {"frameAgeMs":250} the age becomes 250 ms; a missing or non-numeric value
                // clears it to null.
                _browserFrameAge = parameters.ValueKind == JsonValueKind.Object &&
                    parameters.TryGetProperty("frameAgeMs", out var frameAge) && frameAge.ValueKind == JsonValueKind.Number &&
                    frameAge.TryGetDouble(out var frameAgeMs)
                    ? TimeSpan.FromMilliseconds(frameAgeMs)
                    : null;
                // The report time is stored so readiness can be judged against when the browser
                // last reported, and the recomputed _cameraReady is echoed back.
                _browserCameraReportedAtUtc = DateTimeOffset.UtcNow;
                UpdateOnlineCameraReadiness();
                return new { accepted = true, cameraReady = _cameraReady };
            case "printImage":
                return await SubmitGuestPrintCommandAsync(parameters);
            case "printJobStatus":
                return PrintJobStatusForOnline(Text(parameters, "requestId"));
            case "discoverPrinters":
                return await DiscoverPrintersForOnlineAsync();
            case "installPrinter":
                return await InstallPrinterForOnlineAsync(parameters);
            case "lightStatus":
            case "lightFlash":
            case "lightCue":
                // lightStatus stays available during maintenance, while lightFlash and lightCue
                // are refused then.
                if (method != "lightStatus" && (_activity.MaintenanceActive || _toolMaintenanceLock))
                    return new { ok = false, reason = "maintenance" };
                return await _lighting.HandleBridgeAsync(method, parameters, _remoteCommandLifetime.Token);
            case "bleScan":
            {
                // Unlike the capture gate, this reads panel visibility through the Dispatcher, so
                // the check runs on the UI thread.
                var panelOpen = await Dispatcher.InvokeAsync(
                    () => ServicePanel.Visibility == Visibility.Visible);
                if (!panelOpen)
                    return new { ok = false, reason = "service_menu_required" };
                // The scan lasts six seconds unless the lifetime token cancels it first.
                var found = await WinRtBleGattLink.ScanAsync(TimeSpan.FromSeconds(6), _remoteCommandLifetime.Token);
                return new { ok = true, devices = found.Select(d => new { address = d.address, name = d.name, connectable = d.connectable }) };
            }
            case "mediaPut":
                return await MediaPutForOnlineAsync(parameters);
            case "mediaCommit":
                return await MediaCommitForOnlineAsync(parameters);
            case "uploadStatus":
                return await UploadStatusForOnlineAsync();
            case "captureTiming":
                return RecordCaptureTiming(parameters);
            case "power":
                return PowerForOnline(Text(parameters, "action"));
            case "display":
                var orientation = Text(parameters, "orientation");
                var guestDisplay = GuestDisplayDeviceName();
                // With no orientation requested this only reports the current state; accepted is
                // false when no guest display is found.
                if (orientation is null)
                {
                    return new
                    {
                        accepted = guestDisplay is not null,
                        orientation = DisplayOrientation.Current(guestDisplay),
                        monitor = guestDisplay
                    };
                }
                // While the booth is busy the rotation is not applied and the current orientation
                // is returned with deferred_busy.
                if (OnlineBusyForDisplayChange())
                    return new
                    {
                        accepted = false,
                        orientation = DisplayOrientation.Current(guestDisplay),
                        reason = "deferred_busy",
                        monitor = guestDisplay
                    };
                var result = DisplayOrientation.Apply(orientation, guestDisplay);
                // The result is kept even when it fails, and failures are logged with the monitor
                // name, or "geen gastscherm" when none was resolved.
                _lastDisplayRotation = result;
                if (!result.Ok)
                    AppendRuntimeLog($"Schermstand niet toegepast ({result.Monitor ?? "geen gastscherm"}): {result.Reason}");
                return new
                {
                    accepted = result.Ok,
                    orientation = result.Orientation,
                    reason = result.Reason,
                    monitor = result.Monitor
                };
            default:
                return new { ok = false, reason = "action_not_allowed" };
        }
    }

    /// <summary>
    /// Takes one still through NativeStillCapture, saves it as a test photo and reports its size,
    /// hash, dimensions and capture modes.
    /// </summary>
    private async Task<object> NativeTestStillAsync(string label)
    {
        try
        {
            var still = await NativeStillCapture.CaptureAsync(label, _remoteCommandLifetime.Token);
            // A failed capture, or one without JPEG bytes, returns the capture's reason, sharing
            // and device name without writing a file.
            if (!still.Ok || still.Jpeg is null)
                return new { ok = false, reason = still.Reason, sharing = still.Sharing, deviceName = still.DeviceName };
            var directory = Path.Combine(AppPaths.CapturesDirectory, "Testfoto");
            Directory.CreateDirectory(directory);
            // The file name uses local time to the second, so a second still in the same second
            // writes to the same path.
            var path = Path.Combine(directory, $"test-{DateTime.Now:yyyyMMdd-HHmmss}.jpg");
            await File.WriteAllBytesAsync(path, still.Jpeg, _remoteCommandLifetime.Token);
            // Setting this path makes openLastOriginal open this test photo.
            _lastOriginalPath = path;
            // Width and height come back null when inspection yields no info.
            var info = CameraOriginal.Inspect(still.Jpeg, CameraBackend.Native).Info;
            return new
            {
                ok = true,
                deviceName = still.DeviceName,
                sharing = still.Sharing,
                path,
                bytes = still.Jpeg.Length,
                sha256 = NativeStillCapture.Sha256(still.Jpeg),
                width = info?.Width,
                height = info?.Height,
                previewMode = still.Modes?.Preview,
                stillMode = still.Modes?.Still,
                previewBelowStill = still.Modes?.PreviewBelowStill,
                modeReason = still.Modes?.Reason
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through the lifetime token, becomes a reason
            // such as native_still_failed:IOException.
            return new { ok = false, reason = "native_still_failed:" + ex.GetType().Name };
        }
    }
}
