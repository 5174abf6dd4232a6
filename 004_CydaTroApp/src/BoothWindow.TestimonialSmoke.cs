/*
 * Runs an end-to-end smoke test of the testimonial capture mode inside the booth window and
 * reports each expectation through the supplied check callback. It first records a two-second clip
 * straight from synthetic sources and checks the MP4 container, decoded frames, duration and
 * audio. It then swaps in a fresh local database and a synthetic device configuration, and claims
 * a QR session through a stub API. From there it drives the guest flow through the welcome design,
 * recording, review playback, one retake, the commit to the handoff store and outbox, and the
 * return to idle. The finally block puts back the window size, the replaced native fields and the
 * media handlers, even after an early return or an exception.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using CydaTro.Core.Media;
using CydaTro.Core.Payments;
using CydaTro.Core.Sessions;
using CydaTro.Core.Sync;
using CydaTro.Hardware.Camera;
using CydaTro.Hardware.Media;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>Smoke-test van de testimonial-modus: directe opname en codec-controle, de gaststroom met review-afspelen, retake, commit naar handoff/outbox en terugkeer naar start.</summary>
    private async Task RunSmokeNativeControllerAsync(string root, string TestimonialPolicyMode, DeviceConfigResponse baseResponse, string report, Action<string, bool, object?> check)
    {
        // The local media handlers capture these two values. playbackOpened counts MediaOpened
        // events from either review element, and the playback check requires it to be above zero.
        string? playbackError = null; var playbackOpened = 0;
        // Snapshot of the four native fields this test replaces. The finally block assigns the
        // tuple back.
        var saved = (_nativeDatabase, _nativeSessions, _nativeController, _nativeSmokeHandoff);
        // Each policy mode gets its own directory under root. It holds the direct clip, booth.db
        // and the handoff folder.
        var d = System.IO.Path.Combine(root, TestimonialPolicyMode);
        Directory.CreateDirectory(d);
        // These sizes are saved because ResizeSmokeStageAsync later forces the stage to 960x540.
        var (savedW, savedH, savedWS, savedBoothW, savedBoothH) = (Width, Height, WindowState, BoothRoot.Width, BoothRoot.Height);
        // These are local functions, so the same delegates can be unsubscribed in the finally
        // block.
        void OnMediaFailed(object? sender, ExceptionRoutedEventArgs args) => playbackError = args.ErrorException?.Message;
        void OnMediaOpened(object? sender, RoutedEventArgs args) => playbackOpened++;
        try
        {
            var direct = System.IO.Path.Combine(d, "direct.mp4");
            // Uses the same arguments as the factory installed later for the guest flow: 320x240
            // at TestimonialFps, with 48000 and 1 for the audio.
            var sources = new SmokeTestimonialSources(320, 240, TestimonialFps, 48000, 1, 440);
            var recorded = await TestimonialRecorder.RecordAsync(direct, 320, 240, TestimonialFps,
                sources, TimeSpan.FromSeconds(2), null, CancellationToken.None);
            // The probe parses the whole file from memory. Decoding runs through Task.Run, off the
            // UI thread.
            var probe = Mp4Probe.Read(File.ReadAllBytes(direct));
            var facts = await Task.Run(() => Mp4Decoder.Decode(direct, 4000));
            // TestimonialRefusal returns null when the probe is acceptable, so null means the
            // container passed.
            check("testimonial_codec_h264_aac_container", Mp4Probe.TestimonialRefusal(probe, 0.5) == null, new { Video = probe?.Video, Audio = probe?.Audio, MovieSeconds = probe?.MovieSeconds });
            // Requires at least TestimonialFps frames and at least 10 distinct frames. A clip that
            // repeats a single image fails even if the frame count is met.
            check("testimonial_codec_decoded_frames_change", facts.Error == null && facts.VideoFrames >= TestimonialFps && facts.DistinctFrames >= 10 && facts.Width == 320 && facts.Height == 240, facts);
            // The recording asked for 2 seconds, and any decoded length between 1.5 and 2.8
            // seconds passes.
            check("testimonial_codec_duration_matches", facts.VideoSeconds is > 1.5 and < 2.8, new { facts.VideoSeconds, recorded.Seconds });
            // More than 48000 samples means over one second of mono 48 kHz audio. An RMS above 0.1
            // rules out a silent track.
            check("testimonial_codec_audio_present_not_silent", facts.HasAudio && facts.AudioSamples > 48000 && facts.AudioRms > 0.1, new { facts.AudioSamples, facts.AudioRms });
            // Clears every per-session field so the guest flow below starts empty. Leftover
            // review, AI, filter, share or QR state would otherwise show up in the checks.
            _nativeSession = null; _nativeCommitted = false; _session.Reset(); _nativeRetakes = 0; ResetMotionSession(endOfSession: true); _nativeAiReview = null; _aiStripPending = false; _nativeAiResults.Clear(); _nativeFilterResults.Clear(); _nativeShare = null; NativeQrImage.Source = null;
            // The enrollment IDs saved here match the NativeSessionScope built below.
            _nativeDatabase = new LocalDatabase(System.IO.Path.Combine(d, "booth.db")); _nativeSessions = null; await NativeDatabase.InitializeAsync(); await new EnrollmentStateStore(NativeDatabase).SaveAsync(new LocalEnrollmentState("enrolled", "synthetic-enrollment", null, null, "synthetic-booth", "synthetic-tenant", DateTimeOffset.UtcNow));
            // GuestSha256 is the lowercase hex SHA-256 of the same JSON literal as GuestJson, so
            // both literals must stay byte-identical. The experience allows one photo, no
            // countdown, only the tested mode, five seconds of recording and at most one retake,
            // with QR payment and QR output only.
            var e = baseResponse with
            {
                DesiredVersion = "17",
                ConfigFingerprint = new string('c', 64),
                GuestJson = "{\"schema\":1,\"brand\":{\"settings\":{\"socialConsent\":\"off\",\"templateMode\":\"single\",\"looks\":{\"filterMode\":\"geen\"}},\"screens\":[{\"id\":\"w\",\"layout\":\"standard\",\"startControl\":\"both\",\"blocks\":[{\"id\":\"h\",\"type\":\"headline\",\"x\":10,\"y\":14,\"w\":80,\"z\":1,\"size\":6,\"text\":\"Vertel het ons\"},{\"id\":\"b\",\"type\":\"startButton\",\"x\":30,\"y\":80,\"w\":40,\"h\":9,\"z\":2,\"size\":3,\"text\":\"Start\"}]}]},\"device\":{\"screenId\":\"w\",\"nativePrerequisites\":{\"surveyKnown\":true,\"surveyPre\":false}}}",
                CashInterface2 = null,
                GuestSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("{\"schema\":1,\"brand\":{\"settings\":{\"socialConsent\":\"off\",\"templateMode\":\"single\",\"looks\":{\"filterMode\":\"geen\"}},\"screens\":[{\"id\":\"w\",\"layout\":\"standard\",\"startControl\":\"both\",\"blocks\":[{\"id\":\"h\",\"type\":\"headline\",\"x\":10,\"y\":14,\"w\":80,\"z\":1,\"size\":6,\"text\":\"Vertel het ons\"},{\"id\":\"b\",\"type\":\"startButton\",\"x\":30,\"y\":80,\"w\":40,\"h\":9,\"z\":2,\"size\":3,\"text\":\"Start\"}]}]},\"device\":{\"screenId\":\"w\",\"nativePrerequisites\":{\"surveyKnown\":true,\"surveyPre\":false}}}"))).ToLowerInvariant(),
                Experience = baseResponse.Experience with
                {
                    Session = new DeviceExperienceSession { PhotoCount = 1, CountdownSeconds = 0, PreviewMs = 0, ReviewMode = "auto", CaptureModes = [TestimonialPolicyMode], TestimonialSeconds = 5, TestimonialRetake = true, MaxRetakes = 1 },
                    Payment = new DeviceExperiencePayment { Paid = true, Method = "qr" },
                    Outputs = new DeviceExperienceOutputs { PrintActive = false, QrActive = true },
                    Screen = new DeviceExperienceScreen { BackgroundColor = "#203040" }
                }
            };
            // The config is saved and then reloaded, so _config holds exactly what the store
            // returns. A missing result throws.
            await new DeviceConfigStore(NativeDatabase).SaveAsync(e);
            _config = await new DeviceConfigStore(NativeDatabase).LoadAsync() ?? throw new Exception("testimonial_config_missing");
            var outbox = new OutboxStore(NativeDatabase);
            await outbox.InitializeAsync();
            _nativeSmokeHandoff = new MediaHandoffStore(outbox, System.IO.Path.Combine(d, "handoff"));
            // Calls is read as a baseline below. The recording and the retake must both leave it
            // unchanged.
            var nativeApi = new SmokeSessionApi { Lose = false };
            var nativeController = _nativeController = new NativeSessionController(NativeSessions, _nativeSmokeHandoff, nativeApi);
            // Tenant, booth, enrollment, version "17" and the 64-character fingerprint repeat the
            // values saved above.
            var nativeSc = new NativeSessionScope("synthetic-tenant", "synthetic-booth", "synthetic-enrollment", "17", new string('c', 64), null);
            var did2 = Guid.NewGuid().ToString();
            // The QR is prepared under a fresh id, and the controller then claims that same id.
            await NativeSessions.PrepareQrAsync(nativeSc, did2);
            var nsession = await nativeController.ClaimQrAsync(nativeSc, did2, NativeStartReady);
            _nativeSession = nsession;
            var nativeCallsBefore = nativeApi.Calls; var smokeBuilt = 0;
            // smokeBuilt counts how often the flow builds sources. The checks expect 1 after the
            // first recording and 2 after the retake.
            _nativeSmokeTestimonial = () =>
            {
                smokeBuilt++;
                return new SmokeTestimonialSources(320, 240, TestimonialFps, 48000, 1, 440);
            };
            // The mode must be both startable and the one ResolveStartMode picks.
            check("testimonial_mode_startable_only_when_verified", CaptureModes.IsStartable(TestimonialPolicyMode) && ResolveStartMode() == TestimonialPolicyMode, CaptureModes.StartableModes);
            _guestDesignSmoke = true;
            var (layoutWidth, layoutHeight) = await ResizeSmokeStageAsync(960, 540);
            check("testimonial_layout_unclipped", StageLayoutDiag(layoutWidth, layoutHeight, out var layoutDiag), layoutDiag);
            _designKey = null; SetGuestPhase(GuestPhase.Idle);
            // Waits until the assigned welcome screen is showing, reporting through check.
            await WaitForAssignedWelcomeAsync(TestimonialPolicyMode, check);
            // Handlers go on both elements because DesignStageActive decides which one plays the
            // review.
            NativeReviewVideo.MediaFailed += OnMediaFailed; NativeReviewVideo.MediaOpened += OnMediaOpened; if (_stageVideo is not null) { _stageVideo.MediaFailed += OnMediaFailed; _stageVideo.MediaOpened += OnMediaOpened; }
            // phaseCut marks the current log length, so only the phases after this start are
            // inspected.
            var phase = new List<GuestPhase>(); var phaseCut = _guestPhaseLog.Count;
            StartFromWelcomeDesign();
            // Wacht tot de gestarte sessie klaar is met starten.
            while (_nativeStarting) await Task.Delay(50);
            // _lastAnimationPath holds the recorded MP4 once recording finishes.
            var first = _lastAnimationPath;
            phase.AddRange(_guestPhaseLog.Skip(phaseCut));
            check("testimonial_flow_records_and_reviews",
                _activeMode == TestimonialPolicyMode && _session.State == BoothSessionState.ReviewReady
                && first is not null && first.EndsWith(".mp4") && File.Exists(first) && phase.Contains(GuestPhase.Recording) && phase.Contains(GuestPhase.Review)
                && nativeApi.Calls == nativeCallsBefore && smokeBuilt == 1,
                new { _activeMode, State = _session.State.ToString(), Phases = phase.Select(p => p.ToString()) });
            // The finally block still restores state after this early return.
            if (first is null) return;
            var decoded = await Task.Run(() => Mp4Decoder.Decode(first, 4000));
            // The configured five-second recording must decode to between 4 and 6.5 seconds, with
            // audible audio.
            check("testimonial_flow_mp4_duration_audio", Mp4Probe.TestimonialRefusal(Mp4Probe.Read(File.ReadAllBytes(first)), 0.5) == null && decoded.VideoSeconds is > 4 and < 6.5 && decoded.HasAudio && decoded.AudioRms > 0.1, decoded);
            // The element checked for playback depends on DesignStageActive.
            var playbackTarget = DesignStageActive ? _stageVideo : NativeReviewVideo;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Uitsluitend een werkelijk spelende review-video met geluid en beeld is geldig.
            while (playbackTarget is not null && (playbackTarget.Position == TimeSpan.Zero || !playbackTarget.HasAudio || !playbackTarget.HasVideo) && _reviewVideoPath == first && watch.Elapsed < ReviewVideoStartTimeout + ReviewVideoStartTimeout + TimeSpan.FromSeconds(2)) await Task.Delay(50);
            // Reading the position twice, 450 ms apart, proves the video is advancing rather than
            // stalled on its first frame.
            var oldPosition = playbackTarget?.Position ?? TimeSpan.Zero; await Task.Delay(450); var position = playbackTarget?.Position ?? TimeSpan.Zero;
            check("testimonial_review_playback_moves_with_sound", playbackOpened > 0 && playbackTarget is not null && playbackTarget.IsVisible && playbackTarget.Source?.LocalPath == first && !playbackTarget.IsMuted && playbackTarget.Volume > 0 && playbackTarget.HasAudio && playbackTarget.HasVideo && oldPosition > TimeSpan.Zero && position != oldPosition, new { visibility = playbackTarget?.Visibility.ToString(), playbackTarget?.IsVisible, playbackTarget?.IsLoaded, path = playbackTarget?.Source?.LocalPath, playbackTarget?.HasAudio, playbackTarget?.HasVideo, oldMs = oldPosition.TotalMilliseconds, newMs = position.TotalMilliseconds, stage = DesignStageActive, playbackOpened, playbackError, elapsedMs = watch.ElapsedMilliseconds });
            await RenderAndSave(report + ".testimonial-review.png");
            // The stored plan must be encoded, belong to this mode and be bound to the current
            // fingerprint. Decide must then return Adopt for the current retake count.
            var plansCut = MotionPlans.Load(_nativeSession!.SessionId);
            check("testimonial_plan_hash_bound_restorable", plansCut is not null && plansCut.State == "encoded" && plansCut.Mode == TestimonialPolicyMode && MotionCapturePlanStore.Decide(plansCut, _nativeRetakes, _config!.ConfigFingerprint ?? "") == MotionResume.Adopt, plansCut);
            // A refused retake throws with the runtime description text. The finally block still
            // runs.
            if (!await RetakePhotoAsync()) throw new InvalidOperationException("testimonial_retake_refused: " + RuntimeDescriptionText.Text);
            check("testimonial_retake_stops_previous_playback", _reviewVideoPath is null && NativeReviewVideo.Source is null && _stageVideo?.Source is null, null);
            // The phase is set to Idle before StartFromWelcomeDesign restarts the flow.
            _guestPhase = GuestPhase.Idle; StartFromWelcomeDesign();
            while (_nativeStarting) await Task.Delay(50);
            var retakeFirst = _lastAnimationPath;
            // The retake must stay on the same claimed session: one retake, no extra API calls, a
            // second source build and a new file path.
            check("testimonial_retake_same_owner_no_new_claim",
                _activeMode == TestimonialPolicyMode && _nativeRetakes == 1 && nativeApi.Calls == nativeCallsBefore && smokeBuilt == 2 && retakeFirst is not null && retakeFirst != first,
                new { nativeApi.Calls, smokeBuilt, _nativeRetakes });
            // A plan still marked planned at round 0 must be refused. An interrupted recording is
            // then not silently recorded again.
            var planRetry = MotionCapturePlanStore.Decide(new MotionCapturePlan { SessionId = "x", Mode = TestimonialPolicyMode, Round = 0, ConfigFingerprint = _config!.ConfigFingerprint ?? "", State = "planned" }, 0, _config!.ConfigFingerprint ?? "");
            check("testimonial_recovery_no_silent_rerecord", planRetry == MotionResume.Refuse && nativeApi.Calls == nativeCallsBefore, planRetry.ToString());
            // Hash taken before commit, compared afterwards against both the source file and the
            // handoff copy.
            var firstSha = MotionCapturePlanStore.Sha256(retakeFirst);
            await CommitNativeMediaAsync();
            var confirmedSession = _nativeSession!;
            string handoffPath = _nativeSmokeHandoff!.PathFor(confirmedSession.SessionId, MediaRole.Video, null, "video/mp4");
            string prepDoc = await NativeSessions.PreparationAsync(confirmedSession);
            // Web defaults give camelCase, case-insensitive property matching for the preparation
            // document.
            var prepItems = JsonSerializer.Deserialize<NativePreparation>(prepDoc, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            var videoItem = prepItems.Items.FirstOrDefault(i => i.Role == MediaRole.Video);
            // Expects an MP4 video item plus Original and Strip items, the session kind equal to
            // the mode, and exactly four open outbox entries.
            check("testimonial_commit_video_mp4_handoff_outbox", _nativeCommitted && File.Exists(handoffPath) && handoffPath.EndsWith(".mp4") && videoItem?.ContentType == "video/mp4" && prepItems.Session.Kind == TestimonialPolicyMode && prepItems.Items.Any(i => i.Role == MediaRole.Original) && prepItems.Items.Any(i => i.Role == MediaRole.Strip)
                && (await outbox.ListOpenAsync(100)).Count == 4, prepItems.Items.Select(i => $"{i.Role}:{i.ContentType}"));
            check("testimonial_original_bytes_unchanged", MotionCapturePlanStore.Sha256(retakeFirst) == firstSha && MotionCapturePlanStore.Sha256(handoffPath) == firstSha, null);
            // The share must belong to the committed session and a QR image must be displayed.
            check("testimonial_result_qr", _nativeShare?.SessionId == confirmedSession.SessionId && NativeQrImage.Source is not null, null);
            // Completes and resets the session the way a finished guest session does, then returns
            // to idle.
            _session.Complete(); _session.Reset(); ResetMotionSession(endOfSession: true); _nativeSession = null; _nativeCommitted = false; _nativeRetakes = 0; SetGuestPhase(GuestPhase.Idle);
            // Returning to start must clear both recorded paths and both review sources.
            check("testimonial_back_to_start_clean", _lastAnimationPath is null && _reviewVideoPath is null && NativeReviewVideo.Source is null && _stageVideo?.Source is null, null);
        }
        finally
        {
            // Unsubscribes the same local-function delegates that were attached and stops the
            // video preview. It then restores window and stage sizes, the four native fields and
            // the welcome and stage layer visibility.
            _nativeSmokeTestimonial = null; _guestDesignSmoke = false; StopVideoPreview(); NativeReviewVideo.MediaFailed -= OnMediaFailed; NativeReviewVideo.MediaOpened -= OnMediaOpened; if (_stageVideo is not null) { _stageVideo.MediaFailed -= OnMediaFailed; _stageVideo.MediaOpened -= OnMediaOpened; }
            (BoothRoot.Width, BoothRoot.Height) = (savedBoothW, savedBoothH); _designKey = null; (Width, Height) = (savedW, savedH); WindowState = savedWS; (_nativeDatabase, _nativeSessions, _nativeController, _nativeSmokeHandoff) = saved; if (_welcomeLayer is not null) _welcomeLayer.Visibility = Visibility.Collapsed; if (_stageLayer is not null) _stageLayer.Visibility = Visibility.Collapsed;
        }
    }
}
