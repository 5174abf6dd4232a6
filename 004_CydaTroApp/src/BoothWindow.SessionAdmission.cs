/*
 * Decides whether and how a native guest session may start, creates or claims it, and commits its
 * media afterwards. Starts are gated on config-sync state, connection state, printer health and
 * any pending payment. AdmitNativeSessionAsync then takes one of four paths: claiming a held
 * terminal or cash release, binding a free session, consuming a stored credit of the exact price,
 * or running a server-priced QR checkout. For a QR checkout, EnsureNativeQrPoll keeps polling the
 * intent until it is paid and claimed. A paid claim may auto-start the session. After capture,
 * CommitNativeMediaAsync commits the media once per session and reserves a share code in the
 * background. Shared state such as _nativeSession, _nativeQrIntent and _nativeQrGeneration is
 * compared before and after each await, so a replaced session or poll stops its own work.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using CydaTro.Core.Runtime;
using CydaTro.Core.Config;
using CydaTro.Core.Printing;
using CydaTro.Core.Sessions;
using CydaTro.Core.Sync;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;
using QRCoder;

namespace CydaTro.App;

public partial class BoothWindow : IRemoteCommandExecutor
{
    /// <summary>
    /// Reports each named outcome through check(name, passed, detail). It hides the service panel
    /// and sets the guest phase to idle before capturing. The outer finally restores the panel's
    /// earlier visibility and the install override even after an early return.
    /// </summary>
    private async Task RunNativeRemoteSmokeAsync(Action<string, bool, object?> check)
    {
        var prior = ServicePanel.Visibility;
        // Stays true for the whole run. The outer finally resets it to null.
        NativePilotInstallChoice.TestOverride = true;
        try
        {
            ServicePanel.Visibility = Visibility.Collapsed;
            SetGuestPhase(GuestPhase.Idle);
            UpdateLayout();
            // Waits at most two seconds. The result carries either a shot or a reason for its
            // absence.
            var captured = await NativeGuestScreenCapture.CaptureAsync(_screenCaptureOwner, BoothRoot, TimeSpan.FromSeconds(2), AppendRuntimeLog);
            var shot = captured.shot;
            // When no shot is captured, the reason becomes the failure detail and the method
            // returns. The outer finally still restores the panel and the override.
            if (shot is null) { check("remote_native_capture", false, captured.reason); return; }
            var preview = SmallPreviewBase64(shot.Jpeg);
            var wire = new ScreenshotSmokeWire();

            // Product-only HD proof: a detailed, deterministic 1080-tall WPF bitmap must
            // survive the bounded richer encoder without loading faces, assets, or networks.
            var pixels = new byte[1920 * 1080 * 3];
            // The fixed seed 37 gives the same pixels every run. Random noise compresses poorly,
            // so quality 95 produces a large JPEG for the HD encoder to shrink.
            new Random(37).NextBytes(pixels);
            // Rgb24 needs 3 bytes per pixel. That gives a stride of 1920 * 3 = 5,760 bytes and a
            // buffer of 6,220,800 bytes.
            var source = BitmapSource.Create(1920, 1080, 96, 96, System.Windows.Media.PixelFormats.Rgb24, null, pixels, 1920 * 3);
            var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 95 };
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            using var encoded = new MemoryStream();
            enc.Save(encoded);
            var hd = HdPreviewBase64(encoded.ToArray());
            // Passes only when HdPreviewBase64 returns a value whose decoded length is between 1
            // and 199,999 bytes.
            check("remote_native_detailed_frame_fits_wire_budget", hd is not null &&
                Convert.FromBase64String(hd).Length is > 0 and < 200_000, new { encodedBytes = "synthetic detailed WPF bitmap", wire = "not tested" });

            // Every request goes to the ScreenshotSmokeWire handler, which counts calls, rather
            // than to the network.
            using var http = new HttpClient(wire) { BaseAddress = new Uri("https://fixture.invalid") };
            // The key supplier always returns "synthetic" and the signer builds a fixed request,
            // so no device identity or private key is read.
            var api = new NativeRemoteApiClient(
                http,
                _ => Task.FromResult<string?>("synthetic"),
                (key, method, path, body) => new SignedDeviceRequest(key, "1", "nonce", "signature", "hash", "canonical"));
            // Passes when a preview was produced from the WPF surface and the kiosk web view has
            // no initialized CoreWebView2.
            check("remote_native_real_wpf_frame_source", preview is not null && OnlineKioskWebView.CoreWebView2 is null,
                new { source = "WPF guest surface", browser = "not tested", assets = "not performed" });
            var frame = new { kind = "frame", frameId = Guid.NewGuid().ToString(), seq = 1, screenshotedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), image = preview };
            var status = await api.SendAsync(frame, _ => Task.CompletedTask, default);
            // Expects ok == true in the response and exactly one call on the mock wire.
            check("remote_native_real_api_client_mock_transport", status.GetProperty("ok").GetBoolean() && wire.Calls == 1,
                new { client = nameof(NativeRemoteApiClient), enrollment = "synthetic", wire = nameof(ScreenshotSmokeWire) + " mock", session = "not invoked", upload = "not performed" });

            // gate signals that the key supplier has been entered. release holds the supplier
            // there until the service panel is made visible.
            var gate = new TaskCompletionSource();
            var release = new TaskCompletionSource();
            var deferred = new NativeRemoteApiClient(
                http,
                async ct => { gate.SetResult(); await release.Task.WaitAsync(ct); return "synthetic"; },
                (key, method, path, body) => new SignedDeviceRequest(key, "1", "nonce", "signature", "hash", "canonical"));
            // The callback throws when ScreenCapturePolicyAllows() returns false. The order that
            // follows opens the service panel while the send waits on its key.
            var send = deferred.SendAsync(new { kind = "frame", preview }, _ =>
            {
                // Synthetic-only boundary fault at the final frame/privacy boundary.
                if (!ScreenCapturePolicyAllows()) throw new InvalidOperationException("privacy");
                return Task.CompletedTask;
            }, default);
            await gate.Task;
            ServicePanel.Visibility = Visibility.Visible;
            release.SetResult();
            // Completing normally fails the check. Only an InvalidOperationException, with the
            // wire still at one call, passes it.
            try { await send; check("remote_native_late_menu_no_wire", false, null); }
            catch (InvalidOperationException) { check("remote_native_late_menu_no_wire", wire.Calls == 1, null); }

            ServicePanel.Visibility = Visibility.Collapsed;
            // Entering Countdown must cancel the remote lifetime owner at once. The owner is
            // cleared and the phase reset to idle before disposal.
            var owner = new CancellationTokenSource();
            try
            {
                _nativeRemoteLifetime = owner;
                SetGuestPhase(GuestPhase.Countdown);
                check("remote_native_guest_immediate_cancel", owner.IsCancellationRequested, null);
                _nativeRemoteLifetime = null;
                SetGuestPhase(GuestPhase.Idle);
            }
            finally { owner.Dispose(); }
        }
        finally
        {
            ServicePanel.Visibility = prior;
            NativePilotInstallChoice.TestOverride = null;
        }
    }

    /// <summary>
    /// A rejected native-print report that carries only the reason. Its three other fields are
    /// null.
    /// </summary>
    private static PrintSubmitReport NativePrintRefusal(string reason) => new("native-print", "rejected", null, null, null, reason);
    private LocalDatabase? _nativeDatabase;
    /// <summary>
    /// Created on first use and then shared by the identity, credential and session stores and by
    /// owner capture.
    /// </summary>
    private LocalDatabase NativeDatabase => _nativeDatabase ??= new LocalDatabase();
    private CydaTro.Infrastructure.Storage.MediaHandoffStore? _nativeSmokeHandoff;

    /// <summary>
    /// A smoke handoff store, when set, takes precedence over the uploader's store.
    /// </summary>
    private async Task<CydaTro.Infrastructure.Storage.MediaHandoffStore> NativeHandoffAsync() =>
        _nativeSmokeHandoff ?? (await UploaderAsync()).Handoff;

    /// <summary>
    /// Built once and cached. The device key is fetched per request through GetOrCreateAsync, and
    /// requests are signed with the key at DevicePrivateKeyPath.
    /// </summary>
    private CydaTro.Infrastructure.Networking.NativeSessionApiClient GetNativeSessionApi()
    {
        if (_nativeApi is not null) return _nativeApi;
        var db = NativeDatabase;
        var identity = new CydaTro.Infrastructure.Security.DeviceIdentityService(db, AppPaths.DevicePrivateKeyPath);
        var credentials = new CydaTro.Infrastructure.Security.DeviceCredentialService(db, identity);
        return _nativeApi = new CydaTro.Infrastructure.Networking.NativeSessionApiClient(
            new HttpClient { BaseAddress = CloudApiBase.Resolve() },
            async ct => (await credentials.GetOrCreateAsync(ct)).DeviceKey,
            new CydaTro.Infrastructure.Security.DeviceRequestSigner(AppPaths.DevicePrivateKeyPath));
    }
    /// <summary>
    /// Cached after the first build. It is assembled from the session store, the handoff store and
    /// the session API.
    /// </summary>
    private async Task<NativeSessionController> NativeControllerAsync()
    {
        if (_nativeController is not null) return _nativeController;
        var api = GetNativeSessionApi();
        var handoff = await NativeHandoffAsync();
        return _nativeController = new NativeSessionController(NativeSessions, handoff, api);
    }
    /// <summary>
    /// True only when tenant, device, enrollment and config fingerprint all match the recorded
    /// rejection.
    /// </summary>
    private bool CurrentGuestConfigRejected => _rejectedGuestConfig is { } rejected &&
        rejected.OwnerTenantId == _config.OwnerTenantId && rejected.OwnerDeviceId == _config.OwnerDeviceId &&
        rejected.OwnerEnrollmentId == _config.OwnerEnrollmentId && rejected.ConfigFingerprint == _config.ConfigFingerprint;
    /// <summary>
    /// Drops the rejection once any of those four fields differs. For example, a new fingerprint
    /// with the same owner drops it.
    /// </summary>
    private void ObservePreparedGuestReplacement()
    {
        if (_rejectedGuestConfig is not null && !CurrentGuestConfigRejected) _rejectedGuestConfig = null;
    }
    // A session acquired before an update barrier may continue after its key/device/product are gone.
    private bool RetainedGuestStart => _nativeSession is not null || _nativeQrIntent is not null || _cash2StartIntent is not null || _nativeTerminalIntent is not null;
    /// <summary>
    /// Blocks while the fence or a refresh is pending, a restart is pending, or the first response
    /// is awaited. With transport available it also blocks on a pending state or a "config_denied:"
    /// error. The current config being rejected blocks either way.
    /// </summary>
    private bool GuestConfigUpdateBlocksStart => (ConfigFence.Pending || _nativeStartConfigRefreshing ||
        (ConfigSync is { NativeRestartPending: true } or { WaitingForFirstResponse: true } ||
         ConfigSync is { TransportUnavailable: false, State.Pending: not null } ||
         ConfigSync is { TransportUnavailable: false } sync && sync.State.LastError?.StartsWith("config_denied:", StringComparison.Ordinal) == true)) || CurrentGuestConfigRejected;
    /// <summary>
    /// Fails when a rejection is older than 15 seconds. With transport available it also fails on
    /// "apply_failed", an "assets_failed:" reason, or a "config_denied:" error.
    /// </summary>
    private bool GuestConfigUpdateFailed => (CurrentGuestConfigRejected && DateTimeOffset.UtcNow - _guestConfigRejectedAt > TimeSpan.FromSeconds(15)) ||
        (ConfigSync is { TransportUnavailable: false } &&
        (ConfigSync.State.PendingReason is "apply_failed" || ConfigSync.State.PendingReason?.StartsWith("assets_failed:", StringComparison.Ordinal) == true ||
         ConfigSync.State.LastError?.StartsWith("config_denied:", StringComparison.Ordinal) == true));
    /// <summary>
    /// Offline starts are judged for single-capture mode and depend on a prepared guest index for
    /// the config fingerprint.
    /// </summary>
    private bool CanStartOfflinePhoto(LocalDeviceConfig config) =>
        NativeGuestPrerequisites.AllowsOfflinePhoto(config, CaptureModes.Single, HasPreparedGuestIndex(config.ConfigFingerprint));
    /// <summary>
    /// Only a transport reported unavailable can block here. A null ConfigSync never does.
    /// </summary>
    private bool GuestConnectionBlocksStart => ConfigSync?.TransportUnavailable == true && !CanStartOfflinePhoto(_config);
    private bool NativeStartReady() => NativeStartReady(false);
    /// <summary>
    /// A retained start or a payment probe skips the config, connection and print-readiness checks.
    /// Every other condition still applies.
    /// </summary>
    private bool NativeStartReady(bool retainedPaymentProbe) =>
        !_retainedPaymentRetiring &&
        !_nativeStartConfigRefreshing &&
        CanStartSession &&
        (retainedPaymentProbe || RetainedGuestStart || (!GuestConfigUpdateBlocksStart && !GuestConnectionBlocksStart && NativeGuestPrintReadiness() == GuestStartupState.Ready)) &&
        (!GuestDesignOwned || _nativeSession is not null || GuestWelcomeReady) &&
        !ServerUnpairPending && !ServiceMenuOpenAnywhere && !ActivitySnapshot().Busy;
    /// <summary>
    /// Kicks a pending config only when nothing is starting, finalizing or held and the guest phase
    /// is idle.
    /// </summary>
    private void KickPendingGuestConfigWhenIdle()
    {
        if (_nativeStarting || _nativeFinalizing || _nativeSession is not null || _guestPhase != GuestPhase.Idle) return;
        if (ConfigSync is { State.Pending: not null } sync) sync.Kick();
    }
    /// <summary>
    /// Records the rejection, then waits up to 15 seconds, polling every 100 ms, for an applied
    /// free replacement config. It returns true only if the start may proceed.
    /// </summary>
    private async Task<bool> RefreshRejectedGuestConfigAsync(LocalDeviceConfig rejected, long epoch, bool mayRetry)
    {
        _rejectedGuestConfig = rejected;
        _guestConfigRejectedAt = DateTimeOffset.UtcNow;
        var sync = ConfigSync;
        // Without retry permission, a sync, or a free slot, it does not wait. It still kicks the
        // sync so a replacement can arrive.
        if (!mayRetry || sync is null || _nativeSession is not null || _nativeQrIntent is not null) { sync?.Kick(); return false; }
        _nativeStartConfigRefreshing = true;
        // While _nativeStartConfigRefreshing is set, NativeStartReady is false and
        // GuestConfigUpdateBlocksStart is true.
        _nativeStarting = false;
        try
        {
            SessionTitleText.Text = "Bijna klaar";
            RuntimeDescriptionText.Text = "We maken de booth klaar voor je opname.";
            StartSessionButton.IsEnabled = false;
            SessionStateText.Text = "Bijwerken";
            SetGuestPhase(GuestPhase.Idle);
            sync.Kick();
            var wait = Stopwatch.StartNew();
            var ct = _remoteCommandLifetime.Token;
            while (wait.Elapsed < TimeSpan.FromSeconds(15) && !ct.IsCancellationRequested)
            {
                var current = _config;
                // Gives up on an unpair, an unpair-epoch change, an open service menu, a replaced
                // ConfigSync instance, or an owner-identity change.
                if (ServerUnpairPending || epoch != EnrollmentStateStore.CurrentUnpairEpoch || ServiceMenuOpenAnywhere || !CanStartSession ||
                    !ReferenceEquals(ConfigSync, sync) || current.OwnerTenantId != rejected.OwnerTenantId ||
                    current.OwnerDeviceId != rejected.OwnerDeviceId || current.OwnerEnrollmentId != rejected.OwnerEnrollmentId)
                    return false;
                var applied = sync.State;
                // A prepared replacement counts only once the fence and restart are clear. It then
                // grants a start only if no session, QR intent or payment appeared meanwhile.
                if (!ConfigFence.Pending && !sync.NativeRestartPending && GuestWelcomeReady &&
                    IsPreparedFreeGuestReplacement(current, rejected, applied, HasPreparedGuestIndex(current.ConfigFingerprint)))
                    return _nativeSession is null && _nativeQrIntent is null && !CurrentConfigGate().PaymentPending;
                // Cancellation here surfaces as OperationCanceledException. It is caught below
                // only when the remote lifetime itself was cancelled.
                await Task.Delay(100, ct);
            }
            return false;
        }
        catch (OperationCanceledException) when (_remoteCommandLifetime.IsCancellationRequested) { return false; }
        finally { _nativeStartConfigRefreshing = false; UpdateGuestStage(); }
    }
    /// <summary>
    /// Example: rejected fingerprint "A", current "B", Paid false, same owners, applied version
    /// equal to DesiredVersion, nothing pending and assets ready gives true. A null Experience
    /// gives false.
    /// </summary>
    private static bool IsPreparedFreeGuestReplacement(LocalDeviceConfig current, LocalDeviceConfig rejected, ConfigApplyState state, bool assetsReady) =>
        assetsReady && current.Experience?.Payment.Paid == false && !string.IsNullOrWhiteSpace(current.ConfigFingerprint) && current.ConfigFingerprint != rejected.ConfigFingerprint &&
        current.OwnerTenantId == rejected.OwnerTenantId && current.OwnerDeviceId == rejected.OwnerDeviceId && current.OwnerEnrollmentId == rejected.OwnerEnrollmentId &&
        state.Applied?.Version == current.DesiredVersion && state.Pending is null;
    private CydaTro.Infrastructure.Storage.NativeSessionStore NativeSessions =>
        _nativeSessions ?? (_nativeSessions = new CydaTro.Infrastructure.Storage.NativeSessionStore(NativeDatabase));
    internal CydaTro.Core.Config.ConfigTransitionFence ConfigFence { get; }
    /// <summary>
    /// The flags hold off the QR poll's claim and hide the passive walk-up QR during admission. The
    /// earlier pause state is restored afterwards.
    /// </summary>
    private async Task<bool> AdmitNativeSessionAsync(bool offerQrOnly = false)
    {
        var wasPaused = _nativeQrPaused;
        _nativeQrOffering = true;
        _nativeQrPaused = true;
        try { return await AdmitNativeSessionCoreAsync(offerQrOnly); }
        finally { _nativeQrOffering = false; _nativeQrPaused = wasPaused; }
    }
    private async Task<bool> AdmitNativeSessionCoreAsync(bool offerQrOnly)
    {
        // Config and connection blocks apply only to new starts. An existing session or QR intent
        // returns true without creating anything; a held terminal or cash2 release is claimed below.
        if (!RetainedGuestStart && GuestConfigUpdateBlocksStart) throw new InvalidOperationException("config_update_pending");
        if (!RetainedGuestStart && GuestConnectionBlocksStart) throw new InvalidOperationException("booth_offline");
        if (_nativeSession is not null || _nativeQrIntent is not null) return true;
        var gate = CurrentConfigGate();
        var payment = _config.Experience?.Payment;
        // Only a printer reported not ready blocks here, because null passes. For QR-method or
        // paid offers the block applies when the run is free.
        if ((payment?.Method == "qr" || (offerQrOnly && payment?.Paid == true)) && _agentHealth?.Ready == false && payment?.Paid != true)
            throw new InvalidOperationException("printer_not_ready");
        // Checked only after existing sessions and QR intents have returned, so a held session is
        // never refused for a pending payment.
        if (gate.PaymentPending) throw new InvalidOperationException("payment_pending");
        var ct = _remoteCommandLifetime.Token;
        var config = _config;
        // Captured before any store or server work. The QR poll later verifies it before claiming
        // a payment.
        var owner = await ConfigRequestOwner.CaptureAsync(NativeDatabase, ct);
        // A null scope is treated as an unenrolled booth.
        var scope = await NativePaymentScopeAsync(config, ct) ?? throw new InvalidOperationException("booth_not_enrolled");
        // A release found by TryStartNativeTerminalAsync or TryStartCash2GuestAsync is claimed at
        // the price it was found with; without a settled claim no session begins.
        if ((_cash2StartIntent ?? _nativeTerminalIntent) is { } release)
        {
            // A terminal release uses the configured price or 0. A cash2 release uses the parsed
            // interface price when no TerminalKeyboardPath is set, and 0 otherwise.
            var price = _cash2StartIntent is null ? payment?.PriceCents ?? 0
                : CydaTro.Core.Payments.Ci2ConfigParser.Parse(config.CashInterface2) is { TerminalKeyboardPath: null } ci2 ? ci2.PriceCents : 0;
            // NativeStartReady is passed as a predicate for the controller to consult. A null
            // session means no claim was granted.
            _nativeSession = await (await NativeControllerAsync()).ClaimTerminalAsync(scope, release, price, NativeStartReady, ct);
            return _nativeSession is not null;
        }
        if (!NativeGuestPaymentRequired)
        {
            HideNativePaymentQr();
            // A free run binds the guest's chosen plan, so the session carries its choices and answers.
            _nativeSession = _nativeGuestPlan is { } chosen
                ? await NativeSessions.BindGuestPlanAsync(scope, chosen, null, null, ct)
                : await NativeSessions.AdmitAsync(scope, paid: false, ct: ct);
            return true;
        }
        // A paid run outside QR starts only by consuming a stored payment credit of the exact price.
        if (payment?.Method != "qr")
        {
            // Example: a price of 500 cents consumes only a credit of exactly 500. A null result
            // returns false and starts nothing.
            _nativeSession = await NativeSessions.AdmitAsync(scope, paid: true, ct: ct, exactAmountCents: payment?.PriceCents ?? 0);
            return _nativeSession is not null;
        }
        // A QR is shown only when the printer is not known to be unready.
        if (_agentHealth?.Ready == false) throw new InvalidOperationException("native_payment_required");
        // The guest plan is priced by the server and marked as an open checkout before its payment
        // intent exists, so ResumeNativeQrAsync can find the same payment after a restart.
        var api = GetNativeSessionApi();
        // Uses the in-memory plan first, then the stored one, then a fresh walk-up draft.
        var plan = _nativeGuestPlan ?? await NativeSessions.GuestPlanAsync(scope, ct) ?? await WalkUpGuestPlanAsync(scope, config, ct);
        // The plan is saved before and after server pricing, so the draft persists even when
        // PrepareGuestAsync fails. An already priced plan skips both.
        if (plan.ServerHash is null)
        {
            await NativeSessions.SaveGuestPlanAsync(scope, plan, ct);
            var (planHash, priceCents) = await api.PrepareGuestAsync(plan, ct);
            plan = plan with { ServerHash = planHash, ServerPriceCents = priceCents };
            await NativeSessions.SaveGuestPlanAsync(scope, plan, ct);
        }
        // The descriptor is set on the client before the intent is requested.
        api.SetGuestDescriptor(plan.StartKey, plan.DescriptorId, plan.ServerHash);
        await NativeSessions.MarkGuestCheckoutPendingAsync(scope, plan, ct);
        var intent = await api.GuestIntentAsync(plan.DescriptorId, ct);
        // Requires Ok and a non-null IntentId. Otherwise it fails with the server reason or
        // "native_payment_required".
        if (intent is not { Ok: true, IntentId: { } intentId })
            throw new InvalidOperationException(intent.Reason ?? "native_payment_required");
        // The intent id is bound and stored before the poll starts, because the poll only claims
        // while _nativeQrIntent equals that id.
        await NativeSessions.BindGuestPlanAsync(scope, plan, intentId, null, ct);
        _nativeGuestPlan = plan;
        _nativeQrIntent = intentId;
        _nativeQrOwner = owner;
        ShowNativePaymentQr(intent);
        EnsureNativeQrPoll(scope, config, owner, intentId);
        return true;
    }
    /// <summary>
    /// A fresh draft plan for a catalog whose single product needs no guest choice
    /// (AllowsWalkUpQr), its template picked by the store. Any other catalog needs the guest's
    /// choices first.
    /// </summary>
    private async Task<NativeGuestPlan> WalkUpGuestPlanAsync(NativeSessionScope scope, LocalDeviceConfig config, CancellationToken ct)
    {
        // Any catalog without AllowsWalkUpQr is refused. Otherwise the first product and first
        // template seed a draft with three fresh GUIDs and zero as its numeric field.
        var catalog = NativeGuestCatalog.Parse(config.GuestJson);
        if (catalog is not { AllowsWalkUpQr: true }) throw new InvalidOperationException("native_guest_choices_required");
        var product = catalog.Products[0];
        var plan = new NativeGuestPlan(
            Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString(),
            scope.TenantId, scope.DeviceId, scope.EnrollmentId, scope.ConfigVersion, scope.ConfigHash,
            config.GuestSha256 ?? "", _activeMode,
            new NativeGuestSelection(product.Id, null!, "", "", null, null, new Dictionary<string, JsonElement>()),
            catalog.Templates[0], catalog, 0, DateTimeOffset.UtcNow.ToString("O"));
        // The draft is stored before the store picks one of the product's templates by id.
        await NativeSessions.SaveGuestPlanAsync(scope, plan, ct);
        return await NativeSessions.SelectAutomaticTemplateAsync(scope, plan, catalog.TemplatesFor(product).Select(NativeGuestCatalog.Id).ToArray(), ct);
    }
    /// <summary>
    /// Commits at most once per window state through _nativeCommitted. A missing session or strip
    /// path throws before anything is sent.
    /// </summary>
    private async Task CommitNativeMediaAsync()
    {
        if (_nativeCommitted) return;
        var owner = _nativeSession ?? throw new InvalidOperationException("Sessiesleutel ontbreekt.");
        var handoff = await NativeHandoffAsync();
        var controller = await NativeControllerAsync();
        // Filter results are copied first. An AI derivative for the same filter index then
        // replaces the copied digest.
        var derivativeOverrides = _nativeFilterResults.ToDictionary(p => p.Key, p => p.Value);
        foreach (var (filterIndex, outputDigest) in NativeAiDerivatives()) derivativeOverrides[filterIndex] = outputDigest;
        // The capture time zone comes from the AI review config when present, else the current
        // config, defaulting to Europe/Amsterdam.
        var committed = await controller.CommitAsync(
            owner,
            _currentSessionPhotos,
            _lastStripPath ?? throw new IOException("Fotostrip ontbreekt."),
            NativeChosenTemplate?.Id,
            NativeChosenTemplate?.Name,
            _nativeRetakes,
            _nativeCaptureTimes,
            (_nativeAiReview?.Config ?? _config).Experience?.Session.CaptureTimeZone ?? "Europe/Amsterdam",
            _lastAnimationPath,
            _activeMode,
            derivativeOverrides.Select(p => (p.Key, p.Value)).ToArray(),
            _remoteCommandLifetime.Token,
            _sessionGifPath);
        // A failed commit surfaces its error as an IOException, and _nativeCommitted stays false.
        if (!committed.Ok) throw new IOException(committed.Error);
        // If the session was replaced during the commit, the method cancels without marking the
        // new session committed.
        if (!ReferenceEquals(owner, _nativeSession))
            throw new OperationCanceledException("native_finish_owner_changed");
        _nativeCommitted = true;
        MotionPlans.Delete(owner.SessionId);
        // The JPEG strip path is preferred. The PNG path is used when no JPEG file exists, without
        // checking the PNG itself.
        _lastCapturePath = handoff.PathFor(owner.SessionId, MediaRole.Strip, null, "image/jpeg");
        if (!File.Exists(_lastCapturePath)) _lastCapturePath = handoff.PathFor(owner.SessionId, MediaRole.Strip, null, "image/png");

        var prepJson = await NativeSessions.PreparationAsync(owner, _remoteCommandLifetime.Token);
        if (prepJson is not null)
        {
            // Web defaults give camelCase, case-insensitive property matching.
            var prep = System.Text.Json.JsonSerializer.Deserialize<CydaTro.Infrastructure.Storage.NativePreparation>(prepJson, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
            // The GIF path comes from the first SessionGif item, or is null when there is none.
            if (prep is not null) { var gif = prep.Items.FirstOrDefault(i => i.Role == CydaTro.Core.Sync.MediaRole.SessionGif); _sessionGifPath = gif is null ? null : handoff.PathFor(owner.SessionId, gif.Role, gif.Index, gif.ContentType); }
            // Archiving and the uploader kick are both skipped while a connected smoke report
            // exists.
            if (prep is not null && NativeConnectedSmokeReport is null) ArchiveSessionInBackground(handoff, prep.Session, prep.Items, prep.Session.TemplateName);
        }
        if (NativeConnectedSmokeReport is null) KickUploader();
        HideNativePaymentQr();
        NativeQrStatusText.Text = "";
        // The share QR is prepared only when QR output is active.
        if ((_nativeAiReview?.Config ?? _config).Experience?.Outputs.QrActive == true)
        {
            NativeQrStatusText.Text = "Je QR-code wordt klaargezet.";
            // The epoch and owner are checked again after each await and on the UI thread, because
            // an unpair or a new session can arrive meanwhile.
            var epoch = EnrollmentStateStore.CurrentUnpairEpoch;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The share link is reserved for the committed session, with the shared retry policy; its code becomes the QR.
                    var share = await NativeResultReservation.RunAsync(ct => controller.ResultAsync(owner, ct), () => ReferenceEquals(owner, _nativeSession),
                        error => AppendRuntimeLog($"Sessie-QR reserveren mislukt: {error.GetType().Name}"), _remoteCommandLifetime.Token)
                        ?? throw new InvalidOperationException("native_share_unreserved");
                    // The QR payload is the base URL followed by the reserved code. A missing code
                    // throws and ends in the unavailable message.
                    var qr = NativeShareBaseUrl + (share.Code ?? throw new InvalidOperationException("native_share_code_missing"));
                    if (epoch != EnrollmentStateStore.CurrentUnpairEpoch || _remoteCommandLifetime.IsCancellationRequested || !ReferenceEquals(owner, _nativeSession)) return;
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (epoch != EnrollmentStateStore.CurrentUnpairEpoch || _remoteCommandLifetime.IsCancellationRequested || !ReferenceEquals(owner, _nativeSession)) return;
                        _nativeShare = share;
                        ShowNativeQr(qr);
                        NativeQrStatusText.Text = "Scan deze QR-code met je telefoon.";
                    });
                }
                catch (OperationCanceledException) when (_remoteCommandLifetime.IsCancellationRequested) { }
                catch (Exception exception)
                {
                    AppendRuntimeLog($"Sessie-QR niet beschikbaar: {exception.GetType().Name}: {exception.Message}");
                    if (epoch != EnrollmentStateStore.CurrentUnpairEpoch || _remoteCommandLifetime.IsCancellationRequested || !ReferenceEquals(owner, _nativeSession)) return;
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (epoch != EnrollmentStateStore.CurrentUnpairEpoch || _remoteCommandLifetime.IsCancellationRequested || !ReferenceEquals(owner, _nativeSession)) return;
                        NativeQrStatusText.Text = "De QR-code is nu niet beschikbaar.";
                    });
                }
            });
        }
    }
    /// <summary>Guest page of a reserved share code.</summary>
    private const string NativeShareBaseUrl = "https://app.cydatro.example/f/";
    private void StopNativeQrPoll()
    {
        // Wrapping is allowed. A running monitor from an earlier generation sees the mismatch and
        // stops reading.
        unchecked { _nativeQrGeneration++; }
        _nativeQrPoll?.Cancel();
        _nativeQrPoll = null;
    }
    // The passive Mollie code is visible only before any other surface.
    private bool PassiveWalkUpQrVisible => WalkUpQrAvailable && _guestPhase == GuestPhase.Idle && !_nativeQrCancelRequested && !_nativeQrPaused && !_nativeStarting && !_nativeQrOffering &&
        _nativeQrIntent is { } intentV && _visibleOpenPaymentIntent == intentV && _bandQr?.IsVisible == true;
    private void HideNativePaymentQr()
    {
        // Clears the visible intent so PassiveWalkUpQrVisible turns false together with the image.
        _visibleOpenPaymentIntent = null;
        StopNativeRemoteLocal();
        NativeQrImage.Source = null;
        NativeQrImage.Visibility = Visibility.Collapsed;
    }
    private void EnsureNativeQrPoll(
        CydaTro.Infrastructure.Storage.NativeSessionScope scope,
        LocalDeviceConfig config,
        ConfigRequestOwner owner,
        string intentId)
    {
        // Only one poll runs at a time. A call while one is active does nothing, even for another
        // intent.
        if (_nativeQrPoll is not null) return;
        // Cancelled either with the remote lifetime or through StopNativeQrPoll.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_remoteCommandLifetime.Token);
        _nativeQrPoll = lifetime;
        var generation = unchecked(++_nativeQrGeneration);
        var unpairEpoch = EnrollmentStateStore.CurrentUnpairEpoch;
        // Shared by the paid callback and wasStartAttempted, so one poll claims at most once.
        var startAttempted = false;
        var api = GetNativeSessionApi();
        // NativeQrMonitor reads the intent (asking the server to cancel it once the guest has
        // cancelled), retires a cancelled, expired or reviewed one and reports a claimable payment.
        // Reads stop for an older generation or after an unpair, and a paid result is not acted on
        // while a start or admission is running.
        _ = Task.Run(() => new NativeQrMonitor((intent, ct) => _nativeQrCancelRequested
            ? api.CancelIntentAsync(intent, ct) : api.IntentAsync(intent, ct), Task.Delay).RunAsync(
            intentId,
            _ => Task.FromResult(generation == _nativeQrGeneration && !lifetime.IsCancellationRequested && unpairEpoch == EnrollmentStateStore.CurrentUnpairEpoch),
            () => !_nativeStarting && !_nativeQrOffering,
            () => config.Experience?.Payment.AutoStartAfterQrPayment == true,
            (_, autoStart) => Dispatcher.InvokeAsync(async () =>
            {
                // Ignores a stale generation, a replaced intent, or a start already in progress.
                if (startAttempted || generation != _nativeQrGeneration || _nativeQrIntent != intentId || _nativeStarting) return;
                startAttempted = true;
                try
                {
                    // The paid intent is claimed into a session of this scope; only a settled claim
                    // (a credit id) grants access.
                    await owner.VerifyAsync(NativeDatabase, true, lifetime.Token);
                    _nativeSession = await (await NativeControllerAsync()).ClaimQrAsync(scope, intentId, NativeStartReady, lifetime.Token);
                }
                catch (Exception exception) { AppendRuntimeLog("Betaalde QR nog niet geclaimd: " + exception.GetType().Name); }
                // Without a session the intent stays held, so ResumeNativeQrAsync polls it again.
                if (_nativeSession is null) { StopNativeQrPoll(); return; }
                // The poll is stopped and the QR hidden before the intent is cleared and any
                // auto-start runs.
                StopNativeQrPoll();
                HideNativePaymentQr();
                _nativeQrIntent = null;
                if (autoStart) await StartNativeSessionAsync(automatic: true, allowConfigRetry: false);
                else RefreshSessionUi();
            }),
            waiting => Dispatcher.InvokeAsync(() => NativeQrStatusText.Text = waiting),
            lifetime.Token,
            retired: async (status, ct) =>
            {
                // The UI is told about a retired intent only when the store actually retired it.
                if (await NativeSessions.RetireQrAsync(scope, status, ct))
                    await Dispatcher.InvokeAsync(() => OnRetainedQrRetired(status.IntentId, status.Paid));
            },
            reviewStalled: api.ReviewStalledIntentAsync,
            paidDelayed: () => Dispatcher.InvokeAsync(() => NativeQrStatusText.Text = "Betaling klaar. Je foto's komen aan."),
            wasStartAttempted: () => startAttempted));
    }
    /// <summary>
    /// Pairs an intent id with its display amount in cents.
    /// </summary>
    private System.ValueTuple<string, int>? _nativePaymentDisplayAmount;
    /// <summary>
    /// Example: ("i1", 500) yields 500 while _nativeQrIntent is "i1", and null for any other
    /// intent.
    /// </summary>
    private int? NativePaymentDisplayAmount => _nativePaymentDisplayAmount is (var intentV, var amount) && intentV == _nativeQrIntent ? amount : null;
    private void ShowNativePaymentQr(CydaTro.Infrastructure.Networking.NativeQrIntent intent)
    {
        _walkUpQrError = null;
        _visibleOpenPaymentIntent = null;
        // The intent amount wins over the plan's server price. Only a positive amount replaces the
        // stored pair.
        var amount = intent.AmountCents ?? _nativeGuestPlan?.ServerPriceCents;
        if (intent.IntentId is { } displayIntent && amount is > 0)
            _nativePaymentDisplayAmount = (displayIntent, amount.Value);
        if (intent.Presentation == "ideal_qr" && intent.QrImageSrc is { Length: > 0 } qrSource)
        {
            try
            {
                var bitmap = new BitmapImage();
                // The payload starts 8 characters after ";base64,". For
                // "data:image/png;base64,AAAA" the marker is at 14, so decoding starts at 22.
                // OnLoad and Freeze let the stream be disposed at once.
                if (qrSource.StartsWith("data:image/", StringComparison.Ordinal) && qrSource.IndexOf(";base64,", StringComparison.Ordinal) is > 0 and var comma)
                    using (var memoryStream = new MemoryStream(Convert.FromBase64String(qrSource[(comma + 8)..])))
                    {
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = memoryStream;
                        bitmap.EndInit();
                        bitmap.Freeze();
                    }
                else if (Uri.TryCreate(qrSource, UriKind.Absolute, out var imageUri) && imageUri.Scheme == Uri.UriSchemeHttps)
                {
                    bitmap.DownloadFailed += (_, _) => Dispatcher.Invoke(() => ShowCheckoutPaymentQr(intent));
                    bitmap.DecodeFailed += (_, _) => Dispatcher.Invoke(() => ShowCheckoutPaymentQr(intent));
                    bitmap.BeginInit();
                    bitmap.UriSource = imageUri;
                    bitmap.EndInit();
                }
                else throw new InvalidOperationException("native_qr_image_invalid");
                NativeQrImage.Source = bitmap;
                NativeQrImage.Visibility = Visibility.Visible;
                // This image is this intent's one payment instruction card.
                _visibleOpenPaymentIntent = intent.IntentId;
                // One message per supported guest language, chosen by GuestStartupText.
                NativeQrStatusText.Text = GuestStartupText("Scan met je bankapp om te betalen.", "Scan with your banking app to pay.", "Mit der Banking-App scannen und bezahlen.", "Scannez avec votre application bancaire pour payer.");
                UpdatePaymentQrInBand();
                return;
            }
            catch (Exception imageException)
            {
                AppendRuntimeLog("Mollie-QR niet te tonen: " + imageException.GetType().Name);
            }
        }
        ShowCheckoutPaymentQr(intent);
    }
    private void ShowCheckoutPaymentQr(CydaTro.Infrastructure.Networking.NativeQrIntent intent)
    {
        // Only an absolute https checkout URL is turned into a QR and marked as the visible
        // intent.
        if (intent.CheckoutUrl is { } checkoutUrl && Uri.TryCreate(checkoutUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            ShowNativeQr(checkoutUrl);
            _visibleOpenPaymentIntent = intent.IntentId;
            NativeQrStatusText.Text = GuestStartupText("Scan de QR-code met je telefoon om te betalen.", "Scan the QR code with your phone to pay.", "Scanne den QR-Code mit deinem Handy, um zu bezahlen.", "Scannez le QR code avec votre téléphone pour payer.");
        }
        else
        {
            // Without a usable URL the QR is hidden and the guest is asked to tap again.
            HideNativePaymentQr();
            NativeQrStatusText.Text = "De betaalcode kon niet worden geladen. Tik opnieuw om het nog eens te proberen.";
            AppendRuntimeLog("Betaal-QR ontbreekt in antwoord (" + (intent.Presentation ?? "checkout") + ")");
        }
        // Runs in both branches, so the band reflects the shown or hidden QR.
        UpdatePaymentQrInBand();
    }
}
