/*
 * Records a short motion clip in the booth, encodes it to a GIF, takes one still for the print,
 * and keeps a saved plan so a restart can recover or abandon an unfinished recording.
 * CaptureMotionAsync saves the plan before the countdown and saves it again as "encoded", with
 * file size, SHA-256 and frame timestamps, once the GIF and the still exist.
 * TryResumeMotionPlanAsync reads that plan after a restart and either restores the round, rebuilds
 * its still from a decoded frame, or marks it interrupted and raises the retake count. The
 * remaining methods play GIFs through DispatcherTimers, build an optional GIF from photo-mode
 * stills, and clear this state.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using CydaTro.Core.Motion;
using CydaTro.Core.Templates;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// Runs the whole motion round on the UI thread and hands only the GIF encoding to the thread
    /// pool; cancellation through ct can stop it at any await.
    /// </summary>
    private async Task CaptureMotionAsync(string mode, DeviceExperiencePackage? experience, CancellationToken ct)
    {
        // Without an experience package the default session settings supply MotionSeconds,
        // SlomoFactor and MirrorSaved.
        var session = experience?.Session ?? new DeviceExperienceSession();
        var label = MotionLabel(mode);
        var owner = _nativeSession ?? throw new InvalidOperationException("Opname-eigenaar ontbreekt.");
        SetVirtualPreviewShot(0);
        // Saved before the countdown, so a restart during recording still finds a plan;
        // TryResumeMotionPlanAsync compares its Round and ConfigFingerprint against the current
        // values.
        var plan = new MotionCapturePlan
        {
            SessionId = owner.SessionId, Mode = mode, Round = _nativeRetakes,
            ConfigFingerprint = _config.ConfigFingerprint ?? "", DesiredVersion = _config.DesiredVersion,
            CreatedAt = DateTimeOffset.UtcNow
        };
        MotionPlans.Save(plan);
        SessionStateText.Text = label;
        // Counts down one second per pass, for example 3, 2, 1; a value below 1 skips the
        // countdown entirely.
        var count = GetCountdownSeconds();
        while (count >= 1)
        {
            SessionTitleText.Text = count.ToString();
            RuntimeDescriptionText.Text = $"{label} straks. Kijk in de camera.";
            SetGuestPhase(GuestPhase.Countdown, count, "");
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
            count--;
        }
        _session.BeginCapture();
        SessionTitleText.Text = "Opname loopt";
        RuntimeDescriptionText.Text = mode == "boomerang" ? "Beweeg heen en weer." : "Beweeg maar!";
        SessionStateText.Text = "Opname";
        // The first recording display rounds MotionSeconds up with a floor of 1, so 2.5 seconds
        // shows 3; it is replaced a few lines below once the recipe is known.
        SetGuestPhase(GuestPhase.Recording, Math.Max(1, (int)Math.Ceiling(session.MotionSeconds)), "");
        // Mirror and rotation are read once here so that the GIF and the print still are both
        // produced with the same orientation.
        var mirror = session.MirrorSaved;
        var rotation = CurrentCameraSettings.MountRotation;
        var motionConfig = _config;
        var motionEpoch = EnrollmentStateStore.CurrentUnpairEpoch;
        // Slow motion reuses an already admitted fps if one exists and otherwise probes the
        // camera; other modes pass null.
        double? admittedFps = mode == "slomo" ? _admittedSlomoFps ?? await ProbeSlomoFpsAsync(ct) : null;
        // Cleared right away so an admitted rate is used for one recording only.
        _admittedSlomoFps = null;
        MotionRecipe recipe;
        try
        {
            recipe = MotionRecipes.For(mode, session.MotionSeconds, session.SlomoFactor, admittedFps);
        }
        catch (MotionRecipeException recipeError)
        {
            // Recipe errors reach the guest as text from MotionReason, with the admitted fps
            // filled in.
            throw new InvalidOperationException(MotionReason(recipeError.Code, admittedFps));
        }
        // Estimated recording time in seconds, with the interval floored at 1 ms: 30 frames at 100
        // ms give 3, while 120 frames at 0 ms give 0.12, which rounds up to 1.
        var remaining = (int)Math.Ceiling(recipe.Frames * Math.Max(recipe.IntervalMs, 1.0) / 1000);
        var tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        tick.Tick += (_, _) =>
        {
            // Each tick lowers the count by one but never below 0, and the display never shows
            // less than 1.
            remaining = Math.Max(0, remaining - 1);
            SetGuestPhase(GuestPhase.Recording, Math.Max(1, remaining));
        };
        SetGuestPhase(GuestPhase.Recording, Math.Max(1, remaining), "");
        tick.Start();
        MotionRecording recording;
        try
        {
            // Slow motion passes an interval of 0, so frames are requested without spacing; the
            // last argument is the same duration estimate used for the countdown above.
            recording = await CaptureMotionFramesAsync(recipe.Frames,
                mode == "slomo" ? 0 : recipe.IntervalMs,
                recipe.Frames * Math.Max(recipe.IntervalMs, 1.0) / 1000, ct);
        }
        finally
        {
            // Runs even when capture fails or is cancelled, so the timer never keeps ticking and
            // camera telemetry is always refreshed.
            tick.Stop();
            PublishCameraTelemetry();
            RefreshVirtualPreviewContext();
        }
        // A usable recording needs at least two frames that are not all identical.
        if (recording.Frames.Count < 2 || !recording.Distinct)
            throw new InvalidOperationException(MotionReason("no_frames", recording.CapturedFps));
        // Written as a negated comparison, so any fps for which ">= 50" is false is rejected.
        if (mode == "slomo" && !(recording.CapturedFps >= 50))
            throw new InvalidOperationException(MotionReason("slomo_captured_fps_too_low", recording.CapturedFps));
        var playback = MotionRecipes.Playback(recipe, recording.CapturedFps, session.SlomoFactor, mode == "slomo");
        var order = MotionRecipes.Order(recording.Frames.Count, recipe.PingPong);
        var filter = _nativeGuestPlan?.Selection.Filter ?? "none";
        // Encoding runs off the UI thread at 1080 using the playback order and delay just
        // computed, plus the filter taken from the guest plan ("none" if there is no plan).
        var gif = await Task.Run(() =>
        {
            var renderer = new MotionGifRenderer(1080);
            return renderer.Encode(recording.Frames.Select(f => new MotionFrameImage(f.Bgra, f.Width, f.Height)).ToList(), ref ct, order,
                playback.PlaybackDelayMs, ImageFilterProcessor.PosterPixels(filter), mirror, rotation);
        }, ct);
        var gifPath = Path.ChangeExtension(CreateCapturePath(), ".gif");
        Directory.CreateDirectory(Path.GetDirectoryName(gifPath)!);
        // The GIF is written to a .tmp file, flushed to disk, and then moved into place, so the
        // final path never holds a partly written file.
        var tmp = gifPath + ".tmp";
        await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await fs.WriteAsync(gif, ct);
            fs.Flush(true);
        }
        File.Move(tmp, gifPath, overwrite: true);
        SessionTitleText.Text = "Foto voor de print";
        // The owner is checked again because the native session may have ended during the earlier
        // awaits.
        var captureOwner = _nativeSession ?? throw new InvalidOperationException("Opname-eigenaar ontbreekt.");
        // The native controller receives the owner, index 0 and the current round, a delegate that
        // takes the still, and a validator that accepts the file only if it decodes to a non-zero
        // size.
        var capture = await (await NativeControllerAsync()).CaptureAsync(
            captureOwner, 0, _nativeRetakes,
            CreateCapturePath(),
            (path, token) => CaptureWhenReadyWithRetriesAsync(path, mirror, rotation, token),
            (path, token) => Task.Run(() =>
            {
                var image = LoadBitmapFromFile(path);
                return image.PixelWidth > 0 && image.PixelHeight > 0;
            }, token), ct);
        _currentSessionPhotos.Add(capture.Path);
        _nativeCaptureTimes.Add(new CaptureTime(capture.CaptureId, capture.CapturedAt));
        // This second save turns the plan into a record of the finished GIF; the resume path
        // relies on State "encoded" and the file details.
        MotionPlans.Save(plan with
        {
            State = "encoded",
            FilePath = gifPath,
            FileBytes = new FileInfo(gifPath).Length,
            FileSha256 = MotionCapturePlanStore.Sha256(gifPath),
            CapturedFps = recording.CapturedFps,
            FrameTimestampsMs = recording.Frames.Select(f => (long)f.Timestamp.TotalMilliseconds).ToList()
        });
        _lastAnimationPath = gifPath;
        _lastMotion = recording;
        AppendRuntimeLog($"{label}: {recording.Frames.Count} echte frames {recording.SourceWidth}x{recording.SourceHeight} bron {recording.Source}, gemeten {recording.CapturedFps:0.0} fps, afspelen {playback.PlaybackDelayMs} ms, {gif.Length} bytes.");
        _session.CaptureCompleted();
        // The preview replaces the live camera image until StopGifPreview or ResetMotionSession
        // runs.
        StartGifPreview(gifPath);
        SessionTitleText.Text = $"{label} gemaakt";
        RuntimeDescriptionText.Text = "Even bekijken...";
        SetGuestPhase(GuestPhase.Preview);
    }

    /// <summary>
    /// Created lazily on first use and kept in _motionPlans, with plans stored under "motion-plans"
    /// in the data directory.
    /// </summary>
    private MotionCapturePlanStore MotionPlans =>
        _motionPlans ??= new MotionCapturePlanStore(Path.Combine(AppPaths.DataDirectory, "motion-plans"));

    /// <summary>
    /// Returns true when a previous motion round for this owner is restored, false when there is
    /// nothing to resume, and throws when an unfinished round must be abandoned.
    /// </summary>
    private async Task<bool> TryResumeMotionPlanAsync(
        NativeSessionToken owner, IReadOnlyList<NativeCapture> captures, CancellationToken ct)
    {
        var plan = MotionPlans.Load(owner.SessionId);
        // The decision depends on the stored plan, the current retake count and the current config
        // fingerprint.
        var decision = MotionCapturePlanStore.Decide(plan, _nativeRetakes, _config.ConfigFingerprint ?? "");
        if (decision == MotionResume.ReuseEncoded)
        {
            // Picks the newest capture of the plan's round by ordinal comparison of the CapturedAt
            // text.
            var encodedCapture = captures.Where(c => c.Round == plan.Round)
                .OrderByDescending(c => c.CapturedAt, StringComparer.Ordinal).FirstOrDefault();
            if (encodedCapture is null || !File.Exists(encodedCapture.Path))
            {
                // When the still is missing, a frame is read from the plan's file; off Windows no
                // frame is read, so this branch leaves no capture.
                var frameBytes = await Task.Run(() => OperatingSystem.IsWindows()
                    ? CydaTro.Hardware.Media.Mp4Decoder.ReadFrame(plan.FilePath, 10_000_000)
                    : null, ct);
                if (frameBytes is not null)
                {
                    var (bgra, w, h) = frameBytes.Value;
                    // The decoded BGRA frame is written as a JPEG and registered through the same
                    // controller call that a normal capture uses.
                    encodedCapture = await (await NativeControllerAsync()).CaptureAsync(
                        owner, 0, plan.Round, CreateCapturePath(),
                        (path, token) => Task.Run(() =>
                        {
                            WriteBgraJpeg(bgra, w, h, path);
                            return path;
                        }, token),
                        (path, token) => Task.Run(() =>
                        {
                            var image = LoadBitmapFromFile(path);
                            return image.PixelWidth > 0 && image.PixelHeight > 0;
                        }, token), ct);
                }
                else
                {
                    encodedCapture = null;
                }
            }
            if (encodedCapture is not null)
            {
                // The plan is saved and then read back, and captures is narrowed to the rebuilt
                // still so that the next block finds it.
                MotionPlans.Save(plan with { State = "encoded" });
                plan = MotionPlans.Load(owner.SessionId);
                captures = [encodedCapture];
            }
        }
        // Restoration needs a capture of the plan's round whose file still exists; BeginCapture
        // followed by CaptureCompleted brings the session to its completed state without recording
        // anything.
        if (decision is MotionResume.ReuseDecodedPlaceholder or MotionResume.ReuseEncoded)
        {
            var frozenCapture = captures.Where(c => c.Round == plan.Round)
                .OrderByDescending(c => c.CapturedAt, StringComparer.Ordinal).FirstOrDefault();
            if (frozenCapture is not null && File.Exists(frozenCapture.Path))
            {
                _activeMode = plan.Mode;
                _lastAnimationPath = plan.FilePath;
                _currentSessionPhotos.Add(frozenCapture.Path);
                _nativeCaptureTimes.Add(new CaptureTime(frozenCapture.CaptureId, frozenCapture.CapturedAt));
                _session.BeginCapture();
                _session.CaptureCompleted();
                AppendRuntimeLog($"Bewegende opname hersteld na herstart ({plan.Mode}, ronde {plan.Round}).");
                return true;
            }
        }
        // Reached when restoration failed for a resumable decision: the plan is marked interrupted
        // and the retake count goes up, so the next attempt uses a new round.
        if (decision is MotionResume.RetryAfterStillFailure or MotionResume.ReuseEncoded or MotionResume.ReuseDecodedPlaceholder)
        {
            MotionPlans.Save(plan with { State = "interrupted" });
            _nativeRetakes++;
            throw new InvalidOperationException("De vorige opname is onderbroken. Je tegoed blijft bewaard; druk opnieuw op Start voor een nieuwe opname.");
        }
        return false;
    }

    /// <summary>
    /// Bgra32 uses 4 bytes per pixel, so the stride is w * 4 and bgra must hold at least w * h * 4
    /// bytes; the file is written through .tmp and then moved into place.
    /// </summary>
    private static void WriteBgraJpeg(byte[] bgra, int w, int h, string path)
    {
        var bmp = BitmapFrame.Create(BitmapSource.Create(
            w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, bgra, w * 4));
        var enc = new JpegBitmapEncoder { QualityLevel = 92 };
        enc.Frames.Add(bmp);
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            enc.Save(fs);
            fs.Flush(true);
        }
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Copies the last still to a ".poster.jpg" next to a new capture path; an empty list throws
    /// IOException.
    /// </summary>
    private async Task<string> MotionPosterAsync(IReadOnlyList<string> stills)
    {
        if (stills.Count == 0) throw new IOException("Poster ontbreekt.");
        var poster = Path.ChangeExtension(CreateCapturePath(), ".poster.jpg");
        var tmp = poster + ".tmp";
        await using (var src = File.OpenRead(stills[^1]))
        await using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await src.CopyToAsync(dst);
            dst.Flush(true);
        }
        File.Move(tmp, poster, overwrite: true);
        return poster;
    }

    /// <summary>
    /// Returns the measured slow-motion fps, or null when the camera is not a motion camera, the
    /// measurement says unavailable, or any error other than cancellation occurs.
    /// </summary>
    private async Task<double?> ProbeSlomoFpsAsync(CancellationToken ct)
    {
        var config = _config;
        var epoch = EnrollmentStateStore.CurrentUnpairEpoch;
        // The linked source is exposed through _slomoAdmissionLifetime while the probe runs and is
        // disposed when the method returns.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            _slomoAdmissionLifetime = lifetime;
            if (!MotionCamera) return null;
            // The injected seam asks for 120 frames at interval 0 and admits the measured fps only
            // if at least 100 distinct frames came back.
            if (_nativeSmokeMotion is { } seam)
            {
                var recording = await seam(120, 0, ct);
                return recording.Frames.Count >= 100 && recording.Distinct ? recording.CapturedFps : null;
            }
            // The camera service keeps going only while no server unpair is pending, the unpair
            // epoch is unchanged and _config is still the same object as when the probe began.
            var evidence = await _cameraService.PrepareSlomoAsync(
                () => !ServerUnpairPending && epoch == EnrollmentStateStore.CurrentUnpairEpoch && ReferenceEquals(config, _config),
                lifetime.Token);
            AppendRuntimeLog(SlomoServiceLine());
            PublishCameraTelemetry();
            RefreshVirtualPreviewContext();
            return evidence.Available ? evidence.MeasuredFps : null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return null; }
        finally
        {
            // Clears the field only if it still points to this probe's source, so a newer probe's
            // source is left alone.
            if (ReferenceEquals(_slomoAdmissionLifetime, lifetime))
                _slomoAdmissionLifetime = null;
        }
    }

    /// <summary>
    /// Builds a one-line log summary of the camera service's last slow-motion measurement, or a
    /// "not measured" line when none exists.
    /// </summary>
    private string SlomoServiceLine()
    {
        var evidence = _cameraService.SlomoEvidence;
        if (evidence is null) return "Slow motion: nog niet gemeten.";
        return $"Slow motion: {(evidence.Available ? "gemeten beschikbaar" : "geweigerd")} ({evidence.Reason}); {evidence.Mode?.Width}x{evidence.Mode?.Height} {evidence.Mode?.Format}, {evidence.MeasuredFps:0.0} fps, {evidence.MeasurementSeconds:0.00}s / {evidence.FreshFrames} verse frames; {evidence.CheckedAt:HH:mm:ss}.";
    }

    /// <summary>
    /// Codes without their own case, "no_frames" among them, get the generic retry message; fps is
    /// rounded to whole frames, so 49.6 shows as 50.
    /// </summary>
    private static string MotionReason(string code, double? fps = null) => code switch
    {
        "slomo_requires_measured_fps" =>
            $"Slow motion is nu niet beschikbaar: de camera haalt {fps?.ToString("0") ?? "geen"} beelden per seconde, minimaal 50 nodig.",
        "slomo_captured_fps_too_low" =>
            $"Slow motion lukte niet: de camera leverde {(fps is { } actual ? actual.ToString("0") : "te weinig")} beelden per seconde.",
        _ => "De opname leverde geen bruikbare beelden op. Probeer het opnieuw."
    };

    private void StartGifPreview(string path)
    {
        StopGifPreview();
        BitmapFrame[] frames;
        int durationMs;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // OnLoad decodes every frame before the stream closes, and freezing lets the timer
            // show the frames after the file is released.
            var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            frames = decoder.Frames.Select(f => { f.Freeze(); return f; }).ToArray();
            // Defaults to 100 ms per frame; a stored delay of 5 becomes 50 ms.
            durationMs = 100;
            // GIF graphic-control delay is centiseconds.
            try
            {
                if (frames[0].Metadata is System.Windows.Media.Imaging.BitmapMetadata meta
                    && meta.GetQuery("/grctlext/Delay") is ushort delay && delay > 0)
                    durationMs = delay * 10;
            }
            catch (Exception)
            {
                // Malformed metadata must not stop playback.
            }
        }
        if (frames.Length == 0) return;
        var index = 0;
        // The flag keeps live camera frames from overwriting the GIF in the preview image.
        _suppressCameraPreview = true;
        CameraPreviewImage.Source = frames[0];
        CameraPreviewPlaceholder.Visibility = Visibility.Collapsed;
        _gifPreviewTicks = 0;
        // The interval is at least 20 ms, so a 1-centisecond delay plays at 20 ms; every frame
        // uses the first frame's delay.
        _gifPreviewTimer = new DispatcherTimer(DispatcherPriority.Render)
        { Interval = TimeSpan.FromMilliseconds(Math.Max(20, durationMs)) };
        _gifPreviewTimer.Tick += (_, _) =>
        {
            index = (index + 1) % frames.Length;
            CameraPreviewImage.Source = frames[index];
            _gifPreviewTicks++;
        };
        _gifPreviewTimer.Start();
    }

    private void StopGifPreview()
    {
        _gifPreviewTimer?.Stop();
        _gifPreviewTimer = null;
    }

    /// <summary>
    /// Builds an extra GIF from photo-mode stills only when there are at least two, and records its
    /// path in _sessionGifPath only if the same native session is still current.
    /// </summary>
    private async Task PrepareSessionGifAsync(IReadOnlyList<string> inputs, CancellationToken ct)
    {
        _sessionGifPath = null;
        if (_activeMode != "photo" || inputs.Count < 2) return;
        var owner = _nativeSession;
        if (owner is null) return;
        try
        {
            var data = await Task.Run(() =>
            {
                var frames = new List<GifEncoder.Frame>();
                var width = 0;
                var height = 0;
                // At most the first 12 stills are used, and the target size comes from the first
                // one.
                foreach (var path in inputs.Take(12))
                {
                    ct.ThrowIfCancellationRequested();
                    var image = LoadBitmapFromFile(path);
                    if (width == 0)
                    {
                        // Downscales to at most 480 pixels wide and never upscales: 1920x1080
                        // gives a scale of 0.25, so 480x270; every later still is stretched to
                        // that same size.
                        var scale = Math.Min(1.0, 480.0 / image.PixelWidth);
                        width = Math.Max(2, (int)(image.PixelWidth * scale));
                        height = Math.Max(2, (int)(image.PixelHeight * scale));
                    }
                    var transformed = new TransformedBitmap(image,
                        new ScaleTransform((double)width / image.PixelWidth, (double)height / image.PixelHeight));
                    var bgra32 = new FormatConvertedBitmap(transformed, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                    var bgra = new byte[width * height * 4];
                    bgra32.CopyPixels(bgra, width * 4, 0);
                    frames.Add(new GifEncoder.Frame(bgra, width, height));
                }
                // Frames play in capture order with a delay argument of 700, the same 700 ms that
                // StartResultGif uses.
                return GifEncoder.Encode(frames, Enumerable.Range(0, frames.Count).ToArray(), 700);
            }, ct);
            // GIFs larger than 6 MiB are dropped, and so are GIFs whose session changed during
            // encoding.
            if (data.Length <= 6 * 1024 * 1024 && owner == _nativeSession)
            {
                var directory = Path.Combine(
                    Path.GetDirectoryName(NativeDatabase.DatabasePath) ?? throw new IOException(),
                    "session-gifs", owner.SessionId);
                // The file name joins the round number and a hash of the GIF bytes under a
                // per-session folder next to the native database.
                var path = Path.Combine(directory, "round-" + _nativeRetakes + "-" + Sha(data) + ".gif");
                await NativeAiRecovery.ImmutableWrite(path, data, ct);
                // Checked again because the session may have ended during the write.
                if (owner == _nativeSession) _sessionGifPath = path;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
            AppendRuntimeLog("Aanvullende foto-GIF niet gemaakt: " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Animates the session GIF in the result image every 700 ms; files with fewer than two frames
    /// leave the image untouched.
    /// </summary>
    private void StartResultGif()
    {
        _resultGifTimer?.Stop();
        _resultGifTimer = null;
        var image = _resultGifImage;
        var path = _sessionGifPath;
        if (image is null || path is null) return;
        try
        {
            using var stream = File.OpenRead(path);
            var frames = new GifBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad)
                .Frames.ToArray();
            if (frames.Length < 2) return;
            foreach (var frame in frames) frame.Freeze();
            var owner = _nativeSession;
            var index = 0;
            image.Source = frames[0];
            image.Visibility = Visibility.Visible;
            _resultGifTimer = new DispatcherTimer(DispatcherPriority.Render)
            { Interval = TimeSpan.FromMilliseconds(700) };
            _resultGifTimer.Tick += (_, _) =>
            {
                // The timer stops itself and hides the image once the session changes or the guest
                // leaves the result phase.
                if (owner != _nativeSession || _guestPhase != GuestPhase.Result)
                {
                    _resultGifTimer?.Stop();
                    image.Source = null;
                    image.Visibility = Visibility.Collapsed;
                    return;
                }
                index = (index + 1) % frames.Length;
                image.Source = frames[index];
            };
            _resultGifTimer.Start();
        }
        catch (Exception error)
        {
            AppendRuntimeLog("Resultaat-GIF niet geladen: " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Stops every preview and result timer and clears the motion results; only at the end of a
    /// session does it also delete the stored plan and return the mode to "photo".
    /// </summary>
    private void ResetMotionSession(bool endOfSession)
    {
        StopGifPreview();
        _resultGifTimer?.Stop();
        _resultGifTimer = null;
        if (_resultGifImage is not null)
        {
            _resultGifImage.Source = null;
            _resultGifImage.Visibility = Visibility.Collapsed;
        }
        _sessionGifPath = null;
        StopVideoPreview();
        _lastAnimationPath = null;
        _lastMotion = null;
        if (endOfSession)
        {
            if (_nativeSession is { } owner) MotionPlans.Delete(owner.SessionId);
        }
        if (endOfSession)
        {
            _chosenMode = null;
            _activeMode = "photo";
        }
    }

    /// <summary>
    /// Awaits Render for the given path with no further steps.
    /// </summary>
    private async Task RenderAndSave(string path)
    {
        await Render(path);
    }
}
