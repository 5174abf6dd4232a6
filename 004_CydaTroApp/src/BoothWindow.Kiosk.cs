using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CydaTro.Core.Runtime;
using CydaTro.Hardware.Camera;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

/// <summary>The kiosk shell: window placement, the idle session screen, cameras and the guest remote.</summary>
public partial class BoothWindow
{
    /// <summary>
    /// Places the window borderless over the configured guest screen and keeps it in front. Without
    /// a physical guest screen the window stays where it is and new sessions are refused.
    /// </summary>
    private void ApplyKioskScreen()
    {
        var screen = PhysicalScreens.GuestScreen(_config.Config.ScreenIndex);
        _noPhysicalGuestScreen = screen is null;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        if (screen is null)
        {
            Topmost = false;
            AppendRuntimeLog("Geen fysiek gastscherm gevonden; nieuwe sessies worden geweigerd.");
            RefreshSessionUi();
            return;
        }
        // Screen bounds are device pixels; the window is placed in device-independent units.
        var dpi = VisualTreeHelper.GetDpi(this);
        WindowState = WindowState.Normal;
        Left = screen.Bounds.Left / dpi.DpiScaleX;
        Top = screen.Bounds.Top / dpi.DpiScaleY;
        Width = screen.Bounds.Width / dpi.DpiScaleX;
        Height = screen.Bounds.Height / dpi.DpiScaleY;
        Topmost = true;
        WindowState = WindowState.Maximized;
        EnsureForegroundGuard();
        RefreshSessionUi();
    }

    /// <summary>Refills the service panel's information; the refresh itself checks the panel fence.</summary>
    private void RefreshServiceInformation() => _ = RefreshServiceInfoAsync();

    /// <summary>The connected smoke: runs the native capture checks, writes the report and exits.</summary>
    private Task RunNativeConnectedSmokeAsync(string report) => RunConnectedNativeCaptureSmokeAsync(report);

    /// <summary>The bridge of the online guest page: every method the page may call goes through one dispatcher.</summary>
    private Task<object> HandleBridgeCallAsync(string method, JsonElement parameters)
        => HandleOnlineRemoteCommandAsync(method, parameters);

    /// <summary>
    /// Lists the webcams Windows reports (without opening them), fills the service choice and starts
    /// the preview on the active or first camera. Results of an older service panel are dropped.
    /// </summary>
    private async Task RefreshCameraDevicesAsync(ServiceOperationFence? fence = null, bool announce = true)
    {
        _cameraRefreshInProgress = true;
        if (announce) ServiceCameraStatusText.Text = "Camera's zoeken...";
        RefreshSessionUi();
        CameraDeviceInfo? selected;
        try
        {
            var listed = await ListVideoCamerasWithoutOpeningAsync();
            if (fence is not null && !IsCurrentServiceDeviceOperation(fence)) return;
            var cameras = listed.Where(camera => camera.Enabled)
                .Select((camera, index) => new CameraDeviceInfo(index, camera.Name, 0, 0, 0))
                .ToList();
            ServiceCameraComboBox.DisplayMemberPath = nameof(CameraDeviceInfo.DisplayName);
            ServiceCameraComboBox.ItemsSource = cameras;
            selected = cameras.FirstOrDefault(camera => camera.Index == _cameraService.ActiveCameraIndex)
                ?? cameras.FirstOrDefault();
            ServiceCameraComboBox.SelectedItem = selected;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _cameraInitializationPending = false;
            _cameraReady = false;
            ServiceCameraStatusText.Text = error is TimeoutException
                ? "Camera reageert niet op tijd."
                : "Camera zoeken mislukt: " + error.Message;
            return;
        }
        finally
        {
            _cameraRefreshInProgress = false;
            RefreshSessionUi();
        }
        _cameraInitializationPending = false;
        if (selected is null)
        {
            _cameraReady = false;
            ServiceCameraStatusText.Text = "Geen bruikbare Windows-camera gevonden.";
            CameraPreviewPlaceholder.Text = "Geen camera gevonden";
            CameraPreviewPlaceholder.Visibility = Visibility.Visible;
            RefreshSessionUi();
            return;
        }
        await StartCameraPreviewAsync(selected, fence);
    }

    /// <summary>
    /// The capture target now, read on the UI thread (the second check of a capture runs off it),
    /// with the guest route: the page path online, the guest phase on the native screen.
    /// </summary>
    private Task<CydaTro.Core.Screenshots.CaptureTarget> CapturePreflightAsync(out string? route)
    {
        var (target, path) = Dispatcher.Invoke(() => (CurrentCaptureTarget(), NativeGuestOwned
            ? "native/" + _guestPhase.ToString().ToLowerInvariant()
            : SafeNavPath(OnlineKioskWebView.Source?.ToString() ?? "")));
        route = path;
        return Task.FromResult(target);
    }

    /// <summary>
    /// Keeps the guest camera alive while a chooser shows live thumbnails: a webcam without a fresh
    /// frame is started again on the selected device.
    /// </summary>
    private async Task RefreshGuestCameraSurfaceAsync()
    {
        if (_cameraService.HasFreshFrame || _cameraStartInProgress || _cameraRefreshInProgress || OnlineEditionOwnsWebcam) return;
        if (ServiceCameraComboBox.SelectedItem is not CameraDeviceInfo camera) return;
        try { await StartCameraPreviewAsync(camera, null); }
        catch (Exception error) { AppendRuntimeLog("Camerabeeld niet hersteld: " + error.GetType().Name); }
    }

    /// <summary>Resolves the welcome background in the background; the load drops itself when a newer key replaced it.</summary>
    private void ResolvePreparedBackground(string art, int generation)
        => _ = new DesignArtLoad { owner = this, art = art, generation = generation }.LoadAsync();

    private static bool TryParseExperienceColor(string text, out Color color)
    {
        try
        {
            color = (Color)ColorConverter.ConvertFromString(text);
            return true;
        }
        catch (FormatException)
        {
            color = default;
            return false;
        }
    }

    /// <summary>
    /// Shows the configured welcome background (the prepared image once it is resolved, else the
    /// background colour) and the start video, which only plays on the start screens.
    /// </summary>
    private void ApplyExperiencePresentation()
    {
        var screen = _config.Experience?.Screen;
        var path = PreparedBackgroundPath(GuestWelcomeBackground);
        if (path is not null && File.Exists(path))
            BoothRoot.Background = new ImageBrush(LoadBitmapFromFile(path))
            {
                Stretch = screen?.BackgroundFit == "contain" ? Stretch.Uniform : Stretch.UniformToFill
            };
        else if (WelcomeBrush(screen?.BackgroundColor) is { } color)
            BoothRoot.Background = color;
        else
            BoothRoot.ClearValue(Panel.BackgroundProperty);
        if (screen is not null) ApplyNativeStartVideo(screen);
        else StopNativeStartVideo();
    }

    /// <summary>
    /// The idle screen. While a session runs its own flow owns the texts; otherwise the title,
    /// the start button and the guest phase follow the camera and the start conditions.
    /// </summary>
    private void RefreshSessionUiCore()
    {
        if (_nativeStarting || _nativeFinalizing || _nativeSession is not null || !_session.CanStart)
        {
            UpdateGuestStage();
            return;
        }
        string? title = null;
        string? description = null;
        if (_cameraQualityInProgress)
            title = "Beeldkwaliteit instellen";
        else if (_cameraInitializationPending)
            title = "Camera voorbereiden";
        else if (_cameraRefreshInProgress)
            title = "Camera zoeken";
        else if (_cameraStartInProgress)
            title = "Camera starten";
        else if (!_cameraReady)
            (title, description) = ("Camera niet beschikbaar", ServiceCameraStatusText.Text);
        else if (!CanStartSession)
            (title, description) = ("Booth niet beschikbaar", "Nieuwe fotosessies zijn op dit moment niet mogelijk.");
        if (title is null)
        {
            SessionTitleText.Text = "Klaar voor de foto";
            SessionStateText.Text = "Gereed";
            StartSessionButton.Content = "Start";
            StartSessionButton.Visibility = Visibility.Visible;
            StartSessionButton.IsEnabled = true;
            if (_guestPhase == GuestPhase.Blocked) SetGuestPhase(GuestPhase.Idle);
        }
        else
        {
            SessionTitleText.Text = title;
            if (description is not null) RuntimeDescriptionText.Text = description;
            SessionStateText.Text = _cameraReady ? "Geblokkeerd" : "Camera";
            StartSessionButton.IsEnabled = false;
            if (_guestPhase is GuestPhase.Idle or GuestPhase.Start)
                SetGuestPhase(GuestPhase.Blocked);
        }
        UpdateGuestStage();
    }

    /// <summary>
    /// The guest remote of the native guest screen. While the booth is idle it asks the cloud every
    /// few seconds whether an operator is watching or sent a command. A viewing lease streams the
    /// camera or the guest screen until the lease ends, the booth gets busy or the service menu opens.
    /// </summary>
    private async void StartNativeRemote()
    {
        var ct = _remoteCommandLifetime.Token;
        using var http = new HttpClient { BaseAddress = CloudApiBase.Resolve() ?? new Uri(RecoveryPaths.DefaultApiBase), Timeout = TimeSpan.FromSeconds(20) };
        var identity = new DeviceIdentityService(NativeDatabase, AppPaths.DevicePrivateKeyPath);
        var credentials = new DeviceCredentialService(NativeDatabase, identity);
        var signer = new DeviceRequestSigner(AppPaths.DevicePrivateKeyPath);
        var api = new NativeRemoteApiClient(http, async token => (await credentials.GetOrCreateAsync(token)).DeviceKey,
            (key, method, path, body) => signer.Sign(key, method, path, body));
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(failures == 0 ? TimeSpan.FromSeconds(5) : NativeRemotePolicy.RetryDelay(failures), ct);
                if (!NativeRemoteAllowed()) continue;
                // The final check runs inside the client, after the key lookup, so a guest who
                // started in between is never shown.
                var reply = await api.SendAsync(new { kind = "poll", runtime = RemoteGuestRuntime },
                    _ => NativeRemoteAllowed() ? Task.CompletedTask : throw new OperationCanceledException("native_remote_busy"), ct);
                failures = 0;
                if (reply.TryGetProperty("command", out var command) && command.GetString() is { } name
                    && NativeRemotePolicy.CommandAllowed(name))
                    RunNativeRemoteCommand(name);
                if (reply.TryGetProperty("view", out var view) && view.ValueKind == JsonValueKind.Object
                    && view.TryGetProperty("kind", out var kind) && kind.GetString() is "camera" or "screen"
                    && view.TryGetProperty("endsAt", out var ends) && ends.TryGetInt64(out var endsMs))
                    await StreamNativeRemoteAsync(api, kind.GetString()!, DateTimeOffset.FromUnixTimeMilliseconds(endsMs), view, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (OperationCanceledException) { }
            catch (HttpRequestException error) when (NativeRemotePolicy.RetryableTransport(error.StatusCode)) { failures++; }
            catch (Exception error)
            {
                failures++;
                AppendRuntimeLog("Gastbediening op afstand: " + error.GetType().Name);
            }
            finally { StopNativeRemoteLocal(); }
        }
    }

    private async Task StreamNativeRemoteAsync(NativeRemoteApiClient api, string kind, DateTimeOffset endsAt, JsonElement view, CancellationToken ct)
    {
        if (!NativeRemotePolicy.LeaseValid(endsAt, DateTimeOffset.UtcNow) || !NativeRemoteAllowed(kind)) return;
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _nativeRemoteKind = kind;
        _nativeRemoteLifetime = lifetime;
        if (_nativeRemoteNotice is not null) _nativeRemoteNotice.Visibility = Visibility.Visible;
        long seq = 0;
        try
        {
            // A camera view that names a WHIP endpoint and viewer token gets the live video, which
            // ends with the view; without them, or while it is not connected, the camera goes as stills.
            var endpoint = kind == "camera" && view.TryGetProperty("endpoint", out var url) ? url.GetString() : null;
            var token = view.TryGetProperty("token", out var bearer) ? bearer.GetString() : null;
            using var video = endpoint is null || token is null ? null : new NativeCameraVideoPublisher(token);
            if (video is not null) await video.StartAsync(endpoint!, lifetime.Token);
            // Leaving the start screen or opening the service menu cancels the lifetime (StopNativeRemoteLocal).
            while (!lifetime.IsCancellationRequested && DateTimeOffset.UtcNow < endsAt && NativeRemoteAllowed(kind))
            {
                string? image;
                if (video is { Connected: true })
                {
                    if (Volatile.Read(ref _nativeRemoteFrame) is { } live) video.Send(live.Jpeg, 1000);
                    image = null;
                }
                else if (kind == "camera")
                    image = Volatile.Read(ref _nativeRemoteFrame) is { } frame ? SmallPreviewBase64(frame.Jpeg) : null;
                else
                {
                    var (shot, _) = await NativeGuestScreenCapture.CaptureAsync(_screenCaptureOwner, BoothRoot, TimeSpan.FromSeconds(2), AppendRuntimeLog);
                    image = shot is null ? null : SmallPreviewBase64(shot.Jpeg);
                }
                if (image is not null)
                    await api.SendAsync(new { kind = "frame", view = kind, frameId = Guid.NewGuid().ToString(), seq = ++seq,
                            screenshotedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), image },
                        _ => !lifetime.IsCancellationRequested && NativeRemoteAllowed(kind)
                            ? Task.CompletedTask : throw new OperationCanceledException("native_remote_ended"), lifetime.Token);
                await Task.Delay(TimeSpan.FromSeconds(1), lifetime.Token);
            }
        }
        finally
        {
            if (ReferenceEquals(_nativeRemoteLifetime, lifetime)) StopNativeRemoteLocal();
            _nativeRemoteKind = null;
            lifetime.Dispose();
        }
    }

    /// <summary>The commands an operator may send to an idle native guest screen.</summary>
    private void RunNativeRemoteCommand(string command)
    {
        AppendRuntimeLog("Gastbediening op afstand: opdracht " + command + ".");
        switch (command)
        {
            case "reload":
                _designKey = null;
                ApplyExperiencePresentation();
                UpdateGuestStage();
                break;
            case "to-idle":
                SetGuestPhase(GuestPhase.Idle);
                RefreshSessionUi();
                break;
            case "refresh-diagnostics":
                RefreshServiceInformation();
                break;
            case "open-service":
                ShowServicePinPrompt();
                break;
            case "open-quickassist":
                QuickAssistLauncher.TryOpen(AppendRuntimeLog);
                break;
        }
    }
}
