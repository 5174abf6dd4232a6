/*
 * Records a guest video message, plays it back for review, and runs the background upload path for
 * captured media. Recording saves a motion plan first, counts down, builds frame and audio sources
 * from the smoke factory or the camera and microphone, and may wrap them with virtual-background
 * and filter transforms. It then probes the MP4, saves the plan again and takes a cover photo.
 * Review playback uses a generation counter so that a newer preview stops older play loops.
 * Uploading runs one background loop that backs off and can be woken early, and it checks outbox
 * items against the server before they are staged or committed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CydaTro.Core.Looks;
using CydaTro.Core.Media;
using CydaTro.Core.Sessions;
using CydaTro.Core.Sync;
using CydaTro.Core.Templates;
using CydaTro.Hardware.Media;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow
{
    // === Guest lifecycle, live camera and review ===

    private async Task CaptureTestimonialAsync(DeviceExperiencePackage? experience, CancellationToken ct)
    {
        // Throws before anything is saved or shown when there is no native session to own the
        // recording.
        var owner = _nativeSession ?? throw new InvalidOperationException("Opname-eigenaar ontbreekt.");
        SetVirtualPreviewShot(0);
        var seconds = TestimonialSeconds;
        var plan = new MotionCapturePlan
        {
            SessionId = owner.SessionId,
            Mode = TestimonialPolicyMode,
            Round = _nativeRetakes,
            ConfigFingerprint = _config.ConfigFingerprint ?? "",
            DesiredVersion = _config.DesiredVersion,
            CreatedAt = DateTimeOffset.UtcNow
        };
        // The plan is saved before recording starts, with no state set, and is saved again later
        // as "recorded" and then "encoded", so the store reflects how far the capture got.
        MotionPlans.Save(plan);
        SessionStateText.Text = "Videoboodschap";
        // Counts down from GetCountdownSeconds to 1, one second per step. A value of 0 or less
        // skips the countdown, and cancelling ct throws out of Task.Delay.
        for (var count = GetCountdownSeconds(); count >= 1; count--)
        {
            SessionTitleText.Text = count.ToString();
            RuntimeDescriptionText.Text = "Vertel je verhaal! Kijk in de camera en praat duidelijk.";
            SetGuestPhase(GuestPhase.Countdown, count, "");
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
        // Marks the session as capturing only after the countdown; CaptureCompleted near the end
        // closes the capture.
        _session.BeginCapture();
        SessionTitleText.Text = "Opname loopt";
        RuntimeDescriptionText.Text = "Vertel je verhaal!";
        SessionStateText.Text = "Opname";
        SetGuestPhase(GuestPhase.Recording, seconds, "");

        // Stays null on the smoke path, so the finally block below disposes a microphone only when
        // one was opened.
        MediaFoundationMicrophone? mic = null;
        ITestimonialSources sources;
        var rotation = CurrentCameraSettings.MountRotation;
        var mirror = experience?.Session.MirrorSaved ?? false;
        // A smoke factory replaces both camera and microphone, so neither the video size check nor
        // microphone opening runs.
        if (_nativeSmokeTestimonial is { } smoke)
        {
            sources = smoke();
        }
        else
        {
            var (width, height) = _cameraService.VideoSize(TestimonialMaxWidth, rotation);
            // Rejects a camera that reports less than 16 pixels in either dimension before the
            // microphone is opened.
            if (width < 16 || height < 16)
                throw new InvalidOperationException("De camera levert nu geen videobeeld. Je tegoed blijft bewaard.");
            // Open returns null and reports an error text on failure; when that text is null, a
            // fallback message is used.
            mic = MediaFoundationMicrophone.Open(out var micError, CurrentCameraSettings.MicrophoneId)
                ?? throw new InvalidOperationException((micError ?? "Geen microfoon") + ". Je tegoed blijft bewaard.");
            sources = new CameraMicrophoneSources(_cameraService, mic, width, height, rotation, mirror);
        }

        var path = Path.ChangeExtension(CreateCapturePath(), ".mp4");
        TestimonialRecordResult result;
        try
        {
            try
            {
                // The frame size is read again here. On the smoke path it comes from the sources
                // themselves, so the transforms and the recorder agree with the frames actually
                // produced.
                int vw, vh;
                if (sources is SmokeTestimonialSources smokeSources)
                {
                    vw = smokeSources.Width;
                    vh = smokeSources.Height;
                }
                else
                {
                    (vw, vh) = _cameraService.VideoSize(TestimonialMaxWidth, rotation);
                }

                var virtualSession = _vbSession;
                if (virtualSession is not null)
                {
                    // The background is scaled to cover vw×vh once, using shot 0, and reused for
                    // every frame.
                    var background = CoverBgra(VbBackgroundFor(virtualSession, 0).Image, vw, vh);
                    sources = new TransformingTestimonialSources(sources, frame =>
                    {
                        // Each frame must be exactly vw*vh*4 bytes; for 1280x720 that is
                        // 3,686,400. checked makes an overflowing product throw instead of
                        // wrapping, and any other length throws IOException.
                        if (frame.Length != checked(vw * vh * 4)) throw new IOException("video_frame_dimensions");
                        // The segmenter output is turned into a per-pixel alpha mask using the
                        // guest's mask adjustment and edge refinement, then the person is
                        // composited over the background.
                        var mask = PersonMask.AlphaAt(
                            virtualSession.Snapshot.Segmenter.Run(PersonMask.BuildInput(frame, vw, vh, false), false),
                            vw, vh, virtualSession.Choice.MaskAdjust, virtualSession.Choice.EdgeRefine);
                        return PersonMask.Composite(frame, background, mask, vw, vh);
                    });
                }

                // This wrapper is built around the virtual-background wrapper when both are
                // active. A missing guest plan or selection filter counts as "none".
                var filter = _nativeGuestPlan?.Selection.Filter ?? "none";
                if (filter != "none")
                {
                    sources = new TransformingTestimonialSources(sources, frame =>
                    {
                        // Copies the frame, so PhotoFilters.Apply mutates the copy and not the
                        // buffer handed in by the inner source.
                        var filtered = frame.ToArray();
                        PhotoFilters.Apply(filtered, filter);
                        return filtered;
                    });
                }

                // The progress callback is marshalled to the UI thread and updates the countdown
                // only while still in the Recording phase, so a late callback cannot overwrite a
                // later phase.
                result = await TestimonialRecorder.RecordAsync(path, vw, vh, TestimonialFps, sources, TimeSpan.FromSeconds(seconds),
                    left => Dispatcher.InvokeAsync(() =>
                    {
                        if (_guestPhase == GuestPhase.Recording) SetGuestPhase(GuestPhase.Recording, left, "");
                    }),
                    ct);
            }
            catch (IOException exc) when (exc.Message is "no_audio" or "audio_gap" or "audio_overrun")
            {
                // Recorder audio failures become a guest-facing message. IOExceptions with other
                // messages are not caught here and propagate unchanged.
                throw new InvalidOperationException("Het geluid van de microfoon kwam niet volledig binnen. Je tegoed blijft bewaard; probeer het opnieuw.");
            }
            catch (IOException exc) when (exc.Message is "video_overrun" or "no_video_frames")
            {
                throw new InvalidOperationException("Het camerabeeld kon niet volledig worden opgenomen. Je tegoed blijft bewaard; probeer het opnieuw.");
            }
            catch (IOException exc) when (exc.Message == "video_transform_failed")
            {
                // Unlike the other mappings, this keeps the original exception as the inner
                // exception.
                throw new InvalidOperationException("De virtuele achtergrond kon niet volledig worden verwerkt. Je opname en tegoed blijven herstelbaar; er wordt geen onbewerkt resultaat getoond.", exc);
            }
        }
        finally
        {
            // Runs whether recording succeeded or threw, so the microphone is released on every
            // path out.
            mic?.Dispose();
        }

        // Reads the whole file back and asks Mp4Probe for a refusal reason using 0.5 as its
        // threshold; any non-null reason rejects the recording.
        var refusal = Mp4Probe.TestimonialRefusal(Mp4Probe.Read(await File.ReadAllBytesAsync(path, ct)), 0.5);
        if (refusal != null)
            throw new InvalidOperationException("De videoboodschap kon niet goed worden opgeslagen (" + refusal + "). Je tegoed blijft bewaard.");
        // Produces a new plan record holding the file's path, size and SHA-256, taken after the
        // probe accepted the file.
        plan = plan with
        {
            State = "recorded",
            FilePath = path,
            FileBytes = new FileInfo(path).Length,
            FileSha256 = MotionCapturePlanStore.Sha256(path)
        };
        MotionPlans.Save(plan);
        // Dropped frames only produce a log line; the recording is still kept.
        if (result.DroppedVideoFrames > 0)
            AppendRuntimeLog($"Videoboodschap: {result.DroppedVideoFrames} camerabeelden overgeslagen (geheugenbuffer vol); tijdlijn blijft echt.");

        SessionTitleText.Text = "Even een foto voor de voorkant";
        // The cover photo goes through the native controller using two delegates: one captures to
        // a target path, the other validates the result by loading it off the UI thread and
        // requiring nonzero dimensions.
        var cover = await (await NativeControllerAsync()).CaptureAsync(owner, 0, _nativeRetakes, CreateCapturePath(),
            async (target, token) =>
            {
                if (_nativeSmokeCamera != null) return await _nativeSmokeCamera(target, token);
                var shot = await CaptureSessionPhotoAsync(target, 1, token, null, true);
                // A failed or pathless shot becomes an IOException carrying the shot's own
                // message.
                if (shot.Success && shot.FilePath is { Length: > 0 } file) return file;
                throw new IOException(shot.Message);
            },
            (target, token) => Task.Run(() =>
            {
                var image = LoadBitmapFromFile(target, 0);
                return image.PixelWidth > 0 && image.PixelHeight > 0;
            }, token),
            ct);
        // Adds the cover to the session's photos and capture times, so the video session also
        // carries a still image.
        _currentSessionPhotos.Add(cover.Path);
        _nativeCaptureTimes.Add(new CaptureTime(cover.CaptureId, cover.CapturedAt));
        // Saves an "encoded" copy derived from the "recorded" plan, so path, size and hash are
        // kept.
        MotionPlans.Save(plan with { State = "encoded" });
        _lastAnimationPath = path;
        AppendRuntimeLog($"Videoboodschap: {result.VideoFrames} beelden {result.Width}x{result.Height}, {result.AudioSamples} geluidssamples ({result.AudioDevice}), {result.Seconds:0.0} s, {new FileInfo(path).Length} bytes.");
        _session.CaptureCompleted();
        SessionTitleText.Text = "Videoboodschap opgenomen";
        RuntimeDescriptionText.Text = "Even terugkijken...";
        SetGuestPhase(GuestPhase.Preview, 0, null);
    }

    private void StartVideoPreview(string path)
    {
        // Stopping first bumps the generation, so the value passed below is the new one and any
        // earlier play loop sees a mismatch and quits.
        StopVideoPreview();
        _reviewVideoPath = path;
        EnsureGuestLayers();
        // Uses the design stage's player when that stage is active and has one; otherwise the
        // native review player.
        var player = DesignStageActive && _stageVideo is not null ? _stageVideo : NativeReviewVideo;
        player.Visibility = Visibility.Visible;
        // Fire-and-forget: PlayReviewVideoAsync catches and logs its own failures.
        _ = PlayReviewVideoAsync(player, new Uri(path, UriKind.Absolute), _reviewVideoGeneration);
    }

    private async Task PlayReviewVideoAsync(MediaElement player, Uri source, int generation)
    {
        var ct = _remoteCommandLifetime.Token;
        Exception? playbackError = null;
        // The loop continues only while this call's generation is still current and the window
        // lifetime has not been cancelled.
        bool Current() => generation == _reviewVideoGeneration && !ct.IsCancellationRequested;
        // The handler only records the error; the polling loop below reacts to it.
        void OnMediaFailed(object? sender, ExceptionRoutedEventArgs e) => playbackError = e.ErrorException;

        player.MediaFailed += OnMediaFailed;
        try
        {
            // Makes two start attempts before falling back to the unavailable message.
            for (var attempt = 1; attempt <= 2; attempt++)
            {
                // Yields at Background priority so pending layout and visibility changes are
                // applied before the source is set.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background, ct);
                if (!Current()) return;
                playbackError = null;
                player.IsMuted = false;
                player.Volume = 1;
                player.Source = source;
                player.Play();
                var elapsed = Stopwatch.StartNew();
                // Polls every 80 ms until playback starts, an error arrives, the generation
                // changes or ReviewVideoStartTimeout passes.
                while (Current() && playbackError == null && elapsed.Elapsed < ReviewVideoStartTimeout)
                {
                    // Playback counts as started only when the player is visible, has both audio
                    // and video, and its position has moved past zero. A file without an audio
                    // track therefore never counts as started.
                    if (player.IsVisible && player.HasAudio && player.HasVideo && player.Position > TimeSpan.Zero) return;
                    await Task.Delay(80, ct);
                }
                if (!Current()) return;
                AppendRuntimeLog($"Videovoorbeeld startte niet (poging {attempt}): {playbackError?.GetType().Name ?? "geen afspeelvoortgang"}.");
                // Closes the player before the next attempt, so the source is set again from
                // scratch.
                CloseReviewVideo(player);
            }
            ShowReviewVideoUnavailable();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception exc)
        {
            // Errors from a superseded generation are dropped silently.
            if (!Current()) return;
            AppendRuntimeLog("Videovoorbeeld: " + exc.GetType().Name);
            ShowReviewVideoUnavailable();
        }
        finally
        {
            // Unsubscribes even on early returns, so this call's handler does not outlive it.
            player.MediaFailed -= OnMediaFailed;
        }
    }

    private void ShowReviewVideoUnavailable()
    {
        // Stopping also bumps the generation, which ends any play loop still running.
        StopVideoPreview();
        RuntimeDescriptionText.Text = GuestStartupText(
            "Het voorbeeld speelt niet af. Je kunt je video bewaren of opnieuw opnemen.",
            "The preview can't play. You can keep your video or record it again.",
            "Die Vorschau kann nicht abgespielt werden. Du kannst dein Video speichern oder neu aufnehmen.",
            "L’aperçu ne se lance pas. Vous pouvez garder votre vidéo ou la refaire.");
        UpdateGuestStage();
    }

    private static void CloseReviewVideo(MediaElement player)
    {
        // A player with no source is left alone, so Close is skipped for a player that never
        // loaded anything.
        if (player.Source is null) return;
        player.Close();
        player.Source = null;
    }

    private void StopVideoPreview()
    {
        // Incrementing the generation invalidates every play loop started before this call.
        _reviewVideoGeneration++;
        _reviewVideoPath = null;
        // Both players are closed and collapsed; the stage player may not exist yet.
        foreach (var player in new[] { _stageVideo, NativeReviewVideo })
        {
            if (player is null) continue;
            CloseReviewVideo(player);
            player.Visibility = Visibility.Collapsed;
        }
    }

    private MediaElement CreateStageVideo()
    {
        // Manual loading means playback starts only through explicit Play calls, and unloading
        // closes the media.
        var video = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        // Shares the native player's end handler, so stage playback loops the same way.
        video.MediaEnded += NativeReviewVideo_MediaEnded;
        return video;
    }

    private void NativeReviewVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Restarts only in the Review phase and only for the player showing the current review
        // file, compared by LocalPath.
        if (_guestPhase != GuestPhase.Review || _reviewVideoPath == null) return;
        if (sender is not MediaElement player || player.Source?.LocalPath != _reviewVideoPath) return;
        player.Position = TimeSpan.Zero;
        player.Play();
    }

    private async Task WaitForAssignedWelcomeAsync(string prefix, Action<string, bool, object> check)
    {
        // Polls the guest stage every 50 ms for at most 5 seconds, then reports whether the
        // welcome is ready and the design stage is active, together with diagnostic values.
        var wait = Stopwatch.StartNew();
        while (!GuestWelcomeReady && wait.Elapsed < TimeSpan.FromSeconds(5))
        {
            UpdateGuestStage();
            await Task.Delay(50);
        }
        check(prefix + "_assigned_welcome_ready", GuestWelcomeReady && DesignStageActive, new
        {
            hasWelcome = _designSet?.Welcome is not null,
            loading = GuestWelcomeLoading,
            missing = _missingDesignAssets,
            state = _guestStartupState.ToString(),
            waitedMs = wait.ElapsedMilliseconds
        });
    }

    private void EnsureUploadLoop()
    {
        // The atomic exchange lets only the first caller start the loop; later calls return at
        // once.
        if (Interlocked.Exchange(ref _uploadLoopStarted, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            // Wait between passes: 30 seconds normally, doubling after failed passes.
            var idle = TimeSpan.FromSeconds(30);
            // MinValue makes the first pass retry parked items immediately.
            var lastAutoRetry = DateTimeOffset.MinValue;
            while (!_remoteCommandLifetime.IsCancellationRequested)
            {
                try
                {
                    var (outbox, _, worker) = await UploaderAsync();
                    // Parked items are offered again at most once every 5 minutes.
                    if (DateTimeOffset.UtcNow - lastAutoRetry >= TimeSpan.FromMinutes(5))
                    {
                        lastAutoRetry = DateTimeOffset.UtcNow;
                        var paused = await outbox.RetryParkedAutomaticallyAsync(lastAutoRetry, _remoteCommandLifetime.Token);
                        if (paused > 0) AppendRuntimeLog($"Upload: {paused} apart gezet item(s) automatisch opnieuw aangeboden.");
                    }
                    var result = await worker.RunPassAsync(NetworkInterface.GetIsNetworkAvailable(), _remoteCommandLifetime.Token);
                    // Backoff doubles on any failure, capped at 300 s: 30, 60, 120, 240, 300. A
                    // pass with no failures resets it to 30.
                    idle = result.Failed > 0
                        ? TimeSpan.FromSeconds(Math.Min(300, idle.TotalSeconds * 2))
                        : TimeSpan.FromSeconds(30);
                    if (result.Failed > 0) AppendRuntimeLog($"Upload: {result.Sent} verzonden, {result.Failed} mislukt ({worker.LastError}).");
                }
                catch (OperationCanceledException) { break; }
                catch (Exception exc) { AppendRuntimeLog("Upload-lus: " + exc.GetType().Name); }
                // Waits for a kick or for the idle period; a kick cuts the wait short.
                // Cancellation ends the loop.
                try { await _uploadKick.WaitAsync(idle, _remoteCommandLifetime.Token); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    private void KickUploader()
    {
        // Starts the loop first so a released kick always has a consumer.
        EnsureUploadLoop();
        try { _uploadKick.Release(); }
        catch (SemaphoreFullException) { } // item already queued to run
    }

    private async Task<(OutboxStore Outbox, MediaHandoffStore Handoff, MediaUploadWorker Worker)> UploaderAsync()
    {
        // One pipeline serves every caller (EnsureUploadPipelineAsync builds it once); each call
        // still reconciles the outbox, on every loop pass and on every media put or commit.
        var pipeline = await EnsureUploadPipelineAsync().ConfigureAwait(false);
        await pipeline.Outbox.ReconcileAsync(_remoteCommandLifetime.Token).ConfigureAwait(false);
        return pipeline;
    }

    private async Task<bool> ReconcileRemoteItemAsync(
        LeasedItem leased, OutboxStore outbox, LocalDatabase db,
        CydaTroMediaApiClient transport, CancellationToken cancellationToken)
    {
        // The using disposes the pooled JSON document when the method returns.
        using var document = System.Text.Json.JsonDocument.Parse(leased.PayloadJson);
        var root = document.RootElement;
        // Reads the owner from the payload only when it is a JSON object. Otherwise the owner is
        // looked up below from the session store.
        var owner = root.TryGetProperty("owner", out var ownerElement) &&
            ownerElement.ValueKind == System.Text.Json.JsonValueKind.Object
            ? System.Text.Json.JsonSerializer.Deserialize<MediaUploadOwner>(ownerElement, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            : null;
        // Session payloads carry "session", media payloads "media" (MediaHandoffStore's names); a
        // present element without sessionId throws, and the worker counts that attempt as failed.
        var sessionId = root.TryGetProperty("session", out var compact) ? compact.GetProperty("sessionId").GetString()
            : root.TryGetProperty("media", out var itemElement) ? itemElement.GetProperty("sessionId").GetString() : null;
        // Falls back to the stored upload owner for the session; with no session id, the owner
        // stays null.
        owner ??= sessionId is null ? null
            : await new NativeSessionStore(db).UploadOwnerAsync(sessionId, cancellationToken);
        var enrollment = await new EnrollmentStateStore(db).LoadAsync(cancellationToken);
        // Returns false while an unpair is pending or the device is not fully enrolled with
        // tenant, device and enrollment ids.
        if (ServerUnpairPending || enrollment?.Status != "enrolled" ||
            string.IsNullOrWhiteSpace(enrollment.TenantId) ||
            string.IsNullOrWhiteSpace(enrollment.DeviceId) ||
            string.IsNullOrWhiteSpace(enrollment.EnrollmentId))
        {
            return false;
        }
        // Items with no recorded owner or a different owner return false here; only items whose
        // owner matches the current enrollment are checked against the server.
        if (owner is null || enrollment.TenantId != owner.TenantId ||
            enrollment.DeviceId != owner.DeviceId || enrollment.EnrollmentId != owner.EnrollmentId)
        {
            return false;
        }
        // The "v" field selects the payload schema; a missing field yields null and ends at the
        // final false.
        var schema = root.TryGetProperty("v", out var value) ? value.GetString() : null;
        // A session item counts as reconciled only when the server's status for the session
        // matches the local payload.
        if (leased.Item.Kind == OutboxItemKind.Session && schema == "session-v1")
        {
            var session = System.Text.Json.JsonSerializer.Deserialize<SessionPayload>(root.GetProperty("session"), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            var status = await transport.SessionStatusAsync(session.SessionId, cancellationToken);
            return status.Matches(session);
        }
        if (leased.Item.Kind == OutboxItemKind.Media && schema == "media-v1")
        {
            var item = System.Text.Json.JsonSerializer.Deserialize<MediaItemPayload>(root.GetProperty("media"), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            // The remote key is built from session, role and index, the same inputs
            // MediaHandoffRules uses for the item key.
            var key = MediaHandoffRules.ItemKey(item.SessionId, item.Role, item.Index);
            var remote = await transport.StatusAsync(key, cancellationToken);
            // Media the server has not fully received is never treated as reconciled.
            if (!remote.Complete) return false;
            var hasStrip = await outbox.SessionHasStripAsync(item.SessionId, cancellationToken);
            // Whether this item should be primary depends on its role and on whether the session
            // has a strip in the outbox.
            var intendedPrimary = MediaHandoffRules.IsPrimary(item.Role, hasStrip);
            // Reconciled only when the server receipt shows no mismatch against the key, item,
            // cloud role and intended primary flag.
            return UploadReceiptRules.Mismatch(remote.Receipt, key, item,
                MediaHandoffRules.CloudRole(item.Role), intendedPrimary) is null;
        }
        return false;
    }

    private async Task<object> MediaPutForOnlineAsync(JsonElement p)
    {
        // An unknown role is rejected before the payload is decoded.
        var role = MediaHandoffRules.ParseRole(Text(p, "role"));
        if (role is null) return new { ok = false, error = "invalid_role" };
        var encoded = Text(p, "dataBase64");
        // The size limit applies to the base64 text before decoding, so oversized input is refused
        // without allocating the decoded bytes.
        if (encoded is null || encoded.Length > 67_108_872) return new { ok = false, error = "file_too_large" };
        byte[] bytes;
        try { bytes = Convert.FromBase64String(encoded); }
        catch (FormatException) { return new { ok = false, error = "invalid_data" }; }
        // The index is optional; a number that does not fit in Int32 makes GetInt32 throw.
        var indexElement = p.TryGetProperty("index", out var idx) && idx.ValueKind == JsonValueKind.Number ? idx.GetInt32() : (int?)null;
        // UploaderAsync reconciles the outbox on every put before staging.
        var handoff = (await UploaderAsync()).Handoff;
        var result = await handoff.StageAsync(Text(p, "sessionId"), role.Value, indexElement, Text(p, "contentType"),
            bytes, Text(p, "sha256"), Bool(p, "rehearsal"), _remoteCommandLifetime.Token);
        return new { ok = result.Ok, error = result.Error, duplicate = result.Duplicate };
    }

    private async Task<object> MediaCommitForOnlineAsync(JsonElement p)
    {
        var sessionId = Text(p, "sessionId") ?? "";
        var items = new List<HandoffItemRef>();
        // At most 17 items are read and any beyond are ignored; a single invalid role rejects the
        // whole commit.
        if (p.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var element in arr.EnumerateArray().Take(17))
            {
                var role = MediaHandoffRules.ParseRole(Text(element, "role"));
                if (role is null) return new { ok = false, error = "invalid_role" };
                var index = element.TryGetProperty("index", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt32() : (int?)null;
                // A missing or non-integer byte count is recorded as 0.
                var size = element.TryGetProperty("bytes", out var b) && b.TryGetInt64(out var n) ? n : 0;
                items.Add(new HandoffItemRef(role.Value, index, Text(element, "contentType") ?? "", size, Text(element, "sha256") ?? ""));
            }
        // photoCount defaults to the number of Original items, and retakes defaults to 0.
        var session = new SessionPayload(
            sessionId,
            Text(p, "startedAt"),
            Text(p, "completedAt"),
            Int(p, "photoCount") ?? items.Count(i => i.Role == MediaRole.Original),
            Int(p, "retakes") ?? 0,
            Text(p, "templateId"), Text(p, "templateName"), Int(p, "templateVersion"),
            Text(p, "styleId"), Text(p, "styleName"), Text(p, "styleVersion"), Text(p, "kind"))
        {
            CaptureTimes = p.TryGetProperty("captureTimes", out var c) && c.ValueKind == JsonValueKind.Array
                ? System.Text.Json.JsonSerializer.Deserialize<List<CaptureTime>>(c.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web))
                : null,
            CaptureTimeZone = Text(p, "captureTimeZone")
        };
        var handoff = (await UploaderAsync()).Handoff;
        // Takes a snapshot of the current enrollment; the commit is refused unless the status is
        // enrolled and the tenant, device and enrollment ids are all non-empty.
        var snapshot = await ConfigRequestOwner.CaptureAsync(NativeDatabase, _remoteCommandLifetime.Token);
        if (snapshot.Status != "enrolled" || snapshot.Tenant is not { Length: > 0 } tenant ||
            snapshot.Device is not { Length: > 0 } device || snapshot.Enrollment is not { Length: > 0 } enrollment)
        {
            return new { ok = false, error = "media_owner_unavailable" };
        }
        // The snapshot is verified against the database before the commit uses its ids as the
        // owner.
        await snapshot.VerifyAsync(NativeDatabase, true, _remoteCommandLifetime.Token);
        // Passing the owner lets ReconcileRemoteItemAsync later match the item against the current
        // enrollment.
        var result = await handoff.CommitAsync(session, items, Text(p, "shareCode"), Bool(p, "rehearsal"),
            _remoteCommandLifetime.Token, null, new MediaUploadOwner(tenant, device, enrollment));
        if (result.Ok)
        {
            // Only a successful commit wakes the uploader and starts background archiving and
            // capture-info publishing; the event name falls back to the template name.
            KickUploader();
            ArchiveSessionInBackground(handoff, session, items, Text(p, "eventName") ?? session.TemplateName);
            PublishCaptureInfoInBackground(handoff, session.SessionId, items);
        }
        return new { ok = result.Ok, error = result.Error, added = result.Added, duplicate = result.Duplicate };
    }
}
