using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Imaging;
using CydaTro.Core.Runtime;
using CydaTro.Core.Config;
using CydaTro.Core.Printing;
using CydaTro.Core.Sync;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;
using QRCoder;

namespace CydaTro.App;

public partial class BoothWindow : IRemoteCommandExecutor
{
    private async Task RunNativeRemoteSmokeAsync(Action<string, bool, object?> check)
    {
        // The panel visibility is saved here and restored in the outer finally, together with
        // clearing TestOverride, so an early return after a failed capture still leaves the booth
        // as it was.
        var prior = ServicePanel.Visibility;
        NativePilotInstallChoice.TestOverride = true;
        try
        {
            ServicePanel.Visibility = Visibility.Collapsed;
            SetGuestPhase(GuestPhase.Idle);
            UpdateLayout();
            var captured = await NativeGuestScreenCapture.CaptureAsync(_screenCaptureOwner, BoothRoot, TimeSpan.FromSeconds(2), AppendRuntimeLog);
            var shot = captured.shot;
            if (shot is null) { check("remote_native_capture", false, captured.reason); return; }
            var preview = SmallPreviewBase64(shot.Jpeg);
            var wire = new ScreenshotSmokeWire();

            // Product-only HD proof: a detailed, deterministic 1080-tall WPF bitmap must
            // survive the bounded richer encoder without loading faces, assets, or networks.
            var pixels = new byte[1920 * 1080 * 3];
            new Random(37).NextBytes(pixels);
            var source = BitmapSource.Create(1920, 1080, 96, 96, System.Windows.Media.PixelFormats.Rgb24, null, pixels, 1920 * 3);
            var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 95 };
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            using var encoded = new MemoryStream();
            enc.Save(encoded);
            var hd = HdPreviewBase64(encoded.ToArray());
            // The budget applies to the decoded bytes of the HD preview, not to its base64 length.
            // A null preview or an empty one fails.
            check("remote_native_detailed_frame_fits_wire_budget", hd is not null &&
                Convert.FromBase64String(hd).Length is > 0 and < 200_000, new { encodedBytes = "synthetic detailed WPF bitmap", wire = "not tested" });

            using var http = new HttpClient(wire) { BaseAddress = new Uri("https://fixture.invalid") };
            var api = new NativeRemoteApiClient(
                http,
                _ => Task.FromResult<string?>("synthetic"),
                (key, method, path, body) => new SignedDeviceRequest(key, "1", "nonce", "signature", "hash", "canonical"));
            // A null CoreWebView2 shows that the preview came from the WPF surface, because no
            // browser was ever started.
            check("remote_native_real_wpf_frame_source", preview is not null && OnlineKioskWebView.CoreWebView2 is null,
                new { source = "WPF guest surface", browser = "not tested", assets = "not performed" });
            var frame = new { kind = "frame", frameId = Guid.NewGuid().ToString(), seq = 1, screenshotedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), image = preview };
            var status = await api.SendAsync(frame, _ => Task.CompletedTask, default);
            // Passes only if the mock wire reports ok and saw exactly one request.
            check("remote_native_real_api_client_mock_transport", status.GetProperty("ok").GetBoolean() && wire.Calls == 1,
                new { client = nameof(NativeRemoteApiClient), enrollment = "synthetic", wire = nameof(ScreenshotSmokeWire) + " mock", session = "not invoked", upload = "not performed" });

            // gate signals that the key provider has been entered. release holds that provider
            // until the service panel has been made visible.
            var gate = new TaskCompletionSource();
            var release = new TaskCompletionSource();
            var deferred = new NativeRemoteApiClient(
                http,
                async ct => { gate.SetResult(); await release.Task.WaitAsync(ct); return "synthetic"; },
                (key, method, path, body) => new SignedDeviceRequest(key, "1", "nonce", "signature", "hash", "canonical"));
            var send = deferred.SendAsync(new { kind = "frame", preview }, _ =>
            {
                // Synthetic-only boundary fault at the final frame/privacy boundary.
                if (!ScreenCapturePolicyAllows()) throw new InvalidOperationException("privacy");
                return Task.CompletedTask;
            }, default);
            await gate.Task;
            // The panel opens while the send is paused inside key lookup, so the final boundary
            // callback runs with the menu already showing.
            ServicePanel.Visibility = Visibility.Visible;
            release.SetResult();
            // Completing normally counts as a failure. The check passes only if the boundary
            // callback throws and the wire still counts only the earlier call.
            try { await send; check("remote_native_late_menu_no_wire", false, null); }
            catch (InvalidOperationException) { check("remote_native_late_menu_no_wire", wire.Calls == 1, null); }

            ServicePanel.Visibility = Visibility.Collapsed;
            // This check expects entering Countdown to cancel the registered remote lifetime
            // straight away.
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

    private static PrintSubmitReport NativePrintRefusal(string reason) => new("native-print", "rejected", null, null, null, reason);
    private LocalDatabase? _nativeDatabase;
    /// <summary>
    /// Created on first use and shared by the session store, identity and credential services.
    /// </summary>
    private LocalDatabase NativeDatabase => _nativeDatabase ??= new LocalDatabase();
    private CydaTro.Infrastructure.Storage.MediaHandoffStore? _nativeSmokeHandoff;

    private async Task<CydaTro.Infrastructure.Storage.MediaHandoffStore> NativeHandoffAsync() =>
        _nativeSmokeHandoff ?? (await UploaderAsync()).Handoff;

    private CydaTro.Infrastructure.Networking.NativeSessionApiClient GetNativeSessionApi()
    {
        // The client and its HttpClient are built once and reused for the rest of the window's
        // life.
        if (_nativeApi is not null) return _nativeApi;
        var db = NativeDatabase;
        var identity = new CydaTro.Infrastructure.Security.DeviceIdentityService(db, AppPaths.DevicePrivateKeyPath);
        var credentials = new CydaTro.Infrastructure.Security.DeviceCredentialService(db, identity);
        return _nativeApi = new CydaTro.Infrastructure.Networking.NativeSessionApiClient(
            new HttpClient(),
            async ct => (await credentials.GetOrCreateAsync(ct)).DeviceKey,
            new CydaTro.Infrastructure.Security.DeviceRequestSigner(AppPaths.DevicePrivateKeyPath));
    }
    private async Task<NativeSessionController> NativeControllerAsync()
    {
        if (_nativeController is not null) return _nativeController;
        var api = GetNativeSessionApi();
        var handoff = await NativeHandoffAsync();
        return _nativeController = new NativeSessionController(NativeSessions, handoff, api);
    }
    /// <summary>
    /// A rejection applies only while tenant, device, enrollment and fingerprint all still match.
    /// Any other config clears it in ObservePreparedGuestReplacement.
    /// </summary>
    private bool CurrentGuestConfigRejected => _rejectedGuestConfig is { } rejected &&
        rejected.OwnerTenantId == _config.OwnerTenantId && rejected.OwnerDeviceId == _config.OwnerDeviceId &&
        rejected.OwnerEnrollmentId == _config.OwnerEnrollmentId && rejected.ConfigFingerprint == _config.ConfigFingerprint;
    private void ObservePreparedGuestReplacement()
    {
        if (_rejectedGuestConfig is not null && !CurrentGuestConfigRejected) _rejectedGuestConfig = null;
    }
    // A session acquired before an update barrier may continue after its key/device/product are gone.
    private bool RetainedGuestStart => _nativeSession is not null || _nativeQrIntent is not null || _cash2StartIntent is not null || _nativeTerminalIntent is not null;
    /// <summary>
    /// A pending or denied config blocks only while transport is available. When the booth is
    /// offline, GuestConnectionBlocksStart decides instead.
    /// </summary>
    private bool GuestConfigUpdateBlocksStart => (ConfigFence.Pending || _nativeStartConfigRefreshing ||
        (ConfigSync is { NativeRestartPending: true } or { WaitingForFirstResponse: true } ||
         ConfigSync is { TransportUnavailable: false, State.Pending: not null } ||
         ConfigSync is { TransportUnavailable: false } sync && sync.State.LastError?.StartsWith("config_denied:", StringComparison.Ordinal) == true)) || CurrentGuestConfigRejected;
    /// <summary>
    /// A matching rejection counts as failed only after 15 seconds, which is the same window
    /// RefreshRejectedGuestConfigAsync waits.
    /// </summary>
    private bool GuestConfigUpdateFailed => (CurrentGuestConfigRejected && DateTimeOffset.UtcNow - _guestConfigRejectedAt > TimeSpan.FromSeconds(15)) ||
        (ConfigSync is { TransportUnavailable: false } &&
        (ConfigSync.State.PendingReason is "apply_failed" || ConfigSync.State.PendingReason?.StartsWith("assets_failed:", StringComparison.Ordinal) == true ||
         ConfigSync.State.LastError?.StartsWith("config_denied:", StringComparison.Ordinal) == true));
    private bool CanStartOfflinePhoto(LocalDeviceConfig config) =>
        NativeGuestPrerequisites.AllowsOfflinePhoto(config, CaptureModes.Single, HasPreparedGuestIndex(config.ConfigFingerprint));
    private bool GuestConnectionBlocksStart => ConfigSync?.TransportUnavailable == true && !CanStartOfflinePhoto(_config);
    private bool NativeStartReady() => NativeStartReady(false);
    /// <summary>
    /// A retained payment probe or a retained start skips the config, connection and printer
    /// checks. The unpair, service menu and busy checks still apply.
    /// </summary>
    private bool NativeStartReady(bool retainedPaymentProbe) =>
        !_retainedPaymentRetiring &&
        !_nativeStartConfigRefreshing &&
        CanStartSession &&
        (retainedPaymentProbe || RetainedGuestStart || (!GuestConfigUpdateBlocksStart && !GuestConnectionBlocksStart && NativeGuestPrintReadiness() == GuestStartupState.Ready)) &&
        (!GuestDesignOwned || _nativeSession is not null || GuestWelcomeReady) &&
        !ServerUnpairPending && !ServiceMenuOpenAnywhere && !ActivitySnapshot().Busy;
    private void KickPendingGuestConfigWhenIdle()
    {
        // Sync is kicked only when no start, finish, session or non-idle phase is in progress.
        if (_nativeStarting || _nativeFinalizing || _nativeSession is not null || _guestPhase != GuestPhase.Idle) return;
        if (ConfigSync is { State.Pending: not null } sync) sync.Kick();
    }
    /// <summary>
    /// Polls every 100 ms for up to 15 s. It returns true only when a free replacement config with
    /// a new fingerprint and the same owner is fully applied and prepared, and no session, intent
    /// or pending payment remains.
    /// </summary>
    private async Task<bool> RefreshRejectedGuestConfigAsync(LocalDeviceConfig rejected, long epoch, bool mayRetry)
    {
        _rejectedGuestConfig = rejected;
        _guestConfigRejectedAt = DateTimeOffset.UtcNow;
        var sync = ConfigSync;
        // Without a retry the rejection is still recorded and sync is still kicked, but false is
        // returned at once.
        if (!mayRetry || sync is null || _nativeSession is not null || _nativeQrIntent is not null) { sync?.Kick(); return false; }
        _nativeStartConfigRefreshing = true;
        // _nativeStarting is cleared while waiting, so the start path can be entered again once
        // the refresh ends.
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
                // Gives up if an unpair happened, the service menu opened, the sync object was
                // replaced or the config owner changed.
                if (ServerUnpairPending || epoch != EnrollmentStateStore.CurrentUnpairEpoch || ServiceMenuOpenAnywhere || !CanStartSession ||
                    !ReferenceEquals(ConfigSync, sync) || current.OwnerTenantId != rejected.OwnerTenantId ||
                    current.OwnerDeviceId != rejected.OwnerDeviceId || current.OwnerEnrollmentId != rejected.OwnerEnrollmentId)
                    return false;
                var applied = sync.State;
                if (!ConfigFence.Pending && !sync.NativeRestartPending && GuestWelcomeReady &&
                    IsPreparedFreeGuestReplacement(current, rejected, applied, HasPreparedGuestIndex(current.ConfigFingerprint)))
                    return _nativeSession is null && _nativeQrIntent is null && !CurrentConfigGate().PaymentPending;
                await Task.Delay(100, ct);
            }
            return false;
        }
        catch (OperationCanceledException) when (_remoteCommandLifetime.IsCancellationRequested) { return false; }
        finally { _nativeStartConfigRefreshing = false; UpdateGuestStage(); }
    }
    private static bool IsPreparedFreeGuestReplacement(LocalDeviceConfig current, LocalDeviceConfig rejected, ConfigApplyState state, bool assetsReady) =>
        assetsReady && current.Experience?.Payment.Paid == false && !string.IsNullOrWhiteSpace(current.ConfigFingerprint) && current.ConfigFingerprint != rejected.ConfigFingerprint &&
        current.OwnerTenantId == rejected.OwnerTenantId && current.OwnerDeviceId == rejected.OwnerDeviceId && current.OwnerEnrollmentId == rejected.OwnerEnrollmentId &&
        state.Applied?.Version == current.DesiredVersion && state.Pending is null;
    private CydaTro.Infrastructure.Storage.NativeSessionStore NativeSessions =>
        _nativeSessions ?? (_nativeSessions = new CydaTro.Infrastructure.Storage.NativeSessionStore(NativeDatabase));
    internal CydaTro.Core.Config.ConfigTransitionFence ConfigFence { get; }
    private async Task<bool> AdmitNativeSessionAsync(bool offerQrOnly = false)
    {
        var wasPaused = _nativeQrPaused;
        // Both flags stay raised during admission, so the passive walk-up QR is hidden and poll
        // callbacks return early. The earlier pause value is restored afterwards, not simply
        // cleared.
        _nativeQrOffering = true;
        _nativeQrPaused = true;
        try { return await AdmitNativeSessionCoreAsync(offerQrOnly); }
        finally { _nativeQrOffering = false; _nativeQrPaused = wasPaused; }
    }
    private async Task<bool> AdmitNativeSessionCoreAsync(bool offerQrOnly)
    {
        // Config and connection blocks apply only to new starts. An existing session or intent
        // returns true without creating anything.
        if (!RetainedGuestStart && GuestConfigUpdateBlocksStart) throw new InvalidOperationException("config_update_pending");
        if (!RetainedGuestStart && GuestConnectionBlocksStart) throw new InvalidOperationException("booth_offline");
        if (_nativeSession is not null || _nativeQrIntent is not null || _cash2StartIntent is not null || _nativeTerminalIntent is not null) return true;
        var repair = NativeRepairCredits.AcquireOrRepair(NativeDatabase);
        var cash2 = GetCash2();
        // Outstanding cash2 repair debt blocks a start unless a repair credit was acquired.
        if (repair is null && cash2 is not null && GetCash2CreditService(cash2).HasRepairDebt)
            throw new InvalidOperationException("native_credit_repair_required");
        var gate = CurrentConfigGate();
        // Only a printer reported not ready blocks here, because null passes. For QR-capable or
        // paid offers the block applies when the run is free or uses a repair credit.
        if ((gate.CanUseNativeQr || (offerQrOnly && gate.Paid)) && Printer.Ready == false && (!gate.Paid || repair is not null))
            throw new InvalidOperationException("printer_not_ready");
        if (gate.PaymentPending) throw new InvalidOperationException("payment_pending");
        var plan = gate.CanUseNativeQr ? _nativeGuestPlan : null;
        var clientToken = IPaymentTransport.NewClientToken();
        // The assignment is attached only when it is active and the product offer has no second or
        // third part.
        var assignment = _assignment?.Active == true && _nativeProductOffer is (_, null, null) ? _assignment : null;
        // A repair credit always goes through the server API, even when cash2 is configured.
        var intentResult = repair is null && cash2 is not null
            ? await cash2.PrepareRetainedStartAsync(clientToken, plan?.SelectedMode, plan?.SelectedFilter, _activeTemplateId, _config.TemplateRevision,
                assignment?.AssignmentId, assignment?.ExecutionRevision, _remoteCommandLifetime.Token)
            : await GetNativeSessionApi().CreateQrIntentAsync(clientToken, plan?.SelectedMode, plan?.SelectedFilter, _activeTemplateId, _config.TemplateRevision,
                assignment?.AssignmentId, assignment?.ExecutionRevision, _remoteCommandLifetime.Token, repair?.CreditSetIdentifier, repair?.RequestIdentifier);
        var intent = intentResult.Intent;
        _nativeQrIntent = intent.IntentId;
        _nativeQrOwnerToken = clientToken;
        _nativeQrRequestId = intent.RequestId;
        _nativeQrAmountNetCents = intent.AmountNetCents;
        _nativeQrAmountVatCents = intent.AmountVatCents;
        _nativeQrAmountCents = intent.AmountCents;
        _nativeQrPricingFingerprint = intent.PricingFingerprint;
        // The pricing revision is kept only for ideal intents whose policy method carries one.
        _nativeQrPricingRevision = string.Equals(intent.PaymentMethod, "ideal", StringComparison.OrdinalIgnoreCase) &&
            _config.PricingPolicy is { Method: { } method, Revision: true } ? method.Revision : null;
        // A repair intent needs a credential fingerprint and an expiry still in the future. An
        // expiry equal to now is rejected.
        if (repair is not null && (string.IsNullOrWhiteSpace(intent.RedemptionCredentialFingerprint) || intent.RedemptionExpiresAt <= DateTimeOffset.UtcNow))
            throw new InvalidOperationException("native_redemption_credential_missing");
        if (repair is not null) repair.RegisterAttempt(intent.IntentId, intent.RequestId ?? "", intent.RedemptionCredentialFingerprint);
        if (repair is not null) NativeRedemption = (intent.IntentId, repair, intent.RedemptionCredentialFingerprint);
        // Cash2 intents must carry an unpair epoch. Without one the start is refused rather than
        // stored half-formed.
        if (cash2 is not null && intent.Protocol == Cash2Rules.Protocol)
            _cash2StartIntent = intentResult.UnpairEpoch is { } unpairEpoch ? (intent, unpairEpoch) : throw new InvalidOperationException("cash2_intent_unpair_missing");
        if (intent.Free)
        {
            HideNativePaymentQr();
            // The "free_run_" + intent id key ties the consumption to this intent. The local cash2
            // credit uses the same key.
            var consumed = await GetNativeSessionApi().ConsumePaymentAsync(intent, "free_run_" + intent.IntentId, default);
            if (intent.Protocol == Cash2Rules.Protocol) await ConsumeCash2LocalCreditAsync(cash2!, intent, consumed, "free_run_" + intent.IntentId);
            BeginNativeSession(consumed);
            return true;
        }
        if (intent.RequiresCash)
        {
            HideNativePaymentQr();
            NativeQrStatusText.Text = "";
            _skipNativeOnce = true;
            EnterNativeLivePayment();
            string? paymentRequest = null;
            // The cash2 request is written to the activity ledger before any cash is committed, so
            // the ledger already holds it if the commit fails.
            if (repair is null && cash2 is not null && intent.Protocol == Cash2Rules.Protocol)
            {
                paymentRequest = Cash2Worker.NewPaymentRequestId();
                await Cash2ActivityLedger.RecordSessionRequestedAsync(AppPaths.Root, intent, paymentRequest);
            }
            else paymentRequest = Guid.NewGuid().ToString("N");
            var accepted = await CommitNativeCashAsync(paymentRequest, gate.Dispenser);
            // A refused cash commit still returns true. The intent fields above stay set and no
            // session begins.
            if (!accepted.Accepted) return true;
            var consumed = await GetNativeSessionApi().ConsumePaymentAsync(intent, null, default);
            if (cash2 is not null && intent.Protocol == Cash2Rules.Protocol) await ConsumeCash2LocalCreditAsync(cash2, intent, consumed, paymentRequest);
            BeginNativeSession(consumed);
            return true;
        }
        else
        {
            // A QR is shown only when the printer is not known to be unready. Otherwise this falls
            // through to native_payment_required.
            if (gate.CanUseNativeQr && Printer.Ready != false)
            {
                ShowNativePaymentQr(intent);
                EnsureNativeQrPoll(GetNativeSessionApi().CreateScope(intent), _config, _expectedConfigOwner!, intent.IntentId);
                return true;
            }
        }
        throw new InvalidOperationException("native_payment_required");
    }
    private async Task CommitNativeMediaAsync()
    {
        // Repeat calls do nothing once a commit has succeeded for the current owner.
        if (_nativeCommitted) return;
        var owner = _nativeSession ?? throw new InvalidOperationException("Sessiesleutel ontbreekt.");
        var handoff = await NativeHandoffAsync();
        var controller = await NativeControllerAsync();
        var derivativeOverrides = _nativeFilterResults.ToDictionary(p => p.Key, p => p.Value);
        // AI derivative digests replace filter results that share the same index.
        foreach (var (filterIndex, outputDigest) in NativeAiDerivatives()) derivativeOverrides[filterIndex] = outputDigest;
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
        if (!committed.Ok) throw new IOException(committed.Error);
        // If the session changed during the commit awaits, _nativeCommitted stays false and the
        // caller sees a cancellation.
        if (!ReferenceEquals(owner, _nativeSession))
            throw new OperationCanceledException("native_finish_owner_changed");
        _nativeCommitted = true;
        MotionPlans.Delete(owner.SessionId);
        _lastCapturePath = handoff.PathFor(owner.SessionId, MediaRole.Capture, null, "image/jpeg");
        // JPEG is tried first. The PNG path is used even if that file is also missing.
        if (!File.Exists(_lastCapturePath)) _lastCapturePath = handoff.PathFor(owner.SessionId, MediaRole.Capture, null, "image/png");

        var prepJson = await NativeSessions.PreparationAsync(owner, _remoteCommandLifetime.Token);
        if (prepJson is not null)
        {
            var prep = System.Text.Json.JsonSerializer.Deserialize<CydaTro.Infrastructure.Storage.NativePreparation>(prepJson, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
            if (prep is not null) { var gif = prep.Items.FirstOrDefault(i => i.Role == CydaTro.Core.Sync.MediaRole.AnimationGif); _sessionGifPath = gif is null ? null : handoff.PathFor(owner.SessionId, gif.Role, gif.Index, gif.ContentType); }
            // Archiving and uploading run only for real sessions, not while a connected smoke
            // report is being collected.
            if (prep is not null && NativeConnectedSmokeReport is null) ArchiveSessionInBackground(handoff, prep.Session, prep.Items, prep.Session.TemplateName);
        }
        if (NativeConnectedSmokeReport is null) KickUploader();
        HideNativePaymentQr();
        NativeQrStatusText.Text = "";
        if ((_nativeAiReview?.Config ?? _config).Experience?.Outputs.QrActive == true)
        {
            NativeQrStatusText.Text = "Je QR-code wordt klaargezet.";
            // The epoch, lifetime and owner are checked before and after the dispatcher hop,
            // because the session can end in between. A stale result is dropped.
            var epoch = EnrollmentStateStore.CurrentUnpairEpoch;
            _ = Task.Run(async () =>
            {
                try
                {
                    var api = GetNativeSessionApi();
                    var qrScope = api.CreateScope(owner);
                    var qr = await api.CreateQrAsync(qrScope, _remoteCommandLifetime.Token);
                    if (epoch != EnrollmentStateStore.CurrentUnpairEpoch || _remoteCommandLifetime.IsCancellationRequested || !ReferenceEquals(owner, _nativeSession)) return;
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (epoch != EnrollmentStateStore.CurrentUnpairEpoch || _remoteCommandLifetime.IsCancellationRequested || !ReferenceEquals(owner, _nativeSession)) return;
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
                        ShowNativePaymentQr(QrWarmupFailureText(exception));
                    });
                }
            });
        }
    }
    private void StopNativeQrPoll()
    {
        // Every increment invalidates running poll loops, because they compare against the
        // generation they captured. Wrapping is allowed.
        unchecked { _nativeQrGeneration++; }
        _nativeQrPoll?.Cancel();
        _nativeQrPoll = null;
    }
    // The passive Mollie code is visible only before any other surface.
    private bool PassiveWalkUpQrVisible => WalkUpQrAvailable && _guestPhase == GuestPhase.Idle && !_nativeQrCancelRequested && !_nativeQrPaused && !_nativeStarting && !_nativeQrOffering &&
        _nativeQrIntent is { } intentV && _visibleOpenPaymentIntent == intentV && _bandQr?.IsVisible == true;
    private void HideNativePaymentQr()
    {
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
        // Only one poll runs at a time. A second request keeps the existing loop and its scope.
        if (_nativeQrPoll is not null) return;
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_remoteCommandLifetime.Token);
        _nativeQrPoll = lifetime;
        var generation = unchecked(++_nativeQrGeneration);
        var unpairEpoch = EnrollmentStateStore.CurrentUnpairEpoch;
        var paidDelayed = false;
        var startAttempted = false;
        _ = Task.Run(async () =>
        {
            var poll = TimeSpan.FromSeconds(1);
            var orderMinimum = TimeSpan.FromSeconds(_nativeQrGeneration == 0 ? 21 : 3);
            while (!lifetime.IsCancellationRequested && generation == _nativeQrGeneration)
            {
                try
                {
                    await Task.Delay(poll, lifetime.Token);
                    if (generation != _nativeQrGeneration || lifetime.IsCancellationRequested) break;
                    var status = await GetNativeSessionApi().GetScopedStatusAsync(scope, lifetime.Token);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // Results are dropped if they belong to an older generation, arrive after
                        // an unpair, or arrive while a start or admission is running.
                        if (generation != _nativeQrGeneration || lifetime.IsCancellationRequested || unpairEpoch != EnrollmentStateStore.CurrentUnpairEpoch || _nativeStarting || _nativeQrOffering) return;
                        if (status.ChangedFields is { } changed && changed.Concat(status.RecoveryFields ?? []).Contains("config_revision", StringComparer.Ordinal) && IsCurrentConfigOwner(owner))
                        {
                            lifetime.Cancel();
                            StopNativeQrPoll();
                            HideNativePaymentQr();
                            // Reapplies the config captured when polling began, with its desired
                            // version one higher, e.g. 7 becomes 8. This happens only when the
                            // owner is still current.
                            ApplyConfig(config with { DesiredVersion = config.DesiredVersion + 1 }, true);
                            return;
                        }
                        if (status.State is "expired" or "failed" || status.Stage is "missing_session" or "welcome")
                        {
                            lifetime.Cancel();
                            StopNativeQrPoll();
                            TerminateNativeIntent(intentId, status.State is "expired" or "failed" ? status.State : "missing_session");
                        }
                        else if (status.Stage == "paid_transferring" && _nativeQrIntent == intentId)
                        {
                            // The paid fence starts once per poll loop, and only for the expected
                            // config owner.
                            if (!paidDelayed && ReferenceEquals(owner, _expectedConfigOwner)) { paidDelayed = true; StartPaidPaymentFence(); }
                            NativeQrStatusText.Text = "Betaling klaar. Je foto's komen aan.";
                        }
                        else if (status.State == "paid" && _nativeQrIntent == intentId && !_nativeStarting && !startAttempted && (_nativeStartEpoch != _exitEpoch || _cash2StartIntent is { } pendingStart && status.SessionId == pendingStart.Intent.SessionId))
                        {
                            startAttempted = true;
                            lifetime.Cancel();
                            StopNativeQrPoll();
                            HideNativePaymentQr();
                            // The intent is cleared before the start, so later statuses no longer
                            // match intentId.
                            _nativeQrIntent = null;
                            _ = BeginNativeStartAsync(status.SessionId);
                        }
                    });
                    // A positive server hint wins, e.g. 2500 ms waits 2.5 s. Zero or a missing
                    // value falls back to orderMinimum.
                    poll = status.PollAfterMs is { } milliseconds && milliseconds > 0 ? TimeSpan.FromMilliseconds(milliseconds) : orderMinimum;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception exception)
                {
                    AppendRuntimeLog("Native QR-poll fout: " + exception.GetType().Name);
                    // Only the exception type is logged. The loop keeps polling at the minimum
                    // interval.
                    poll = orderMinimum;
                }
            }
        });
    }
    private System.ValueTuple<string, int>? _nativePaymentDisplayAmount;
    /// <summary>
    /// The stored amount is shown only while its intent is still the current QR intent.
    /// </summary>
    private int? NativePaymentDisplayAmount => _nativePaymentDisplayAmount is (var intentV, var amount) && intentV == _nativeQrIntent ? amount : null;
    private void ShowNativePaymentQr(CydaTro.Infrastructure.Networking.NativeQrIntent intent)
    {
        _walkUpQrError = null;
        _visibleOpenPaymentIntent = null;
        // Falls back to the plan price. A zero or missing amount leaves the stored pair unchanged.
        var amount = intent.AmountCents ?? _nativeGuestPlan?.ServerPriceCents;
        if (intent.IntentId is { } displayIntent && amount is > 0)
            _nativePaymentDisplayAmount = (displayIntent, amount.Value);
        if (intent.Presentation == "ideal_qr" && intent.QrImageSrc is { Length: > 0 } qrSource)
        {
            try
            {
                var bitmap = new BitmapImage();
                // 8 is the length of ";base64,", so the slice starts at the first base64
                // character.
                if (qrSource.StartsWith("data:image/", StringComparison.Ordinal) && qrSource.IndexOf(";base64,", StringComparison.Ordinal) is > 0 and var comma)
                    using (var memoryStream = new MemoryStream(Convert.FromBase64String(qrSource[(comma + 8)..])))
                    {
                        bitmap.BeginInit();
                        // OnLoad decodes during EndInit, so the stream can be disposed afterwards.
                        // Freeze lets the bitmap be used across threads.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = memoryStream;
                        bitmap.EndInit();
                        bitmap.Freeze();
                    }
                else if (Uri.TryCreate(qrSource, UriKind.Absolute, out var imageUri) && imageUri.Scheme == Uri.UriSchemeHttps)
                {
                    // HTTPS images load asynchronously. A later download or decode failure
                    // switches to the checkout QR on the UI thread.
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
                NativeQrStatusText.Text = GuestStartupText("Scan met je bankapp om te betalen.", "Scan with your banking app to pay.", "Mit der Banking-App scannen und bezahlen.", "Scannez avec votre application bancaire pour payer.");
                UpdatePaymentQrInBand();
                return;
            }
            catch (Exception imageException)
            {
                // Any image error falls through to the checkout QR below.
                AppendRuntimeLog("Mollie-QR niet te tonen: " + imageException.GetType().Name);
            }
        }
        ShowCheckoutPaymentQr(intent);
    }
    private void ShowCheckoutPaymentQr(CydaTro.Infrastructure.Networking.NativeQrIntent intent)
    {
        // Only an absolute HTTPS checkout URL is turned into a QR.
        if (intent.CheckoutUrl is { } checkoutUrl && Uri.TryCreate(checkoutUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            ShowNativeQr(checkoutUrl);
            _visibleOpenPaymentIntent = intent.IntentId;
            NativeQrStatusText.Text = GuestStartupText("Scan de QR-code met je telefoon om te betalen.", "Scan the QR code with your phone to pay.", "Scanne den QR-Code mit deinem Handy, um zu bezahlen.", "Scannez le QR code avec votre téléphone pour payer.");
        }
        else
        {
            // With no usable code, the card is hidden and the guest is asked to tap again.
            HideNativePaymentQr();
            NativeQrStatusText.Text = "De betaalcode kon niet worden geladen. Tik opnieuw om het nog eens te proberen.";
            AppendRuntimeLog("Betaal-QR ontbreekt in antwoord (" + (intent.Presentation ?? "checkout") + ")");
        }
        UpdatePaymentQrInBand();
    }
}
