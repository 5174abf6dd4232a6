/*
 * Runs the guest-facing start of a native booth session. It checks readiness and picks a camera,
 * admits or charges the guest, and fixes the print context. It then either rebuilds an already
 * prepared session from stored data or captures fresh photos, motion or a testimonial, and renders
 * the strip. It ends in a review prompt or in finalization. Snapshots of _config, the unpair epoch
 * and the _nativeSession reference are compared after awaits, so a start begun under an older
 * owner, config or pairing stops instead of touching the UI. The _nativeStarting flag blocks
 * re-entry, and the outer finally always restores the Cash2 lock, config refresh and walk-up QR.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CydaTro.Core.Cameras;
using CydaTro.Core.Printing;
using CydaTro.Core.Sessions;
using CydaTro.Core.Sync;
using CydaTro.Core.Templates;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App
{
    public partial class BoothWindow
    {
        /// <summary>
        /// The automatic flag marks a start triggered by QR payment; such starts stop at the
        /// auto-start check below unless that setting is on and no refusal applies. The
        /// allowConfigRetry flag feeds the qr argument of the config refresh after a stale-plan
        /// rejection, and the recursive retry passes false for both flags.
        /// </summary>
        private async Task StartNativeSessionAsync(bool automatic, bool allowConfigRetry)
        {
            // Returns without refreshing the UI while a config refresh or QR offer is in progress,
            // so those flows keep control of the screen.
            if (_nativeStartConfigRefreshing || _nativeQrOffering)
                return;
            // Under the Cash2 guest lock a start only proceeds when a Cash2 start intent has been
            // recorded.
            if (Cash2GuestLocked && _cash2StartIntent == null)
                return;
            // The readiness branch refreshes the UI, so the start button reflects why nothing
            // happened.
            if (_nativeStarting || !NativeStartReady() || !_session.CanStart)
            {
                RefreshSessionUi();
                return;
            }

            // A null mode is tolerated only when a native session already exists; _activeMode then
            // keeps its earlier value.
            var mode = ResolveStartMode();
            if (mode != null)
            {
                _activeMode = mode;
            }
            else if (_nativeSession == null)
            {
                RefreshSessionUi();
                return;
            }

            // Set during the reopen attempt so a second call returns at the readiness check; it is
            // cleared here and set again after the camera check, because that check can return
            // early.
            _nativeStarting = true;
            try
            {
                // True means a saved AI review was reopened and this start ends there; an
                // exception shows the error phase with a host-help message.
                if (await ReopenNativeAiReviewAsync())
                    return;
            }
            catch (Exception exception)
            {
                AppendRuntimeLog("Bewaarde sessie: " + exception.GetType().Name + " · " + exception.Message);
                SessionTitleText.Text = "Een moment";
                RuntimeDescriptionText.Text = "Vraag de host om hulp met deze opname.";
                SetGuestPhase(GuestPhase.Error, 0, null);
                return;
            }
            finally
            {
                _nativeStarting = false;
            }

            // Without a DSLR report an all-false report is used; the live-frame argument is true
            // for a smoke-test camera or a ready camera with a fresh frame.
            var cameraChoice = CameraCompatibility.Choose(
                _dslrReport ?? new CameraDetectionReport(false, false, null, false, false, false),
                _nativeSmokeCamera != null || _cameraReady && _cameraService.HasFreshPhotoFrame,
                CurrentCameraSettings.Source,
                true);
            // A missing camera stops the start before any payment step, so the guest is not
            // charged for a session that cannot capture.
            if (cameraChoice.Backend == CameraBackend.None)
            {
                SessionTitleText.Text = "Camera niet gereed";
                RuntimeDescriptionText.Text = "Er is nog geen live camerabeeld beschikbaar. Een bevestigde betaling blijft bewaard.";
                SessionStateText.Text = "Camera";
                SetGuestPhase(GuestPhase.Error, 0, null);
                return;
            }

            // From here the config, epoch and session are snapshotted; later checks compare
            // references to these values, not contents.
            _nativeStarting = true;
            var startConfig = _config;
            var startEpoch = EnrollmentStateStore.CurrentUnpairEpoch;
            // Payment need is read before admission; qrGate is only used in the error path to
            // decide whether to wait for a QR payment.
            var needsPayment = !NativeGuestHasAccess;
            var qrGate = needsPayment && QrPaymentConfigured;
            StaleGuestPreparationException? stale = null;
            try
            {
                try
                {
                    // The AI review is cleared only when no session exists, so a review belonging
                    // to the current session survives.
                    if (_nativeSession == null)
                        _nativeAiReview = null;
                    // This return is inside the try, so the outer finally still clears
                    // _nativeStarting and reapplies the locks.
                    if (automatic && (_config.Experience?.Payment.AutoStartAfterQrPayment != true || NativeGuestRefusal(_config) != null))
                        return;
                    // The guest's choices come first, so admission prices and binds the chosen plan.
                    await ChooseNativeGuestPlanAsync(startConfig);

                    // The preview is hidden while paying and shown directly when access already
                    // exists.
                    CameraPreviewImage.Source = null;
                    _suppressCameraPreview = needsPayment;
                    SessionTitleText.Text = needsPayment ? "Betalen" : "Klaar voor de opname?";
                    RuntimeDescriptionText.Text = needsPayment ? "" : "Kijk alvast in de camera.";
                    PhotoResultActionsPanel.Visibility = Visibility.Collapsed;
                    SetGuestPhase(needsPayment ? GuestPhase.Payment : GuestPhase.Preparing, 0, "");
                    // Yielding at background priority lets WPF render the new phase before
                    // admission, which may take a while.
                    await Dispatcher.Yield(DispatcherPriority.Background);

                    // Admission is deferred, refused or unpaid: a deferred admission asks the
                    // guest to tap again, and anything else shows the payment wait text for QR or
                    // terminal.
                    if (!await AdmitNativeSessionAsync(false) || !NativeGuestHasAccess)
                    {
                        if (_nativeAdmissionDeferred)
                        {
                            _nativeAdmissionDeferred = false;
                            SessionTitleText.Text = "Bijna klaar";
                            RuntimeDescriptionText.Text = "Tik zo opnieuw om te starten.";
                            SessionStateText.Text = "Bijwerken";
                            StartSessionButton.Content = "Opnieuw";
                            SetGuestPhase(GuestPhase.Error, 0, null);
                            return;
                        }
                        SessionTitleText.Text = "Betaling vereist";
                        RuntimeDescriptionText.Text = _config.Experience?.Payment.Method == "qr"
                            ? "Scan de QR-code om te betalen. Je opname start pas na bevestiging van de betaling."
                            : "Rond de betaling af op de betaalterminal. Zodra de betaling is goedgekeurd, start de sessie vanzelf.";
                        SessionStateText.Text = "Wachten op betaling";
                        HoldWelcomeForPayment(true);
                        return;
                    }

                    // Admission succeeded: the Cash2 lock is reapplied and the welcome screen no
                    // longer waits for payment.
                    ApplyCash2GuestLock();
                    HoldWelcomeForPayment(false);
                    if (needsPayment)
                    {
                        var paidSession = _nativeSession;
                        // Celebrates once per session id, only for a credited session already in
                        // "capturing"; a repeated start for the same session skips the 1.25 s
                        // banner.
                        if (paidSession != null && !string.IsNullOrEmpty(paidSession.CreditId) && paidSession.State == "capturing" && _celebratedPaymentSession != paidSession.SessionId)
                        {
                            _celebratedPaymentSession = paidSession.SessionId;
                            HideNativePaymentQr();
                            NativeQrStatusText.Text = "";
                            SessionTitleText.Text = GuestStartupText("Betaling gelukt!", "Payment successful!", "Zahlung erfolgreich!", "Paiement réussi !");
                            RuntimeDescriptionText.Text = GuestStartupText("Kijk naar de camera. We beginnen zo.", "Look at the camera. We're about to start.", "Schau in die Kamera. Gleich geht's los.", "Regardez l’objectif. On commence bientôt.");
                            SetGuestPhase(GuestPhase.Paid, 0, null);
                            await Task.Delay(1250, _remoteCommandLifetime.Token);
                            // After the delay the start aborts if the session, config or epoch
                            // changed or the booth is no longer ready.
                            if (!ReferenceEquals(paidSession, _nativeSession) || !ReferenceEquals(startConfig, _config) || startEpoch != EnrollmentStateStore.CurrentUnpairEpoch || !NativeStartReady())
                                return;
                        }
                    }

                    _suppressCameraPreview = false;
                    SessionTitleText.Text = "Klaar voor de opname?";
                    RuntimeDescriptionText.Text = "Kijk alvast in de camera.";
                    if (_guestPhase != GuestPhase.Preparing)
                        SetGuestPhase(GuestPhase.Preparing, 0, "");

                    // Print context save errors are narrowed: a frozen context is accepted
                    // silently, an IOException is logged, and any other exception reaches the
                    // generic handler; binding runs in both accepted cases.
                    var printOwner = _nativeSession;
                    if (printOwner != null)
                    {
                        // The print context is taken before the first capture. A context already
                        // frozen for this plan stands; without a usable printer the photos are kept
                        // and a later print is refused rather than sent elsewhere.
                        try { await SaveNativePrintContextAsync(printOwner.Scope, _config, _nativeGuestPlan?.DescriptorId, _remoteCommandLifetime.Token); }
                        catch (InvalidOperationException exception) when (exception.Message == "print_context_frozen") { }
                        catch (IOException exception) { AppendRuntimeLog("Printcontext niet vastgelegd: " + exception.Message); }
                        await NativeSessions.BindPrintContextAsync(printOwner, _remoteCommandLifetime.Token);
                    }

                    // Non-null preparation data means this session's media were already produced;
                    // the state is rebuilt from them and finished without new captures.
                    var preparationOwner = _nativeSession;
                    var preparation = preparationOwner == null ? null : await NativeSessions.PreparationAsync(preparationOwner, _remoteCommandLifetime.Token);
                    if (preparation != null && _nativeSession is { } recoverOwner)
                    {
                        var recovered = JsonSerializer.Deserialize<NativePreparation>(preparation, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                            ?? throw new InvalidOperationException("Herstelgegevens ongeldig.");
                        var handoff = await NativeHandoffAsync();
                        _currentSessionPhotos.Clear();
                        _nativeCaptureTimes.Clear();
                        // When stored capture times are absent, PhotoCount null entries keep the
                        // list aligned with the photos; for example, a PhotoCount of 3 gives three
                        // nulls.
                        _nativeCaptureTimes.AddRange(recovered.Session.CaptureTimes ?? Enumerable.Repeat<CaptureTime>(null!, recovered.Session.PhotoCount));
                        // Original photos are restored in index order; filtered results are keyed
                        // by index, and items without an index are skipped.
                        _currentSessionPhotos.AddRange(recovered.Items
                            .Where(i => i.Role == MediaRole.Original)
                            .OrderBy(i => i.Index)
                            .Select(i => handoff.PathFor(recoverOwner.SessionId, i.Role, i.Index, i.ContentType)));
                        _nativeFilterResults.Clear();
                        foreach (var item in recovered.Items.Where(i => i.Role == MediaRole.Filtered && i.Index.HasValue))
                            _nativeFilterResults[item.Index.Value] = handoff.PathFor(recoverOwner.SessionId, item.Role, item.Index, item.ContentType);
                        // Single throws when there is no strip item or more than one, which lands
                        // in the generic error handler.
                        var strip = recovered.Items.Single(i => i.Role == MediaRole.Strip);
                        _lastStripPath = handoff.PathFor(recoverOwner.SessionId, strip.Role, strip.Index, strip.ContentType);
                        var kind = recovered.Session.Kind;
                        // An empty stored kind falls back to "photo".
                        _activeMode = !string.IsNullOrEmpty(kind) ? kind : "photo";
                        var animation = recovered.Items.FirstOrDefault(i => i.Role is MediaRole.Gif or MediaRole.Boomerang or MediaRole.Video);
                        _lastAnimationPath = animation == null ? null : handoff.PathFor(recoverOwner.SessionId, animation.Role, animation.Index, animation.ContentType);
                        // Steps the session state machine through start, capture, capture
                        // completed and complete in that order, so finalization sees a completed
                        // session.
                        _session.Start(CanStartSession);
                        _session.BeginCapture();
                        _session.CaptureCompleted();
                        _session.Complete();
                        await FinalizeCompletedSessionAsync();
                        return;
                    }

                    _currentSessionPhotos.Clear();
                    _nativeCaptureTimes.Clear();
                    var captureToken = _nativeSession ?? throw new InvalidOperationException("Opname-eigenaar ontbreekt.");
                    var existingCaptures = await NativeSessions.CapturesAsync(captureToken, _remoteCommandLifetime.Token);
                    // Max keeps the retake counter from moving backwards; for example, local 1 and
                    // server round 2 give 2.
                    _nativeRetakes = Math.Max(_nativeRetakes, await NativeSessions.CurrentCaptureRoundAsync(captureToken, _remoteCommandLifetime.Token));
                    await PrepareVirtualSessionAsync(captureToken, _remoteCommandLifetime.Token);
                    // A smoke-test camera needs no camera session, so it is only opened for real
                    // cameras.
                    if (_nativeSmokeCamera == null)
                        BeginCameraSession();
                    // The key combines the session id and the retake round, so each retake gets
                    // its own camera session key.
                    _cameraSessionKey = $"{_nativeSession?.SessionId}:retake:{_nativeRetakes}";
                    _lastCapturePath = null;
                    _lastStripPath = null;
                    _session.Start(CanStartSession);
                    _suppressCameraPreview = false;
                    StopNativeStartVideo();
                    StartSessionButton.IsEnabled = false;
                    StartSessionButton.Visibility = Visibility.Collapsed;
                    PhotoResultActionsPanel.Visibility = Visibility.Collapsed;
                    PrintPhotoButton.Visibility = Visibility.Collapsed;
                    PhotoActionStatusText.Text = string.Empty;

                    var experience = _config.Experience;
                    // Waits the configured preparation time; the predicate ends the wait when the
                    // owner, config or epoch changes, and a false result ends the start quietly.
                    if (!await SessionTiming.WaitOwnedAsync(
                            SessionTiming.Preparation(experience?.Session.PrepareSeconds ?? 0d),
                            () => ReferenceEquals(captureToken, _nativeSession) && ReferenceEquals(startConfig, _config) && startEpoch == EnrollmentStateStore.CurrentUnpairEpoch,
                            _remoteCommandLifetime.Token,
                            null))
                        return;

                    // Takes the plan's count first, then the config's, then 1, and clamps the
                    // result to 1..10; for example, 12 becomes 10 and 0 becomes 1.
                    var photoCount = Math.Clamp(_nativeGuestPlan?.PhotoCount ?? experience?.Session.PhotoCount ?? 1, 1, 10);
                    // The milliseconds are rounded and clamped to 0..10000, so 1499.6 becomes 1500
                    // and a negative value becomes 0 (no wait).
                    var previewMs = Math.Clamp((int)Math.Round(experience?.Session.PreviewMs ?? 1500d), 0, 10000);
                    var betweenMs = Math.Clamp((int)Math.Round(experience?.Session.BetweenPhotosMs ?? 1000d), 0, 10000);

                    // Resuming a motion plan is only tried in animated modes, because &&
                    // short-circuits; if nothing was resumed, the mode picks testimonial, motion
                    // or the photo loop.
                    var handled = MotionOutputPolicy.IsAnimated(_activeMode) && await TryResumeMotionPlanAsync(captureToken, existingCaptures, _remoteCommandLifetime.Token);
                    if (!handled)
                    {
                        if (_activeMode == TestimonialPolicyMode)
                        {
                            await CaptureTestimonialAsync(experience, _remoteCommandLifetime.Token);
                        }
                        else if (NativeCaptureModes.Motion.Contains(_activeMode))
                        {
                            await CaptureMotionAsync(_activeMode, experience, _remoteCommandLifetime.Token);
                        }
                        else
                        {
                            for (var shot = 0; shot < photoCount; shot++)
                            {
                                var displayNumber = shot + 1;
                                SetVirtualPreviewShot(shot);
                                SessionStateText.Text = $"Foto {displayNumber}/{photoCount}";
                                // Counts down one second per step; a countdown of 3 shows 3, 2, 1,
                                // and 0 or less captures immediately.
                                for (var remaining = GetCountdownSeconds(); remaining >= 1; remaining--)
                                {
                                    SessionTitleText.Text = remaining.ToString();
                                    RuntimeDescriptionText.Text = $"Foto {displayNumber} van {photoCount}. Kijk in de camera.";
                                    // The shot subtitle is only shown for multi-photo sessions.
                                    SetGuestPhase(GuestPhase.Countdown, remaining, photoCount > 1 ? $"Foto {displayNumber} van {photoCount}" : "");
                                    await Task.Delay(TimeSpan.FromSeconds(1), _remoteCommandLifetime.Token);
                                }

                                _session.BeginCapture();
                                SessionTitleText.Text = "Foto!";
                                RuntimeDescriptionText.Text = $"Foto {displayNumber} van {photoCount} wordt gemaakt.";
                                SessionStateText.Text = "Opname";
                                SetGuestPhase(GuestPhase.Capture, 0, null);
                                var capturePath = CreateCapturePath();
                                // The owner is re-read for each shot, so a session dropped
                                // mid-loop throws instead of capturing for nobody.
                                var owner = _nativeSession ?? throw new InvalidOperationException("Opname-eigenaar ontbreekt.");
                                var controller = await NativeControllerAsync();
                                // The controller receives the shot index, retake round and target
                                // path, a capture delegate and a validator; the validator decodes
                                // the file off the UI thread and accepts it only with positive
                                // width and height.
                                var capture = await controller.CaptureAsync(
                                    owner,
                                    shot,
                                    _nativeRetakes,
                                    capturePath,
                                    (path, ct) => TryCaptureAsync(path, displayNumber, ct),
                                    (path, ct) => Task.Run(() =>
                                    {
                                        var bitmap = LoadBitmapFromFile(path, 0);
                                        return bitmap.PixelWidth > 0 && bitmap.PixelHeight > 0;
                                    }, ct),
                                    _remoteCommandLifetime.Token);
                                // The path and time lists are appended together, so index i in
                                // both refers to the same shot.
                                var captureTime = new CaptureTime(capture.CaptureId, capture.CapturedAt);
                                _currentSessionPhotos.Add(capture.Path);
                                _nativeCaptureTimes.Add(captureTime);
                                _suppressCameraPreview = true;
                                var previewImage = CameraPreviewImage;
                                // With a virtual background session the preview shows the
                                // processed derivative instead of the raw capture.
                                var previewPath = _vbSession != null
                                    ? await VirtualDerivativeAsync(shot, capture.Path, _remoteCommandLifetime.Token)
                                    : capture.Path;
                                previewImage.Source = FilterBitmap(LoadBitmapFromFile(previewPath, 0), SelectedPhotoFilter);
                                CameraPreviewPlaceholder.Visibility = Visibility.Collapsed;
                                _session.CaptureCompleted();
                                SessionTitleText.Text = photoCount == 1 ? "Foto gemaakt" : $"Foto {displayNumber} van {photoCount}";
                                RuntimeDescriptionText.Text = "Even bekijken...";
                                SessionStateText.Text = "Preview";
                                SetGuestPhase(GuestPhase.Preview, 0, null);
                                if (previewMs > 0)
                                    await Task.Delay(previewMs, _remoteCommandLifetime.Token);

                                // The between-shots pause and the next-shot setup run after every
                                // shot except the last.
                                if (shot < photoCount - 1)
                                {
                                    _session.ContinueCaptureSet();
                                    SetVirtualPreviewShot(shot + 1);
                                    SetGuestPhase(GuestPhase.Preparing, 0, null);
                                    _suppressCameraPreview = false;
                                    if (betweenMs > 0)
                                        await Task.Delay(betweenMs, _remoteCommandLifetime.Token);
                                }
                            }
                        }
                    }

                    SessionTitleText.Text = "Fotostrip maken";
                    RuntimeDescriptionText.Text = "De foto's worden in het gekozen ontwerp geplaatst.";
                    SessionStateText.Text = "Verwerken";
                    _suppressCameraPreview = true;
                    CameraPreviewImage.Source = null;
                    SetGuestPhase(GuestPhase.Processing, 0, null);

                    // Strip inputs pass through greenscreen, then filters, then AI in that order;
                    // the AI stage returns the new inputs plus a notice used in the review text.
                    var stripInputs = await GreenscreenStripInputsAsync(_currentSessionPhotos, _remoteCommandLifetime.Token);
                    stripInputs = await NativeFilterInputsAsync(stripInputs, _remoteCommandLifetime.Token);
                    var aiInputs = await NativeAiStripInputsAsync(stripInputs, _currentSessionPhotos.ToArray(), _remoteCommandLifetime.Token);
                    stripInputs = aiInputs.Item1;

                    // AI work counts as pending while any record is in a state other than
                    // succeeded, failed or uncertain.
                    var aiOwner = _nativeSession;
                    var aiPending = aiOwner != null
                        && (await NativeSessions.AiRecordsAsync(aiOwner, _remoteCommandLifetime.Token, false))
                            .Any(record => record.State is not ("succeeded" or "failed" or "uncertain"));
                    _aiStripPending = aiPending;

                    string stripPath;
                    // Three render paths: a poster for modes without a template strip, the
                    // smoke-test renderer when set, otherwise the template renderer.
                    if (!MotionOutputPolicy.RendersTemplateStrip(_activeMode))
                    {
                        stripPath = await MotionPosterAsync(stripInputs);
                    }
                    else if (_nativeSmokeRender != null)
                    {
                        stripPath = await _nativeSmokeRender(stripInputs);
                    }
                    else
                    {
                        // The JPEG quality depends on whether printing is active; capture times
                        // are rendered in the configured zone, or in Europe/Amsterdam by default.
                        stripPath = await NativeStripRenderer.RenderAsync(
                            NativeChosenTemplate,
                            stripInputs,
                            PrintSourceQuality.JpegQuality(experience?.Outputs.PrintActive ?? false, experience?.Session.JpegQuality ?? 0.97),
                            _remoteCommandLifetime.Token,
                            ResolvePreparedDesignAssetAsync,
                            _nativeCaptureTimes,
                            experience?.Session.CaptureTimeZone ?? "Europe/Amsterdam",
                            null);
                    }

                    await PrepareSessionGifAsync(stripInputs, _remoteCommandLifetime.Token);
                    _lastStripPath = stripPath;

                    // With an AI review open, the strip is copied under native-ai/<session>/ with
                    // a SHA-based name, and both _lastStripPath and the saved review point to that
                    // copy.
                    var aiReview = _nativeAiReview;
                    if (aiReview != null && _nativeSession is { } reviewOwner)
                    {
                        var stripBytes = await File.ReadAllBytesAsync(stripPath, _remoteCommandLifetime.Token);
                        var databaseDirectory = Path.GetDirectoryName(NativeDatabase.DatabasePath) ?? throw new IOException();
                        var reviewStripPath = Path.Combine(databaseDirectory, "native-ai", reviewOwner.SessionId, "strip-" + Sha(stripBytes) + Path.GetExtension(stripPath));
                        await NativeAiRecovery.ImmutableWrite(reviewStripPath, stripBytes, _remoteCommandLifetime.Token);
                        _lastStripPath = reviewStripPath;
                        _nativeAiReview = aiReview with { Strip = reviewStripPath };
                        await NativeSessions.SaveAiReviewAsync(reviewOwner, _nativeAiReview, _remoteCommandLifetime.Token);
                    }

                    // _lastCapturePath keeps the rendered strip path, not the review copy.
                    _lastCapturePath = stripPath;
                    _suppressCameraPreview = true;
                    CameraPreviewImage.Source = LoadBitmapFromFile(stripPath, 0);
                    CameraPreviewPlaceholder.Visibility = Visibility.Collapsed;
                    var animationPath = _lastAnimationPath;
                    // A GIF preview starts at once; an .mp4 is only played in the confirm review
                    // below.
                    var isVideo = animationPath?.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ?? false;
                    if (animationPath != null && !isVideo)
                        StartGifPreview(animationPath);

                    // Review mode defaults to "auto"; testimonials use "confirm" only when a
                    // retake is allowed.
                    var reviewMode = experience?.Session.ReviewMode ?? "auto";
                    if (_activeMode == TestimonialPolicyMode)
                        reviewMode = TestimonialPolicy.RetakeAllowed(experience?.Session.TestimonialRetake) ? "confirm" : "auto";

                    // Confirm mode returns with the session still open; the result panel and
                    // review timer decide between retake and keep.
                    if (string.Equals(reviewMode, "confirm", StringComparison.OrdinalIgnoreCase))
                    {
                        SessionTitleText.Text = "Tevreden?";
                        var aiNotice = aiInputs.Item2;
                        RuntimeDescriptionText.Text = (!string.IsNullOrEmpty(aiNotice) ? aiNotice + " " : "") + "Bekijk de fotostrip en kies Opnieuw of Bewaren.";
                        SessionStateText.Text = "Controle";
                        SetGuestPhase(GuestPhase.Review, 0, null);
                        if (animationPath != null && isVideo)
                            StartVideoPreview(animationPath);
                        PhotoResultActionsPanel.Visibility = Visibility.Visible;
                        PrintPhotoButton.Visibility = Visibility.Collapsed;
                        StartNativeReviewTimer();
                        return;
                    }

                    // Auto mode completes the session and finalizes it directly.
                    _session.Complete();
                    await FinalizeCompletedSessionAsync();
                }
                catch (StaleGuestPreparationException exception)
                {
                    // Stored and handled after the catch blocks, so the config refresh runs
                    // outside the failing try.
                    stale = exception;
                }
                catch (DeviceApiException exception) when (IsStaleGuestPreparation(exception))
                {
                    // The server refused the plan as prepared under an older config: its unpriced
                    // draft is discarded (a changed owner no longer sees it) and the config refreshed below.
                    try
                    {
                        if (await NativePaymentScopeAsync(startConfig, _remoteCommandLifetime.Token) is { } staleScope
                            && await NativeSessions.GuestPlanAsync(staleScope, _remoteCommandLifetime.Token) is { ServerHash: null } stalePlan)
                            await NativeSessions.DiscardGuestDraftAsync(staleScope, stalePlan.DescriptorId, _remoteCommandLifetime.Token);
                    }
                    catch (InvalidOperationException) { }
                    // The plan is cleared so the next attempt chooses again; errors from the
                    // discard step are swallowed, so the stale handling still runs.
                    _nativeGuestPlan = null;
                    stale = new StaleGuestPreparationException(startConfig, exception);
                }
                catch (OperationCanceledException) when (_remoteCommandLifetime.IsCancellationRequested)
                {
                }
                catch (OperationCanceledException)
                {
                    // A cancellation not caused by the remote command lifetime resets to idle,
                    // unless the config or epoch changed, in which case the newer state owns the
                    // UI.
                    if (!ReferenceEquals(startConfig, _config) || startEpoch != EnrollmentStateStore.CurrentUnpairEpoch)
                        return;
                    _session.Reset();
                    _suppressCameraPreview = false;
                    SetGuestPhase(GuestPhase.Idle, 0, null);
                    RefreshSessionUi();
                }
                catch (Exception exception)
                {
                    // Errors from an outdated start, or during a pending server unpair, are
                    // dropped without touching the UI.
                    if (!ReferenceEquals(startConfig, _config) || startEpoch != EnrollmentStateStore.CurrentUnpairEpoch || ServerUnpairPending)
                        return;
                    // Fail then Reset moves the session state machine back to a startable state.
                    _session.Fail();
                    _session.Reset();
                    _suppressCameraPreview = false;
                    SessionTitleText.Text = "Even geduld";
                    var apiError = exception as DeviceApiException;
                    AppendRuntimeLog("Sessiestart: " + exception.GetType().Name + " · " + exception.Message + (apiError == null ? "" : " · API-response: " + apiError.ResponseBody));

                    // In a QR flow with no session yet, transient failures (listed messages,
                    // network errors, 5xx, 408, 429) mean waiting for the QR payment instead of
                    // showing an error; a 503 waits, a 409 does not.
                    var waitForQr = qrGate && _nativeSession == null
                        && (exception is InvalidOperationException { Message: "previous_session_sync_pending" or "session-active" or "booth-not-ready" or "on-hold" }
                            || exception is HttpRequestException
                            || exception is DeviceApiException { StatusCode: >= 500 or 408 or 429 });
                    // Without a QR intent the wait is only logged and the screen returns to idle;
                    // with one, the guest sees a waiting note and the welcome stays held.
                    if (waitForQr)
                    {
                        if (_nativeQrIntent == null)
                        {
                            LogWalkUpQrWait(exception.Message);
                            SetGuestPhase(GuestPhase.Idle, 0, null);
                        }
                        else
                        {
                            NativeQrStatusText.Text = "Even geduld. Je sessie wordt klaargezet.";
                            HoldWelcomeForPayment(true);
                        }
                        return;
                    }

                    // Picks text by API status; non-API errors get the generic retry message.
                    RuntimeDescriptionText.Text = apiError?.StatusCode switch
                    {
                        409 => "De booth is nog niet klaar voor een nieuwe sessie. Vraag de beheerder om hulp.",
                        503 => "De booth is tijdelijk niet beschikbaar. Probeer het straks opnieuw.",
                        _ => "Het starten is niet gelukt. Probeer het opnieuw of vraag om hulp."
                    };
                    // A blocked payment gate in a QR flow replaces the title and text with a
                    // payment-unavailable message.
                    if (qrGate && _nativeSession == null && exception.Message.StartsWith("payment_gate_blocked", StringComparison.Ordinal))
                    {
                        SessionTitleText.Text = "Betaling tijdelijk niet beschikbaar";
                        RuntimeDescriptionText.Text = "Tik op Opnieuw. Vraag de beheerder om hulp als het probleem blijft.";
                    }
                    SessionStateText.Text = "Fout";
                    StartSessionButton.Visibility = Visibility.Visible;
                    StartSessionButton.Content = "Opnieuw";
                    // Retry is only enabled when a session can start and the camera is ready.
                    StartSessionButton.IsEnabled = CanStartSession && _cameraReady;
                    SetGuestPhase(GuestPhase.Error, 0, null);
                }

                // A stale plan is only retried while the pairing epoch is unchanged and no unpair
                // is pending.
                if (stale != null)
                {
                    if (startEpoch != EnrollmentStateStore.CurrentUnpairEpoch || ServerUnpairPending)
                        return;
                    var retryMode = _activeMode;
                    // The QR refresh variant applies only to manual starts that allow config retry
                    // and whose rejected config is unpaid.
                    var qr = allowConfigRetry && !automatic && stale.RejectedConfig.Experience is { } rejected && !rejected.Payment.Paid;
                    // Retries once with the refreshed config, only when the refresh succeeded, no
                    // Cash2 lock applies and the start mode is still the same.
                    if (await RefreshRejectedGuestConfigAsync(stale.RejectedConfig, startEpoch, qr) && !Cash2GuestLocked && ResolveStartMode() == retryMode)
                    {
                        await StartNativeSessionAsync(false, false);
                        return;
                    }
                    // Otherwise the booth returns to idle, unless it was cancelled, unpaired or a
                    // service menu is open.
                    if (_remoteCommandLifetime.IsCancellationRequested || startEpoch != EnrollmentStateStore.CurrentUnpairEpoch || ServerUnpairPending || ServiceMenuOpenAnywhere)
                        return;
                    SetGuestPhase(GuestPhase.Idle, 0, null);
                    RefreshSessionUi();
                }
            }
            finally
            {
                // Runs on every exit path, including early returns inside the try.
                _nativeStarting = false;
                ApplyCash2GuestLock();
                KickPendingGuestConfigWhenIdle();
                // The walk-up QR is only prepared when the start ended idle; the call is not
                // awaited.
                if (_guestPhase == GuestPhase.Idle)
                    PrepareWalkUpQrAsync();
            }
        }
    }
}
