/*
 * Runs an end-to-end pass over the virtual background path of a native session and reports each
 * result through the caller's check callback as a name, a pass flag and diagnostic data. It
 * replaces the camera, background download, render, model path and guest chooser with local
 * delegates, then drives the real TakeVirtualPhotoAsync, CommitNativeMediaAsync and
 * PrepareVirtualSessionAsync against a fresh database under root. Order matters: both model
 * refusals run before the verified refresh, the portrait session commits before recovery is
 * tested, and the landscape run shares the exposure counter. The finally block resets the install
 * override and the background, chooser and model-path hooks even after an early return or
 * exception.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CydaTro.Core.Motion;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Core.Sync;
using CydaTro.Core.Tools;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>
    /// Drives a native guest session through the virtual background pipeline:
    /// missing and tampered models are refused before admission, the guest's
    /// choice survives recovery, the original capture stays byte-identical and
    /// motion frames reuse the same background.
    /// </summary>
    async Task SmokeVirtualBackgroundAsync(string root, DeviceConfigResponse baseResponse,
        Action<string, bool, object?> check)
    {
        // Lowercase hex SHA-256 that the shipped model file must match; later checks also look for
        // it in the stored guest choice and in the telemetry JSON.
        const string modelPin = "c448c8e0ad097efcac87f0569757382ab8a35052b1be0cfdfb53d7afaedfcb9f";
        // Set before the try so the finally block always pairs it with a reset to null.
        GreenscreenInstallChoice.TestOverride = true;
        try
        {
            var portrait = FindSegmentationFixture("person-portrait.jpg");
            var landscape = FindSegmentationFixture("person-landscape.jpg");
            check("vb_fixtures_present", portrait is not null && landscape is not null,
                new { portrait, landscape });
            // Nothing below can run without both fixtures, and returning here still runs the
            // finally block.
            if (portrait is null || landscape is null) return;
            // Drops any token, commit flag, booth state and ready background left from earlier
            // work, so the first capture starts from nothing.
            _nativeSession = null;
            _nativeCommitted = false;
            _session.Reset();
            EndVirtualSession();
            _vbReady = null;
            // A separate database file under root keeps this run's enrollment, session and outbox
            // rows apart from any other database.
            _nativeDatabase = new LocalDatabase(Path.Combine(root, "virtual-bg.db"));
            _nativeSessions = null;
            await NativeDatabase.InitializeAsync();
            await new EnrollmentStateStore(NativeDatabase).SaveAsync(
                new LocalEnrollmentState("enrolled",
                    "synthetic-enrollment", null, null,
                    "synthetic-booth", "synthetic-tenant",
                    DateTimeOffset.UtcNow));
            // The colour values passed here are the ones the pixel checks test later: the orange
            // band R>200, 90<G<150, B<60 fits 230,120,20, and the blue band B>190, R<60 fits
            // 20,40,220.
            var blue = WriteSolidPng(root, "vb-blue", 20, 40, 220, 640, 480);
            var orange = WriteSolidPng(root, "vb-orange", 230, 120, 20, 480, 640);
            var urls = new Dictionary<string, string>
            {
                ["https://synthetic.invalid/vb/blue.png"] = blue,
                ["https://synthetic.invalid/vb/orange.png"] = orange,
            };
            // Each background URL resolves through this dictionary, so a URL outside these two
            // makes the indexer throw KeyNotFoundException.
            _greenscreenSmokeBackground = (url, _) => Task.FromResult(urls[url]);
            await ConfigureVirtualBackgroundAsync(baseResponse, "gast", new[] { "photo" });
            _activeMode = "photo"; _chosenMode = "photo";
            check("vb_routes_native_guest", NativeGuestOwned && VirtualBackgroundConfigured, null);
            _cameraReady = true;
            _currentSessionPhotos.Clear();
            _lastStripPath = null; _lastCapturePath = null;
            var outbox = new OutboxStore(NativeDatabase);
            await outbox.InitializeAsync();
            _nativeSmokeHandoff = new MediaHandoffStore(outbox,
                Path.Combine(root, "vb-handoff"));
            _nativeController = new NativeSessionController(NativeSessions, _nativeSmokeHandoff,
                new SmokeSessionApi { Lose = false });
            var source = portrait;
            var exposures = 0;
            // Counts every exposure and copies whatever source currently holds. Because the lambda
            // captures the variable, reassigning source to landscape later changes what it copies.
            // File.Copy without overwrite throws if the path already exists.
            _nativeSmokeCamera = (path, _) =>
            {
                exposures++;
                File.Copy(source, path);
                return Task.FromResult(path);
            };
            var design = new DeviceExperienceTemplate
            {
                Id = "vb-portrait", Width = 600, Height = 800, Background = "#ffffff",
                Slots = new[]
                {
                    new DeviceExperienceTemplateSlot { X = 0, Y = 0, Width = 100, Height = 100, Photo = 7 }
                }
            };
            // The lambda captures design, so the render follows whichever template the variable
            // holds at call time.
            _nativeSmokeRender = inputs => RenderTemplateCollageAsync(inputs, design);
            // This path does not exist, so the check expects no session token, zero exposures,
            // blocked admission and a reason text containing the given word.
            _vbSmokeModelPath = Path.Combine(root, "missing.onnx");
            await TakeVirtualPhotoAsync();
            check("vb_missing_model_refused_before_admission",
                _nativeSession is null && exposures == 0
                && _greenscreenStatus.BlocksAdmission
                && (_vbReason ?? "").Contains("ontbreekt"), _vbReason);
            var shippedModel = Path.Combine(AppContext.BaseDirectory, "models", "selfie_segmenter.onnx");
            var tampered = Path.Combine(root, "tampered.onnx");
            var modelBytes = File.ReadAllBytes(shippedModel);
            // XORs one byte 16 from the end, so the file keeps its length but no longer hashes to
            // the pin; the refusal must still happen before any exposure.
            modelBytes[^16] ^= 90;
            File.WriteAllBytes(tampered, modelBytes);
            _vbSmokeModelPath = tampered;
            await TakeVirtualPhotoAsync();
            check("vb_wrong_hash_model_refused",
                _nativeSession is null && exposures == 0
                && (_vbReason ?? "").Contains("hash"), _vbReason);
            // Confirms the untouched model matches the pin, so the previous refusal can only come
            // from the flipped byte.
            check("vb_shipped_model_matches_pin", File.Exists(shippedModel)
                && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(shippedModel)))
                    .ToLowerInvariant() == modelPin, shippedModel);
            _vbSmokeModelPath = null;
            // With the override cleared, the refresh must report Active and leave _vbReady set;
            // otherwise the next line throws and ends the run.
            var status = await RefreshVirtualBackgroundAsync(TestimonialPolicyMode, CancellationToken.None);
            check("vb_testimonial_verified_background_ready", status.Active, status.Reason);
            var ready = _vbReady ?? throw new Exception("vb_ready_missing");
            await CheckVirtualChoicesAsync(ready, check);
            await CheckVirtualFramePublisherAsync(ready, portrait, check);
            var chooserOptions = 0;
            // Records how many options the guest saw and answers orange. Two background URLs were
            // configured, so exactly two options are expected.
            _vbSmokeGuestPick = options =>
            {
                chooserOptions = options.Count;
                return "orange";
            };
            // Read before capture so the handed-off original can be compared byte for byte after
            // commit.
            var original = File.ReadAllBytes(portrait);
            await TakeVirtualPhotoAsync();
            check("vb_guest_chooser_shows_all_backgrounds", chooserOptions == 2, chooserOptions);
            check("vb_capture_review_portrait", _greenscreenStatus.Active && exposures == 1
                && _session.State == BoothSessionState.Review,
                new { reason = _greenscreenStatus.Reason, state = _session.State.ToString() });
            var token = _nativeSession ?? throw new Exception("vb_token_missing");
            var choice = await NativeSessions.LookChoiceAsync(token);
            check("vb_choice_durable_in_session", choice is not null
                && choice.Contains("\"orange\"") && choice.Contains(modelPin), choice);
            var strip = _lastStripPath ?? throw new Exception("vb_strip_missing");
            // On the 600x800 portrait strip, (20,20) near the corner should show the orange
            // background. (300,640) should be on the person and only has to fall outside the
            // orange band.
            var backgroundPixel = Pixel(strip, 20, 20);
            var subjectPixel = Pixel(strip, 300, 640);
            check("vb_portrait_background_is_chosen_orange", backgroundPixel.Item1 > 200
                && backgroundPixel.Item2 is > 90 and < 150 && backgroundPixel.Item3 < 60,
                backgroundPixel);
            check("vb_portrait_subject_not_replaced", !(subjectPixel.Item1 > 200
                && subjectPixel.Item2 is > 90 and < 150 && subjectPixel.Item3 < 60),
                subjectPixel);
            await CommitNativeMediaAsync();
            // The original at index 0 must equal the fixture exactly, showing that replacement
            // touches only the derivative strip.
            check("vb_original_bytes_unchanged", original.AsSpan().SequenceEqual(
                File.ReadAllBytes(_nativeSmokeHandoff.PathFor(token.SessionId,
                    MediaRole.Original, 0, "image/jpeg"))), null);
            var derivative = _nativeSmokeHandoff.PathFor(token.SessionId,
                MediaRole.Strip, null, "image/jpeg");
            // The strip may be stored as JPEG or PNG, so the PNG path is tried only when no JPEG
            // exists.
            if (!File.Exists(derivative))
                derivative = _nativeSmokeHandoff.PathFor(token.SessionId,
                    MediaRole.Strip, null, "image/png");
            var derivativePixel = Pixel(derivative, 20, 20);
            check("vb_derivative_is_handoff_strip", _nativeCommitted
                && derivativePixel.Item1 > 200 && derivativePixel.Item3 < 60, derivativePixel);
            // Copies the strip beside the root folder, named after root, and overwrites any
            // earlier copy.
            File.Copy(strip, Path.Combine(root, "..",
                Path.GetFileName(root) + "-virtual-bg-portrait.jpg"), true);
            // Clearing the session and switching the chooser to blue means an orange result after
            // recovery can only come from the stored choice.
            _vbSession = null;
            _vbSmokeGuestPick = _ => "blue";
            await PrepareVirtualSessionAsync(token, CancellationToken.None);
            check("vb_choice_survives_recovery",
                _vbSession?.Choice.Backgrounds.Single().Id == "orange", _vbSession?.Choice);
            // Builds a half-scale BGRA copy of the portrait with a stride of width*4. Index
            // returns a byte offset, so at is the blue byte and at+2 the red byte.
            var scaled = new FormatConvertedBitmap(
                new TransformedBitmap(LoadBitmapFromFile(portrait, 0), new ScaleTransform(0.5, 0.5)),
                PixelFormats.Bgra32, null, 0);
            var width = scaled.PixelWidth;
            var height = scaled.PixelHeight;
            var pixels = new byte[width * height * 4];
            scaled.CopyPixels(pixels, width * 4, 0);
            int Index(int x, int y) => (y * width + x) * 4;
            // The second frame gets a cloned buffer so the two frames never share pixel memory.
            var frames = VirtualMotionFrames(
            [
                new MotionFrame(1, TimeSpan.Zero, pixels, width, height),
                new MotionFrame(2, TimeSpan.FromMilliseconds(100), (byte[])pixels.Clone(), width, height)
            ]);
            var replaced = frames[1].Bgra;
            var at = Index(10, 10);
            // At (10,10) the second frame must be orange (red>200, blue<60), and its red byte must
            // differ from the untouched first buffer.
            check("vb_motion_frames_use_same_background", frames.Count == 2
                && replaced[at + 2] > 200 && replaced[at] < 60
                && pixels[at + 2] != replaced[at + 2],
                new { red = replaced[at + 2], blue = replaced[at] });
            // Closes the portrait session fully before reconfiguring, so the landscape capture
            // gets a new token.
            _session.Complete(); _session.Reset();
            _nativeSession = null; _nativeCommitted = false;
            EndVirtualSession();
            await ConfigureVirtualBackgroundAsync(baseResponse, "vast", new[] { "photo" });
            source = landscape;
            // With no chooser hook, the capture runs without a guest pick, and the check below
            // expects blue.
            _vbSmokeGuestPick = null;
            design = new DeviceExperienceTemplate
            {
                Id = "vb-landscape", Width = 800, Height = 600, Background = "#ffffff",
                Slots = new[]
                {
                    new DeviceExperienceTemplateSlot { X = 0, Y = 0, Width = 100, Height = 100, Photo = 7 }
                }
            };
            _nativeSmokeRender = inputs => RenderTemplateCollageAsync(inputs, design);
            await TakeVirtualPhotoAsync();
            var landscapeStrip = _lastStripPath ?? throw new Exception("vb_landscape_strip_missing");
            var landscapeBackground = Pixel(landscapeStrip, 20, 20);
            // On the 800x600 landscape strip, (400,520) should be on the person; the check passes
            // if any channel falls outside the blue band.
            var landscapeSubject = Pixel(landscapeStrip, 400, 520);
            // exposures is never reset, so 2 means exactly one new capture happened after the
            // portrait one.
            check("vb_landscape_background_is_fixed_blue", exposures == 2
                && landscapeBackground.Item3 > 190 && landscapeBackground.Item1 < 60,
                landscapeBackground);
            check("vb_landscape_subject_not_replaced", landscapeSubject.Item3 <= 190
                || landscapeSubject.Item1 >= 60 || landscapeSubject.Item2 >= 80,
                landscapeSubject);
            File.Copy(landscapeStrip, Path.Combine(root, "..",
                Path.GetFileName(root) + "-virtual-bg-landscape.jpg"), true);
            await CommitNativeMediaAsync();
            check("vb_landscape_committed", _nativeCommitted, null);
            PublishVbTelemetry();
            // Serializing as object includes the runtime type's properties. The check requires a
            // ready state, the pin, and no zero inference count, proving inference actually ran.
            var telemetry = JsonSerializer.Serialize<object>(ExternalDeviceTelemetry.VirtualBackground);
            check("vb_status_reports_measured_inference",
                telemetry.Contains("\"state\":\"ready\"") && telemetry.Contains(modelPin)
                && !telemetry.Contains("\"inferences\":0"), telemetry);
            // Leaves no open session, token or virtual session behind for whatever runs next.
            _session.Complete(); _session.Reset();
            _nativeSession = null; _nativeCommitted = false;
            EndVirtualSession();
        }
        finally
        {
            // Resets the shared overrides whether the run passed, returned early or threw.
            GreenscreenInstallChoice.TestOverride = null;
            _greenscreenSmokeBackground = null;
            _vbSmokeGuestPick = null;
            _vbSmokeModelPath = null;
        }
    }
}
