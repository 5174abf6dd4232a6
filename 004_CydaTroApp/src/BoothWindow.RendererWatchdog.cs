/*
 * Serves remote screen-capture requests and keeps the kiosk renderer alive, building the
 * capture-state and recovery-context snapshots that both of these decisions read. A capture
 * request is checked, run through ScreenCaptureSequence on the dispatcher against either the
 * native guest view or the WebView2 surface, and then handed to a signed screenshot client. That
 * client's pre-send callback checks again whether the capture target has changed before anything
 * is uploaded. Renderer health comes from a 15-second dispatcher timer and the WebView2
 * ProcessFailed event, and both lead to RecoverRenderer. RecoverRenderer asks RecoveryPolicy and
 * RendererEscalationPolicy whether to wait, reload with growing backoff, restart the app once, or
 * show the error layer. ProbeRendererAsync does nothing until the NavigationStarting handler
 * hooked by StartRendererWatchdog has recorded a load start.
 */
using CydaTro.Core.Offline;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// Builds the snapshot that the capture policy reads. What "ready" and "visible" mean depends
    /// on who owns the guest surface. In native ownership, readiness is BoothRoot being loaded and
    /// the visibility flag means BoothRoot is shown with a non-zero size. In online ownership,
    /// readiness also needs the kiosk-ready flag and a live CoreWebView2, and the visibility flag
    /// needs the kiosk layer and WebView both shown and sized.
    /// </summary>
    private CydaTro.Core.Screenshots.ScreenCaptureState CurrentCaptureState()
    {
        bool ready = NativeGuestOwned
            ? BoothRoot.IsLoaded
            : _onlineKioskReady && OnlineKioskWebView.CoreWebView2 is not null;
        bool serviceOpen = ServicePanel.Visibility == Visibility.Visible;
        // Null web UI state counts as closed, because only an explicit true sets the flag.
        bool serviceMenuOpen = FreshWebUiState()?.ServiceMenuOpen == true;
        bool pin = ServicePinPromptActive;
        bool captureUiHidden = NativeGuestOwned
            ? BoothRoot.IsVisible && BoothRoot.ActualWidth > 0 && BoothRoot.ActualHeight > 0
            : OnlineKioskLayer.Visibility == Visibility.Visible
            && OnlineKioskWebView.IsVisible
            && OnlineKioskWebView.ActualWidth > 0
            && OnlineKioskWebView.ActualHeight > 0;
        bool minimized = WindowState == WindowState.Minimized;
        // The online error layer only counts while the WebView owns the guest surface; in native
        // ownership it is ignored.
        bool error = !NativeGuestOwned
            && OnlineKioskError.Visibility == Visibility.Visible;
        return new(
            ready,
            serviceOpen,
            pin,
            serviceMenuOpen,
            captureUiHidden,
            minimized,
            error);
    }

    /// <summary>
    /// Runs one screen-capture request end to end and returns a plain object with delivered, code
    /// and upload (plus width and height on success). A bad request id or a capture already in
    /// progress returns at once, before any owner check or upload. A refused or failed capture is
    /// still reported to the server, with its reason in the body.
    /// </summary>
    private async Task<object> CaptureScreenForOnlineAsync(
        JsonElement parameters,
        ConfigRequestOwner? requestOwner = null)
    {
        string? requestId = Text(parameters, "requestId");
        if (!CydaTro.Core.Screenshots.ScreenCapturePolicy.IsValidRequestId(requestId))
            return new { delivered = false, code = "invalid_request", upload = false };
        if (_screenCaptureOwner.IsBusy)
            return new { delivered = false, code = "capture_busy", upload = false };
        try
        {
            // A caller-supplied owner is reused; otherwise one is captured from NativeDatabase. It
            // is verified here before capturing and again inside the send callback, so a change of
            // owner between capture and upload is caught.
            ConfigRequestOwner owner = requestOwner ??
                await ConfigRequestOwner.CaptureAsync(
                    NativeDatabase,
                    _remoteCommandLifetime.Token);
            await owner.VerifyAsync(
                NativeDatabase,
                true,
                _remoteCommandLifetime.Token);
            CydaTro.Core.Screenshots.CaptureTarget? originalTarget = null;
            string? route = null;
            (RemoteScreenCapture.Shot? shot, string? reason) =
                await CydaTro.Core.Screenshots.ScreenCaptureSequence.RunAsync(
                    // Each call reads the screen again, so the after-capture check compares it with
                    // the first target; the first target and route are kept for the send-time check.
                    async () =>
                    {
                        // Each preflight reads the current target and route. The null-coalescing
                        // assignments below keep only the first values, so later calls by the
                        // sequence cannot overwrite the baseline.
                        var now = await CapturePreflightAsync(out var path);
                        route ??= path;
                        originalTarget ??= now;
                        return now;
                    },
                    () => Dispatcher.InvokeAsync(() =>
                        NativeGuestOwned
                            ? NativeGuestScreenCapture.CaptureAsync(
                                _screenCaptureOwner,
                                BoothRoot,
                                TimeSpan.FromSeconds(8),
                                AppendRuntimeLog)
                            : RemoteScreenCapture.CaptureAsync(
                                _screenCaptureOwner,
                                OnlineKioskWebView.CoreWebView2!,
                                TimeSpan.FromSeconds(8),
                                AppendRuntimeLog)).Task.Unwrap());
            // The route is sent only when it is at most 200 characters; longer or missing routes
            // go as null. When there is no shot, the refusal reason (or "capture_failed" if none
            // was given) replaces the image, so a refused capture still produces a valid report
            // body.
            string body = CydaTro.Infrastructure.Networking
                .CydaTroScreenshotApiClient.BuildBody(
                    requestId,
                    shot?.Jpeg,
                    shot?.Width,
                    shot?.Height,
                    App.TryGetAppVersion(),
                    route is not null && route.Length <= 200 ? route : null,
                    shot is null ? reason ?? "capture_failed" : null);
            // The original target is only passed when there is an image. With a null target, the
            // send callback runs a health check instead of comparing targets.
            CydaTro.Infrastructure.Networking.ScreenshotDeliveryResult deliveryResult =
                await DeliverScreenshotAsync(
                    body,
                    owner,
                    shot is null ? null : originalTarget);
            AppendRuntimeLog(shot is null
                ? $"Schermafbeelding geweigerd ({reason}); geleverd={deliveryResult.Delivered}"
                : $"Schermafbeelding {shot.Width}x{shot.Height} vastgelegd; geleverd={deliveryResult.Delivered} ({deliveryResult.Status})");
            // For a refused capture, delivered stays false and upload reports whether the refusal
            // notice reached the server. For a taken shot, both follow the upload result, and the
            // code falls back to "upload_failed" when the client gave none.
            return shot is null
                ? new
                {
                    delivered = false,
                    code = reason,
                    upload = deliveryResult.Delivered,
                }
                : new
                {
                    delivered = deliveryResult.Delivered,
                    code = deliveryResult.Delivered ? null : deliveryResult.Code ?? "upload_failed",
                    upload = deliveryResult.Delivered,
                    width = shot.Width,
                    height = shot.Height,
                };
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, so no message text from the failure goes
            // into the runtime log.
            AppendRuntimeLog("Schermafbeelding mislukt: " + ex.GetType().Name);
            return new
            {
                delivered = false,
                code = "capture_failed",
                upload = false,
            };
        }
    }

    /// <summary>
    /// Builds a fresh database, device identity, credential service and signer for each send, then
    /// posts the body through the screenshot client. The callback runs just before sending and
    /// returns a refusal code or null. It verifies the owner again, using the terminal-safe probe
    /// flag from the policy. With a target it compares that target to the current one. Without a
    /// target it first refreshes health, then compares against null. Any exception becomes an
    /// undelivered result with status 0 and "upload_failed".
    /// </summary>
    private async Task<CydaTro.Infrastructure.Networking.ScreenshotDeliveryResult>
        DeliverScreenshotAsync(
            string body,
            CydaTro.Infrastructure.Networking.ConfigRequestOwner owner,
            CydaTro.Core.Screenshots.CaptureTarget? target)
    {
        try
        {
            CydaTro.Infrastructure.Storage.LocalDatabase database =
                new();
            // The new database must be initialized before the identity and credential services
            // that read it are built.
            await database.InitializeAsync(_remoteCommandLifetime.Token);
            CydaTro.Infrastructure.Security.DeviceIdentityService identity = new(
                database,
                CydaTro.Infrastructure.Storage.AppPaths.DevicePrivateKeyPath,
                null);
            CydaTro.Infrastructure.Security.DeviceCredentialService credentials =
                new(database, identity);
            CydaTro.Infrastructure.Security.DeviceRequestSigner signer = new(
                CydaTro.Infrastructure.Storage.AppPaths.DevicePrivateKeyPath,
                null);
            CydaTro.Infrastructure.Networking.CydaTroScreenshotApiClient client =
                new(ScreenshotHttp, credentials, signer);
            return await client.SendAsync(
                body,
                _remoteCommandLifetime.Token,
                async cancellationToken =>
                {
                    await owner.VerifyAsync(
                        database,
                        CydaTro.Core.Screenshots.ScreenCapturePolicy
                            .RequiresTerminalSafeProbe,
                        cancellationToken);
                    // A taken shot is refused if the on-screen target no longer matches the one
                    // captured first, for example when the service view opened in the meantime.
                    if (target is not null)
                        return CydaTro.Core.Screenshots.ScreenCaptureDelivery.Refusal(
                            target,
                            CurrentCaptureTarget());
                    // The health result is discarded; the call is made only for its side effect of
                    // refreshing health before the refusal check.
                    _ = await _healthChecker.Check(
                        CurrentCaptureState(),
                        _healthChecker.LastHealth);
                    return CydaTro.Core.Screenshots.ScreenCaptureDelivery.Refusal(
                        target,
                        CurrentCaptureTarget());
                });
        }
        catch (Exception ex)
        {
            AppendRuntimeLog("Schermafbeelding niet verstuurd: " + ex.GetType().Name);
            return new(false, 0, "upload_failed");
        }
    }

    /// <summary>
    /// Shared JSON file holding the latest renderer recovery state, written atomically by
    /// WriteRendererState.
    /// </summary>
    private static string RendererStatePath =>
        System.IO.Path.Combine(AppPaths.SharedDataDirectory, "renderer-state.json");

    /// <summary>
    /// Holds the Unix-seconds time of the last app restart caused by the renderer;
    /// CanEscalateToAppRestart reads it to enforce the cooldown.
    /// </summary>
    private static string RendererEscalationStampPath =>
        System.IO.Path.Combine(AppPaths.SharedDataDirectory, "renderer-app-restart.txt");

    /// <summary>
    /// Created lazily on first use and then reused, so probe history held by the coordinator lasts
    /// across timer ticks and process failures.
    /// </summary>
    private CydaTro.Core.Runtime.RendererProbeCoordinator RendererProbe =>
        _rendererProbe ??= new CydaTro.Core.Runtime.RendererProbeCoordinator(
            _rendererHealth, _activity, CurrentRecoveryContext);

    /// <summary>
    /// Collects the inputs that recovery decisions depend on. Foreground needs the window active,
    /// not minimized and visible at once. SinceResumeMs is the monotonic-clock time since the last
    /// activation, restore or power resume, or null if none has happened. For example, with a
    /// resume stamp at 5000 ms and a clock reading of 12000 ms, it gives 7000. The guest lease
    /// counts as active when the web UI reports a guest session or a pending payment.
    /// </summary>
    private CydaTro.Core.Runtime.RecoveryContext CurrentRecoveryContext()
    {
        CydaTro.Core.Runtime.OperatorHold? hold =
            CydaTro.Core.Runtime.OperatorHoldStore.Read(
                CydaTro.Infrastructure.Storage.AppPaths.OperatorHoldPath);
        bool foreground = _windowForeground && WindowState != WindowState.Minimized
            && IsVisible;
        double? sinceResume = _resumedAtMs is { } resumed
            ? _monotonic.Elapsed.TotalMilliseconds - resumed
            : null;
        bool serviceMenu = ServiceMenuOpenAnywhere;
        bool maintenance = _toolMaintenanceLock;
        var webUi = FreshWebUiState();
        return new(
            foreground,
            sinceResume,
            serviceMenu,
            maintenance,
            hold?.Kind,
            (webUi is not null && (webUi.GuestSessionActive || webUi.PaymentPending)));
    }

    /// <summary>
    /// Foreground/restore/power signals feed the recovery context.
    /// Native-owned: no page lifecycle event is involved.
    /// </summary>
    private void HookRecoveryWindowSignals()
    {
        // Activation marks the window as in the foreground and restarts the resume timer.
        Activated += (_, _) =>
        {
            _windowForeground = true;
            _resumedAtMs = _monotonic.Elapsed.TotalMilliseconds;
        };
        Deactivated += (_, _) => _windowForeground = false;
        // Any change to a non-minimized state, such as restore or maximize, counts as a resume;
        // minimizing leaves the stamp untouched.
        StateChanged += (_, _) =>
        {
            if (WindowState != WindowState.Minimized)
                _resumedAtMs = _monotonic.Elapsed.TotalMilliseconds;
        };
        // PowerModeChanged is a static event, so the handler is removed on Closed; otherwise the
        // static event would keep referencing this window after it closes.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        Closed += (_, _) => SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Only a resume is recorded. The write is marshalled onto the dispatcher so the field is
        // changed on the UI thread.
        if (e.Mode == PowerModes.Resume)
            Dispatcher.InvokeAsync(() => _resumedAtMs = _monotonic.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Builds the activity report sent to the web page. Maintenance is true if either the activity
    /// tracker or the tool maintenance lock says so, and the admin check time uses ISO 8601
    /// round-trip format.
    /// </summary>
    internal object NativeActivityForWeb()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        CydaTro.Core.Runtime.OperatorHold? hold =
            CydaTro.Core.Runtime.OperatorHoldStore.Read(
                CydaTro.Infrastructure.Storage.AppPaths.OperatorHoldPath);
        var snapshot = _activity.Snapshot(now);
        // Copied into a new list so adding "print" does not change the snapshot's own collection.
        // For example, owned ["camera"] with an active print becomes ["camera","print"], while
        // ["print-1"] stays unchanged.
        var owned = new List<string>(snapshot.OwnedJobs);
        // An active native print job keeps recovery asking:
        // the print watcher owns prints, not the booth activity.
        if (_printWatcher?.HasActiveJobs == true
            && owned.Exists(o => o.StartsWith("print", StringComparison.Ordinal)) == false)
            owned.Add("print");
        return new
        {
            managed = true,
            owned_jobs = owned,
            maintenance = _activity.MaintenanceActive || _toolMaintenanceLock,
            operator_hold = hold?.Kind,
            service_menu_open = ServiceMenuOpenAnywhere,
            admin_blocked = AdminBlock.Blocked,
            admin_scope = AdminBlock.Scope,
            admin_checked_at = AdminBlock.CheckedAtUtc?.ToString("O"),
        };
    }

    internal string RendererDetail => _rendererHealth.LastDetail;

    /// <summary>
    /// Wires navigation and crash events and starts the periodic probe. It writes "starting" before
    /// the first tick so the state file exists from the start.
    /// </summary>
    private void StartRendererWatchdog(CoreWebView2 web)
    {
        web.NavigationStarting += (_, _) =>
        {
            // This timestamp turns the probe on and times WebView initialization; it is reset on
            // every navigation.
            _rendererLoadStarted = DateTimeOffset.UtcNow;
            _rendererHealth.NavigationStarted(_rendererLoadStarted);
        };

        // A crashed WebView2 process means a blank guest window during service, with nobody
        // there to restart the app by hand. Recovery stays automatic: the guest notice changes
        // at once, the renderer is reloaded with growing patience, and only when that does not
        // help is the app restarted once or the error state shown.
        web.ProcessFailed += (_, args) => Dispatcher.InvokeAsync(() =>
        {
            // The log reason uses the enum value in the string, and the raw kind is stored so
            // RecoverRenderer treats the next attempt as a process failure rather than a stale
            // probe.
            string kind = "process_failed_" + args.ProcessFailedKind;
            _rendererFailedKind = args.ProcessFailedKind.ToString();
            // Only browser exit, renderer exit and renderer hang clear the guest surface; other
            // failure kinds skip straight to the coordinator decision.
            if (args.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessExited
                or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                // A rendering failure destroys the guest-visible surface: the
                // native guest view stops its in-page work.
                _guestView.OnRendererFailed();
                SetGuestNotice(_localGuestActive ? GuestNotice.LocalRendererLost : GuestNotice.RendererLost);
            }
            // The coordinator decides whether recovery may start now. When it says no, the pending
            // kind is left set and only the deferred state is written.
            if (RendererProbe.OnProcessFailed(kind, DateTimeOffset.UtcNow))
            {
                // Keep a desired-live guest surface on its own native UI
                // while the renderer recovers.
                if (!_localGuestActive)
                    _ = FallbackToLocalGuestAsync(web, kind);

                RecoverRenderer(kind);
            }
            else
            {
                WriteRendererState("recovery_deferred_native_job", kind);
            }
        });

        WriteRendererState("starting", null);
        // Every 15 seconds the timer refreshes camera readiness and the last print job before
        // probing, so each probe sees current device state.
        _rendererTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(15)
        };
        _rendererTimer.Tick += async (_, _) =>
        {
            UpdateOnlineCameraReadiness();
            RefreshLastPrintJob();
            await ProbeRendererAsync();
        };
        _rendererTimer.Start();
    }

    /// <summary>
    /// Does nothing until a navigation has started, since MinValue means no load start has been
    /// recorded. With no CoreWebView2 yet, it waits until the initialization timeout has passed
    /// since that start. After that it treats the renderer as never started, updates the guest
    /// notice and starts recovery.
    /// </summary>
    private async Task ProbeRendererAsync()
    {
        if (_rendererLoadStarted == DateTimeOffset.MinValue)
            return;
        var web = OnlineKioskWebView.CoreWebView2;
        if (web is null)
        {
            if ((DateTimeOffset.UtcNow - _rendererLoadStarted).TotalMilliseconds
                > RendererProbes.RendererHealth.WebViewInitializationTimeoutMs)
            {
                _guestView.OnRendererFailed();
                SetGuestNotice(BrowserVisibleOnline
                    ? GuestNotice.Unreachable
                    : GuestNotice.SystemNotReady);
                RecoverRenderer("renderer_never_initialized");
            }
            else
                WriteRendererState("starting", null);
            return;
        }
        // A live WebView gets the nonce probe of the guest page (ProbeRendererHealthAsync).
        await ProbeRendererHealthAsync();
    }

    /// <summary>
    /// Decides and carries out one recovery step. It clears the healthy-since mark and takes the
    /// pending process-failure kind, so a kind is used once unless a deferral puts it back. A stale
    /// probe with no crash is left alone while the guest view is already navigating locally or
    /// showing recovery. In that case the kind is not cleared, because it was null to begin with.
    /// </summary>
    private void RecoverRenderer(string reason)
    {
        var now = DateTimeOffset.UtcNow;
        _rendererHealthySince = null;
        string? failedKind = _rendererFailedKind;
        if (failedKind is null && !_localGuestActive
            && _guestView.Phase is GuestViewPhase.LocalNavigating or GuestViewPhase.Recovery)
        {
            WriteRendererState("recovery_waiting", $"{reason}; {_guestView.Phase}");
            return;
        }
        _rendererFailedKind = null;

        // The backoff doubles per reload, with the shift capped at 6. Zero reloads give the base
        // backoff, two give four times the base, and seven or more give 64 times the base.
        var backoff = TimeSpan.FromTicks(
            RendererBaseBackoff.Ticks << Math.Min(_rendererReloads, 6));
        var ctx = CurrentRecoveryContext();
        var snapshot = _activity.Snapshot(now);
        var owned = new List<string>(snapshot.OwnedJobs);
        // The same print-job rule as NativeActivityForWeb: an active print job counts as owned
        // work even when the activity tracker does not list it.
        if (_printWatcher?.HasActiveJobs == true
            && owned.Exists(o => o.StartsWith("print", StringComparison.Ordinal)) == false)
            owned.Add("print");
        // The pure policy decides; the IO below is simple plumbing.
        var decision = CydaTro.Core.Runtime.RecoveryPolicy.Decide(new()
        {
            Trigger = failedKind != null ? "process_failed" : "probe_stale",
            Foreground = ctx.Foreground,
            SinceResumeMs = ctx.SinceResumeMs,
            NativeOwned = owned,
            Maintenance = _activity.MaintenanceActive || ctx.Maintenance,
            OperatorHold = ctx.OperatorHold,
            ServiceMenuOpen = ctx.ServiceMenuOpen,
            GuestLeaseActive = ctx.GuestLeaseActive,
        });
        // Deferral and pause keep the reload counter and last-reload time unchanged; only the
        // state file records the reason.
        if (decision.Action is "defer" or "paused")
        {
            WriteRendererState(
                decision.Action == "paused" ? "paused" : "recovery_waiting",
                reason + "; " + decision.Reason);
            // Rearm the pending process failure so the kind survives to the next attempt.
            if (failedKind is not null)
                _rendererFailedKind = failedKind;
            return;
        }

        int maxReloads = 3;
        // The backoff window counts as elapsed when there has been no reload yet, or when at least
        // one backoff period has passed since the last one.
        bool windowElapsed =
            _rendererLastReload is not { } last || now - last >= backoff;
        bool generationActive = snapshot.Busy || owned.Count > 0;
        // For a stale probe, an active guest session or pending payment from the config gate also
        // counts as busy. A process failure ignores the gate.
        if (failedKind is null)
        {
            CydaTro.Core.Config.ConfigApplyGate? gate = CurrentConfigGate();
            if (gate is not null
                && (gate.GuestSessionActive || gate.PaymentPending))
                generationActive = true;
        }
        var escalation = CydaTro.Core.Runtime.RendererEscalationPolicy.Decide(
            new(
                ProcessFailedKind: failedKind,
                Reloads: _rendererReloads,
                MaxReloads: maxReloads,
                BackoffElapsed: windowElapsed,
                ActivityBusy: generationActive,
                ServiceMenuOpen: ServiceMenuOpenAnywhere,
                AppRestartCooldownElapsed: CanEscalateToAppRestart(now)));

        switch (escalation.Action)
        {
            // A deferral puts the process-failure kind back unless the reason is "reload_backoff".
            // In that case the next attempt is treated as a stale probe.
            case CydaTro.Core.Runtime.RendererEscalation.DeferReload:
                WriteRendererState(
                    "recovery_waiting",
                    reason + "; " + escalation.Reason);
                if (failedKind is not null &&
                    escalation.Reason != "reload_backoff")
                    _rendererFailedKind = failedKind;
                return;
            case CydaTro.Core.Runtime.RendererEscalation.AppRestart:
                WriteRendererState("app_restart", reason + "; " + escalation.Reason);
                AppendRuntimeLog($"WebView2-browserproces gecrasht ({reason}); app wordt eenmalig herstart.");
                try
                {
                    // The stamp is written before the restart so the next start sees the cooldown.
                    // If writing or restarting throws, the error layer is shown instead.
                    File.WriteAllText(RendererEscalationStampPath, now.ToUnixTimeSeconds().ToString());
                    // The same restart path the remote restart command uses.
                    RemoteCommandService.RestartApplication();
                }
                catch (Exception ex)
                {
                    AppendRuntimeLog("App-herstart mislukt: " + ex.GetType().Name);
                    ShowRendererErrorLayer(reason, "app_restart_failed");
                }
                return;
            case CydaTro.Core.Runtime.RendererEscalation.KeepErrorLayer:
                // The error layer is escalated only once; later KeepErrorLayer decisions return
                // without writing state or logging.
                if (_rendererEscalated) return;
                _rendererEscalated = true;
                ShowRendererErrorLayer(reason, escalation.Reason);
                return;
        }

        // Any other escalation action is a reload. The counter and time are updated even when
        // CoreWebView2 is null and no navigation actually happens.
        _rendererReloads++;
        _rendererLastReload = now;
        _rendererHealth.Recovered(now);
        WriteRendererState("reloading", reason + "; " + escalation.Reason);
        AppendRuntimeLog($"Renderer herladen {_rendererReloads}/{maxReloads}: {reason}");
        try
        {
            // The reload follows the current surface: the local guest page when it is active,
            // otherwise the online page.
            var web = OnlineKioskWebView.CoreWebView2;
            if (web is not null)
            {
                if (_localGuestActive)
                    NavigateLocalGuestWithReadyGuard(web, true);
                else
                    NavigateOnline(web, navigate: true);
            }
        }
        catch (Exception ex)
        {
            AppendRuntimeLog("Herladen mislukt: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// A crashed renderer never stays blank: an already-local surface shows
    /// its native recovery view; an online-desired surface falls back to the
    /// local guest view.
    /// </summary>
    private void ShowRendererErrorLayer(string reason, string why)
    {
        // The escalated state is written and logged before the guest view changes, so the state
        // file records why recovery stopped.
        WriteRendererState("escalated", reason + "; " + why);
        AppendRuntimeLog($"Renderer herstel gestopt ({reason}; {why}); foutlaag, geen app-herstart.");
        if (_localGuestActive)
        {
            // Already local: the guest view exposes its recovery state.
            _guestView.ShowRecovery();
            SetGuestNotice(GuestNotice.LocalRecovery);
        }
        else
        {
            // Online-desired: fall back to the local guest view.
            _guestView.OnRendererFailed(); // stops native work on the dead renderer
            SetGuestNotice(GuestNotice.GuestUnavailable);
            // The fallback runs only when a WebView still exists, and it is not awaited.
            if (OnlineKioskWebView.CoreWebView2 is { } web)
                _ = FallbackToLocalGuestAsync(web, reason);
        }
    }

    /// <summary>
    /// Allows an app restart when there is no stamp, when the stamp cannot be read or parsed, or
    /// when more than AppRestartCooldown has passed since it. The check is strict, so a restart
    /// exactly one cooldown later is still refused.
    /// </summary>
    private static bool CanEscalateToAppRestart(DateTimeOffset now)
    {
        try
        {
            if (File.Exists(RendererEscalationStampPath))
            {
                long at = long.Parse(File.ReadAllText(RendererEscalationStampPath).Trim());
                return now - DateTimeOffset.FromUnixTimeSeconds(at) > AppRestartCooldown;
            }
        }
        catch
        {
            return true;
        }
        return true;
    }

    /// <summary>
    /// Writes a temporary file and moves it over the target, so readers never see a half-written
    /// JSON. Any IO or serialization error is swallowed, so a state write never interrupts
    /// recovery.
    /// </summary>
    private void WriteRendererState(string state, string? reason)
    {
        try
        {
            string path = RendererStatePath;
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new
            {
                state,
                reason,
                reloads = _rendererReloads,
                probe_result = _rendererHealth.LastDetail,
                last_healthy = _rendererHealth.LastHealthyAt?.ToString("O"),
                updated = DateTimeOffset.UtcNow.ToString("O"),
            }));
            File.Move(temp, path, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs the native screenshot smoke checks and reports each result through check. The service
    /// panel visibility and the install-choice override are restored in finally, whatever fails.
    /// </summary>
    private async Task RunNativeScreenshotSmokeAsync(
        string report, Action<string, bool, object?> check)
    {
        Visibility oldPanel = ServicePanel.Visibility;
        CydaTro.Infrastructure.Storage.NativePilotInstallChoice.TestOverride = true;
        try
        {
            // Viewport: with the service panel closed the native guest view itself is captured.
            ServicePanel.Visibility = Visibility.Collapsed;
            SetGuestPhase(GuestPhase.Idle);
            UpdateLayout();
            // Awaiting an empty dispatcher job at Render priority lets pending layout and
            // rendering finish, so the capture sees the idle guest view.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            CydaTro.Core.Screenshots.CaptureTarget before = CurrentCaptureTarget();
            (RemoteScreenCapture.Shot? shot, string? reason) =
                await CydaTro.Core.Screenshots.ScreenCaptureSequence.RunAsync(
                    () => Task.FromResult(CurrentCaptureTarget()),
                    () => NativeGuestScreenCapture.CaptureAsync(
                        _screenCaptureOwner,
                        BoothRoot,
                        TimeSpan.FromSeconds(8),
                        AppendRuntimeLog));
            // The check passes only for a real shot larger than 100 by 100 pixels, with no refusal
            // reason, taken while no CoreWebView2 exists. That proves the native path was used.
            check(
                "native_screenshot_real_wpf_jpeg",
                shot is not null && shot.Width > 100 && shot.Height > 100
                && reason is null && OnlineKioskWebView.CoreWebView2 is null,
                new { shot?.Width, shot?.Height, reason });
            if (shot is not null)
                await File.WriteAllBytesAsync(report + ".guest.jpg", shot.Jpeg);
            if (shot is not null)
            {
                // A real viewing path, not a resolution claim: the same evidence image loaded
                // straight back through LoadBitmapFromFile.
                BitmapImage evidence = LoadBitmapFromFile(report + ".guest.jpg", 0);
                check(
                    "native_screenshot_windows_decode_pixels",
                    evidence.PixelWidth == shot.Width && evidence.PixelHeight == shot.Height,
                    null);
                // Credential-delay privacy: the shot is taken, then the operator opens the
                // service panel right before signing/upload — the send still refuses.
                var entered = new TaskCompletionSource();
                var release = new TaskCompletionSource();
                // The wire is the HttpClient's handler, and its call count shows whether any
                // request left. The credential delegate signals entry and then blocks until
                // released, which holds the send inside the signing step.
                var wire = new ScreenshotSmokeWire();
                CydaTro.Infrastructure.Networking.CydaTroScreenshotApiClient client = new(
                    new HttpClient(wire),
                    async cancellationToken =>
                    {
                        entered.SetResult();
                        await release.Task.WaitAsync(cancellationToken);
                        return "synthetic";
                    },
                    (key, _, _, _) => new(
                        key,
                        "1",
                        "nonce",
                        "synthetic",
                        "hash",
                        "canonical"));
                Task<CydaTro.Infrastructure.Networking.ScreenshotDeliveryResult> send =
                    client.SendAsync(
                        CydaTro.Infrastructure.Networking.CydaTroScreenshotApiClient.BuildBody(
                            Guid.NewGuid().ToString(), shot.Jpeg,
                            shot.Width, shot.Height, "smoke", "/booth", null),
                        CancellationToken.None,
                        _ =>
                        {
                            // The latest STATE is evaluated, not the pre-send
                            // target: an operator change DURING the slow
                            // identity/signing prelude is caught too.
                            return Task.FromResult(
                                CydaTro.Core.Screenshots.ScreenCaptureDelivery.Refusal(
                                    before,
                                    CurrentCaptureTarget()));
                        });
                // By now the send is paused in the credential step. Opening the panel and then
                // releasing it puts the change between capture and the pre-send callback, so the
                // send must be refused with no HTTP call.
                await entered.Task;
                // the operator opens the panel before the send completes
                ServicePanel.Visibility = Visibility.Visible;
                release.SetResult();
                CydaTro.Infrastructure.Networking.ScreenshotDeliveryResult sent = await send;
                check(
                    "native_screenshot_credential_delay_privacy",
                    !sent.Delivered && wire.Calls == 0
                    && sent.Code == "native_service_view_open",
                    sent.Code);
                ServicePanel.Visibility = Visibility.Collapsed;
            }

            // With the service panel open no capture runs at all.
            ServicePanel.Visibility = Visibility.Visible;
            int captures = 0;
            var result = await CydaTro.Core.Screenshots.ScreenCaptureSequence.RunAsync(
                () => Task.FromResult(CurrentCaptureTarget()),
                () =>
                {
                    captures++;
                    return Task.FromResult<(RemoteScreenCapture.Shot? Shot, string? Reason)>(
                        (shot, null));
                });
            check(
                "native_screenshot_service_never_captures",
                result.Item1 is null && captures == 0
                && result.Item2 == "native_service_view_open",
                result.Item2);
            check(
                "native_screenshot_service_open_before_send_refused",
                CydaTro.Core.Screenshots.ScreenCaptureDelivery.Refusal(
                    before, CurrentCaptureTarget())
                    == "native_service_view_open",
                null);
            ServicePanel.Visibility = Visibility.Collapsed;
            using var prompt = new CancellationTokenSource();
            try
            {
                // Setting the PIN-prompt token must refuse a send just as an open panel does.
                // After clearing it, a guest navigation must change the target and give
                // "target_changed".
                _servicePinPrompt = prompt;
                check(
                    "native_screenshot_pin_before_send_refused",
                    CydaTro.Core.Screenshots.ScreenCaptureDelivery.Refusal(
                        before, CurrentCaptureTarget())
                        == "native_service_view_open",
                    null);
                _servicePinPrompt = null;
                NoteGuestNavigationForCapture();
                check(
                    "native_screenshot_late_guest_generation_refused",
                    CydaTro.Core.Screenshots.ScreenCaptureDelivery.Refusal(
                        before, CurrentCaptureTarget())
                        == "target_changed",
                    null);
            }
            finally
            {
                _servicePinPrompt = null;
            }
        }
        finally
        {
            _servicePinPrompt = null;
            ServicePanel.Visibility = oldPanel;
            CydaTro.Infrastructure.Storage.NativePilotInstallChoice.TestOverride = null;
        }
    }

    /// <summary>
    /// Builds the key for a hardware owner by joining tenant, device, enrollment and kind with "|".
    /// For example, T, D, E and kind K give "T|D|E|K". It throws "hardware_owner_missing" if any of
    /// the three ids is null or blank.
    /// </summary>
    private static string HardwareOwner(LocalDeviceConfig config, string kind)
    {
        if (string.IsNullOrWhiteSpace(config.OwnerTenantId)
            || string.IsNullOrWhiteSpace(config.OwnerDeviceId)
            || string.IsNullOrWhiteSpace(config.OwnerEnrollmentId))
            throw new InvalidOperationException("hardware_owner_missing");
        return string.Join(
            "|",
            config.OwnerTenantId,
            config.OwnerDeviceId,
            config.OwnerEnrollmentId,
            kind);
    }
}
