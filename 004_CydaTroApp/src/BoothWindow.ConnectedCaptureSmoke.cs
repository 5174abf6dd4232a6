/*
 * Drives the booth window through a full native guest flow as an end-to-end smoke run, using a
 * temporary local database, a scripted session API, a simulated camera and a synthetic device
 * config, then writes a JSON report and shuts the application down. Results go through the local
 * Step function, and the exit code is 0 only when no step failed. The order matters: enrollment
 * and config are saved before any session work. One database covers claim retry, capture, retake,
 * commit and a historical session; a second database then covers cash payment gating, feature
 * checks and a final window render. Scenarios share state through window fields such as
 * _nativeSession, _config, _nativeController and _nativeSmokeCamera, which the run sets and clears
 * between them.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Net.Http;
using System.Security.Cryptography;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Core.Sync;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>
    /// report is a file path. The JSON result is written there, with the strip and window images
    /// written next to it as report + ".strip.jpg" and report + ".png". Every exception is caught
    /// and recorded as a step, and the finally block always writes the report and ends the
    /// application.
    /// </summary>
    async Task RunConnectedNativeCaptureSmokeAsync(string report)
    {
        var steps = new List<object>();
        string? failure = null;
        // A GUID makes the directory unique to this run. It holds both databases, the handoff
        // folders and every generated image.
        var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "torrinia-window-connected-" + Guid.NewGuid());
        void Step(string name, bool ok, object? detail = null)
        {
            // These anonymous records are serialized as they are into the report's steps array.
            steps.Add(new { name, ok, detail });
            // The first failing step names the failure and sets the exit code.
            if (!ok) failure ??= name;
        }
        // This stays null until the first config is saved further down. A check called before then
        // would fail its own step with smoke_base_config_missing rather than abort the run.
        DeviceConfigResponse? baseResponse = null;
        // One named feature check: the feature's own smoke runs against the base config and
        // reports its steps; then the given follow-up runs. A throw fails the feature.
        async Task check(string feature, Func<Task> then)
        {
            try
            {
                var config = baseResponse ?? throw new InvalidOperationException("smoke_base_config_missing");
                // Feature names without a case here, such as walk_up_qr, guest_design, screenshot
                // and native_remote, fall to the default, so only their follow-up runs.
                // TestimonialPolicyMode must be a constant to serve as a switch pattern.
                await (feature switch
                {
                    "greenscreen" => RunGreenscreenSmokeAsync(root, config, Step),
                    "virtual_background" => SmokeVirtualBackgroundAsync(root, config, Step),
                    "native_ai" => RunNativeAiSmokeAsync(root, config, Step),
                    "motion" => RunNativeMotionSmokeAsync(root, config, Step, report),
                    TestimonialPolicyMode => RunSmokeNativeControllerAsync(root, TestimonialPolicyMode, config, report, Step),
                    "guest_products" => RunProductFlowSmokeAsync(config, root, Step),
                    _ => Task.CompletedTask
                });
                // The follow-up runs only when the feature smoke did not throw. If a feature's own
                // steps fail without throwing, its summary step is still recorded as ok.
                await then();
                Step(feature, true);
            }
            catch (Exception exception) { Step(feature, false, exception.GetType().Name + ":" + exception.Message); }
        }
        // These wrappers adapt the window's smoke routines to the Func<Task> follow-up that check
        // expects.
        Task DrawMockup() => RunDesignSmokeAsync(root, report, Step);
        Task CaptureWindow() => RunNativeScreenshotSmokeAsync(report, Step);
        Task SmokeNativeRemoteAsync() => RunNativeRemoteSmokeAsync(Step);
        try
        {
            // Both checks run before any database exists, so they cannot depend on the session
            // stores.
            await CheckHardwareIdentityReadAsync(Step);
            await RunGuestChoiceSmokeAsync(Step);
            // The window's database field now points at a fresh file under root, so every store
            // created below, and NativeSessions, works on empty tables.
            _nativeDatabase = new LocalDatabase(System.IO.Path.Combine(root, "booth.db"));
            await NativeDatabase.InitializeAsync();
            // The tenant, booth and enrollment identifiers here match the NativeSessionScope built
            // below.
            await new EnrollmentStateStore(NativeDatabase).SaveAsync(new("enrolled", "synthetic-enrollment", null, null, "synthetic-booth", "synthetic-tenant", DateTimeOffset.UtcNow));
            // The guest hash is computed from the exact UTF-8 bytes of this literal, so editing
            // the payload keeps GuestJson and GuestSha256 consistent.
            const string payload = """
{"schema":1,"brand":{"settings":{"socialConsent":"off","templateMode":"single","looks":{"filterMode":"geen"}}},"device":{"nativePrerequisites":{"surveyKnown":true,"surveyPre":false}}}
""";
            // One photo with zero countdown and zero preview keeps the capture path short. Confirm
            // review makes the session stop in Review, and payment is marked paid by QR, with QR
            // output on and printing off.
            var response = new DeviceConfigResponse
            {
                DesiredVersion = "15",
                ConfigFingerprint = new string('a', 64),
                Config = new(),
                ApplyStatus = "applied",
                GuestJson = payload,
                GuestSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant(),
                Experience = new()
                {
                    Session = new() { PhotoCount = 1, CountdownSeconds = 0, PreviewMs = 0, ReviewMode = "confirm", CaptureModes = new[] { "photo" } },
                    Payment = new() { Paid = true, Method = "qr" },
                    Outputs = new() { PrintActive = false, QrActive = true },
                },
            };
            await new DeviceConfigStore(NativeDatabase).SaveAsync(response);
            // The window uses the config as loaded back from the store, not the in-memory
            // response, so the run also covers the store round trip.
            _config = await new DeviceConfigStore(NativeDatabase).LoadAsync() ?? throw new Exception("config_missing");
            baseResponse = response;
            var outbox = new OutboxStore(NativeDatabase);
            await outbox.InitializeAsync();
            _nativeSmokeHandoff = new MediaHandoffStore(outbox, System.IO.Path.Combine(root, "handoff"));
            var scriptedApi = new SmokeSessionApi();
            _nativeController = new(NativeSessions, _nativeSmokeHandoff, scriptedApi);
            var scope = new NativeSessionScope("synthetic-tenant", "synthetic-booth", "synthetic-enrollment", "15", new string('a', 64), null);
            // A single intent key is prepared once and claimed twice. Recording a catch of
            // HttpRequestException on the first claim mirrors a response lost after the local
            // claim.
            var lost = Guid.NewGuid().ToString();
            await NativeSessions.PrepareQrAsync(scope, lost);
            try { await _nativeController.ClaimQrAsync(scope, lost, NativeStartReady); }
            catch (HttpRequestException) { } // lost response after the local claim
            _nativeSession = await _nativeController.ClaimQrAsync(scope, lost, NativeStartReady);
            // The step passes only if the scripted API saw exactly two calls and both carried the
            // same key, meaning the retry reused the prepared key instead of minting a new one.
            Step("same_key_session_after_lost_claim", scriptedApi.Calls == 2 && scriptedApi.Keys.Distinct().Count() == 1, scriptedApi.Keys);
            var source = System.IO.Path.Combine(root, "encoded.jpg");
            // The buffer holds 320 × 240 × 3 = 230400 RGB bytes, filled with i % 251, and the
            // stride is 320 × 3 = 960 bytes per row. The resulting JPEG is the byte source for
            // every simulated exposure and for the later byte-equality check.
            var pixels = new byte[320 * 240 * 3];
            for (var i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i % 251);
            var wpfBitmap = BitmapSource.Create(320, 240, 96, 96, PixelFormats.Rgb24, null, pixels, 320 * 3);
            var encoder = new JpegBitmapEncoder { QualityLevel = 93 };
            encoder.Frames.Add(BitmapFrame.Create(wpfBitmap));
            using (var stream = File.Create(source)) encoder.Save(stream);
            var exposures = 0;
            // The simulated camera accepts only an original path the session planned and throws on
            // any other. It writes a ".part" file and moves it onto the planned path, which the
            // controller requires back, and exposures counts every accepted call for the later steps.
            _nativeSmokeCamera = async (output, ct) =>
            {
                // The planned captures are read from the current _nativeSession at call time, so
                // after a retake or restart the camera checks against whichever session is active
                // then.
                if (_nativeSession is not { } planner
                    || !(await NativeSessions.CapturesAsync(planner, ct)).Any(planned => planned.Path == output))
                    throw new InvalidOperationException("unexpected_exposure_path");
                exposures++;
                var bytes = await File.ReadAllBytesAsync(source, ct);
                var temporary = output + ".part";
                await File.WriteAllBytesAsync(temporary, bytes, ct);
                // File.Move without overwrite throws if the planned path already exists, so
                // exposing the same planned path twice fails that exposure.
                File.Move(temporary, output);
                return output;
            };
            // The render design is 800 × 600, and the strip geometry step later expects exactly
            // those pixel dimensions.
            var design = new DeviceExperienceTemplate
            {
                Id = "synthetic-render",
                Width = 800,
                Height = 600,
                Background = "#ffffff",
                Slots = new[] { new DeviceExperienceTemplateSlot { X = 5, Y = 5, Width = 30, Height = 40, Photo = 7 }, new DeviceExperienceTemplateSlot { X = 40, Y = 5, Width = 30, Height = 40, Photo = 7 } },
                Elements = new[] { JsonDocument.Parse("""{"type":"shape","x":0,"y":0,"w":100,"h":50,"fill":"#112244","layer":"front"}""").RootElement.Clone(), JsonDocument.Parse("""{"type":"text","x":5,"y":60,"w":80,"h":15,"text":"NATIVE STRIP","fontFamily":"Instrument Sans","fontWeight":700,"align":"left","color":"#112244"}""").RootElement.Clone() },
            };
            // This hook is used by the window's own flow, and the run also calls it directly after
            // commit.
            _nativeSmokeRender = captures => RenderTemplateCollageAsync(captures, design);
            // The click handler is invoked directly. The loop then polls _nativeStarting every 20
            // ms until the window finishes starting.
            StartSession_Click(this, new());
            while (_nativeStarting) await Task.Delay(20);
            // With PhotoCount 1 and confirm review, one exposure should leave the session in
            // Review holding one photo.
            Step("window_capture_review", _session.State == BoothSessionState.Review && exposures == 1 && _currentSessionPhotos.Count == 1, _session.State.ToString());
            var flow = _guestPhaseLog.ToList();
            int PhaseIndex(GuestPhase phase) => flow.IndexOf(phase);
            // PhaseIndex returns -1 for a phase that never occurred. Because Preparing must be at
            // least 0 and each later index must be strictly greater than the one before, every
            // phase must be present and in order; a missing Capture, for example, gives -1 and
            // fails.
            Step("guest_phase_hooks_follow_real_flow", PhaseIndex(GuestPhase.Preparing) >= 0 && PhaseIndex(GuestPhase.Preparing) < PhaseIndex(GuestPhase.Capture) && PhaseIndex(GuestPhase.Capture) < PhaseIndex(GuestPhase.Preview) && PhaseIndex(GuestPhase.Preview) < PhaseIndex(GuestPhase.Processing) && PhaseIndex(GuestPhase.Processing) < PhaseIndex(GuestPhase.Review), flow.Select(p => p.ToString()));
            Step("decoded_original", LoadBitmapFromFile(_currentSessionPhotos[0]).PixelWidth == 320);
            var token = _nativeSession ?? throw new Exception("token_missing");
            var preparedCaptures = await NativeSessions.CapturesAsync(token);
            // The capture row must already be stored with a nonzero byte count while no
            // preparation record exists yet.
            Step("capture_durable_before_preparation", preparedCaptures.Count == 1 && preparedCaptures[0].Bytes > 0 && await NativeSessions.PreparationAsync(token) is null, preparedCaptures);
            // A refused retake aborts the run, and the window's runtime description text is
            // included in the message.
            if (!await RetakePhotoAsync())
                throw new InvalidOperationException("photo_retake_refused: " + RuntimeDescriptionText.Text);
            while (_nativeStarting) await Task.Delay(20);
            var decision = await new NativeSessionStore(NativeDatabase).CurrentCaptureRoundAsync(token);
            // Round 1 must be stored while exposures is still 1, meaning the retake decision is
            // recorded before any new exposure and the photo list has been emptied.
            Step("retake_decision_durable_before_exposure", decision == 1 && exposures == 1 && _currentSessionPhotos.Count == 0);
            // Clearing the in-memory session and retake counter means the next start must find the
            // session again from the store.
            _nativeSession = null; _nativeRetakes = 0;
            StartSession_Click(this, new());
            while (_nativeStarting) await Task.Delay(20);
            var preparedRetakes = await NativeSessions.CapturesAsync(token);
            // The recovered session must keep the same id, take a second exposure, hold two
            // captures with the last in round 1, and show only that capture, while the round-0
            // file is still on disk.
            Step("retake_reboot_B_not_A", _nativeSession?.SessionId == token.SessionId && exposures == 2 && preparedRetakes.Count == 2 && preparedRetakes[^1].Round == 1 && _currentSessionPhotos.Single() == preparedRetakes[^1].Path && File.Exists(preparedCaptures[0].Path));
            await CommitNativeMediaAsync();
            var stripPath = await _nativeSmokeRender(_currentSessionPhotos);
            var strip = LoadBitmapFromFile(stripPath);
            Step("actual_WPF_strip_geometry", strip.PixelWidth == 800 && strip.PixelHeight == 600);
            File.Copy(stripPath, report + ".strip.jpg", true);
            // Exactly three open outbox entries are expected after the commit.
            Step("window_commit_outbox", _nativeCommitted && (await outbox.ListOpenAsync(100)).Count == 3);
            // The QR must be for this session, and the status must be the exact pending text, not
            // a ready message.
            Step("result_qr_pending_honest", _nativeShare?.SessionId == token.SessionId && NativeQrImage.Source is not null && NativeQrStatusText.Text == "Foto's worden klaargezet");
            // The handed-off original at index 0 must equal the source JPEG byte for byte, so
            // commit stores it without re-encoding.
            Step("original_bytes_unchanged", File.ReadAllBytes(source).SequenceEqual(File.ReadAllBytes(_nativeSmokeHandoff.PathFor(token.SessionId, MediaRole.Original, 0, "image/jpeg"))));
            // Once a session is committed, restoring it as uncommitted must return false.
            Step("committed_cancel_refused", !await NativeSessions.RestoreOwnedUncommittedAsync(token));

            // All session-related window state is cleared so the historical scenario starts from
            // an idle window.
            _nativeSession = null; _nativeGuestPlan = null; _nativeAiReview = null; _nativeCommitted = false; _nativeRetakes = 0; _session.Reset();
            // This session is confirmed and captured through the controller directly, bypassing
            // the window. Its inline camera does no path check and does not change exposures, and
            // its acceptance callback always returns true.
            var historical = await NativeSessions.PrepareQrAsync(scope, Guid.NewGuid().ToString());
            historical = await NativeSessions.ConfirmQrAsync(historical, "historical-smoke-credit");
            var historicalPath = System.IO.Path.Combine(root, "historical.jpg");
            await _nativeController.CaptureAsync(historical, 0, 0, historicalPath, async (output, ct) =>
            {
                var bytes = await File.ReadAllBytesAsync(source, ct);
                var temporary = output + ".part";
                await File.WriteAllBytesAsync(temporary, bytes, ct);
                File.Move(temporary, output);
                return output;
            }, (path, ct) => Task.FromResult(true));
            // These baselines let the next steps prove that the start made no API call, took no
            // exposure and queued nothing.
            var callsBeforeHistorical = scriptedApi.Calls;
            var exposuresBeforeHistorical = exposures;
            var queuedBeforeHistorical = (await outbox.ListOpenAsync(100)).Count;
            // This start must leave the existing historical session alone: no session attached,
            // the guest phase back at Idle.
            await StartNativeSessionAsync(true, false);
            Step("historical_start_separates_without_claim_or_exposure", _nativeSession is null && scriptedApi.Calls == callsBeforeHistorical && exposures == exposuresBeforeHistorical && _guestPhase == GuestPhase.Idle);
            // The cached sessions field is cleared before the retention checks, so they go through
            // NativeSessions afresh.
            _nativeSessions = null;
            // Retention means no AI review or session is offered for recovery, the historical QR
            // intent is retired, its photo still matches the source, and the outbox count is
            // unchanged.
            var historicalRetained = await NativeSessions.RecoverAiReviewAsync(scope) is null
                && await NativeSessions.RecoverAsync(scope) is null
                && await NativeSessions.IsRetiredQrAsync(historical.IntentId ?? throw new Exception())
                && File.ReadAllBytes(historicalPath).SequenceEqual(File.ReadAllBytes(source))
                && (await outbox.ListOpenAsync(100)).Count == queuedBeforeHistorical;
            Step("historical_reboot_not_selected_sources_queue_retained", historicalRetained);
            // A confirmed session is started without a claim, so reaching Review with one more
            // exposure and an unchanged API call count shows the historical session did not block
            // it.
            var nextToken = await NativeSessions.PrepareQrAsync(scope, Guid.NewGuid().ToString());
            _nativeSession = await NativeSessions.ConfirmQrAsync(nextToken, "next-smoke-credit");
            await StartNativeSessionAsync(true, false);
            Step("separate_normal_guest_start_after_historical_review", _nativeSession?.SessionId == nextToken.SessionId && _session.State == BoothSessionState.Review && exposures == exposuresBeforeHistorical + 1 && scriptedApi.Calls == callsBeforeHistorical);
            _nativeSession = null; _nativeCommitted = false; _session.Reset();

            // The second database isolates the cash scenario from the sessions and outbox above.
            // The sessions cache is cleared because it was bound to the previous database.
            _nativeDatabase = new LocalDatabase(System.IO.Path.Combine(root, "cash2.db"));
            _nativeSessions = null;
            await NativeDatabase.InitializeAsync();
            await new EnrollmentStateStore(NativeDatabase).SaveAsync(new("enrolled", "synthetic-enrollment", null, null, "synthetic-booth", "synthetic-tenant", DateTimeOffset.UtcNow));
            // "with { }" makes a separate instance, and Experience is replaced rather than
            // mutated. response therefore keeps its free QR payment settings.
            // One cent per unit, a COIN1 value of 500 and a 500 cent price make a full payment
            // exactly 500 cents.
            var toggled = response with
            {
                CashInterface2 = JsonDocument.Parse("""{"enabled":true,"mode":"keystroke","keystroke_source":"key","keystroke_key":"F13","keystroke_trigger":"session","cents_per_unit":1,"expected_values":{"COIN1":500},"channel_sources":{"1":"nayax"},"price_cents":500,"operator_activated":true}""").RootElement.Clone(),
                Experience = response.Experience with { Payment = new() { Paid = true, Mode = "paid", Method = "terminal", PriceCents = 500, TestMode = false } }
            };
            await new DeviceConfigStore(NativeDatabase).SaveAsync(toggled);
            _config = await new DeviceConfigStore(NativeDatabase).LoadAsync() ?? throw new Exception("cash2_config_missing");
            // The cash config is kept so it can be reinstated before the pilot routing step.
            var cash2ConfigBefore = _config;
            // Camera readiness and empty photo and path fields leave payment as the only thing
            // that can block a start.
            _cameraReady = true;
            _currentSessionPhotos.Clear();
            _lastStripPath = _lastCapturePath = null;
            var cash2Out = new OutboxStore(NativeDatabase);
            await cash2Out.InitializeAsync(); _nativeSmokeHandoff = new MediaHandoffStore(cash2Out, System.IO.Path.Combine(root, "cash2-handoff"));
            // The scripted API is reused, so its Calls count carries on from the first scenario.
            _nativeController = new(NativeSessions, _nativeSmokeHandoff, scriptedApi);
            ApplyCash2GuestLock();
            var exposuresBeforeCash2 = exposures;
            // The handler receives a synthetic left-button preview press on the start button. A
            // locked screen must mark it Handled.
            var partial = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseDownEvent, Source = StartSessionButton };
            Cash2_PreviewMouseDown(this, partial);
            StartSession_Click(this, new());
            Step("cash2_unpaid_touch_and_start_blocked", partial.Handled && !_nativeStarting && exposures == exposuresBeforeCash2 && NativeGuestLayer.Visibility == Visibility.Collapsed);
            Step("cash2_service_entry_preserved", Cash2ServiceButton.Visibility == Visibility.Visible && IsCash2ServiceInput(Cash2ServiceButton) && !IsCash2ServiceInput(StartSessionButton));
            // Releases expire ten minutes ahead. 499 cents is one cent short of the 500-cent
            // price, so no session may start.
            var releases = new NayaxReleaseStore(NativeDatabase.DatabasePath);
            var expires = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeMilliseconds();
            releases.SaveRelease(new("cash2-partial", "ci2:ci2kk:1:0", scope.TenantId, scope.DeviceId, 499, expires, null), 1);
            await TryStartCash2GuestAsync();
            Step("cash2_partial_payment_blocked", _nativeSession is null && exposures == exposuresBeforeCash2 && Cash2GuestLocked);
            // 500 cents meets the price exactly. The session that starts must carry this release's
            // id as its credit.
            releases.SaveRelease(new("cash2-full", "ci2:ci2kk:2:0", scope.TenantId, scope.DeviceId, 500, expires, null), 2);
            await TryStartCash2GuestAsync();
            Step("cash2_full_payment_starts_exact_session", _nativeSession?.CreditId == "cash2-full" && exposures == exposuresBeforeCash2 + 1 && !Cash2GuestLocked && NativeGuestLayer.Visibility == Visibility.Visible);
            // No new release is saved, so a repeated attempt must not cause another exposure.
            await TryStartCash2GuestAsync();
            Step("cash2_duplicate_does_not_start_twice", exposures == exposuresBeforeCash2 + 1);
            // These checks run on the cash database but pass baseResponse, the free QR config, to
            // each feature smoke.
            await check("greenscreen", () => Task.CompletedTask);
            await check("virtual_background", () => Task.CompletedTask);
            await check("native_ai", () => Task.CompletedTask);
            await check("motion", () => Task.CompletedTask);
            await check(TestimonialPolicyMode, () => Task.CompletedTask);
            await check("guest_products", () => Task.CompletedTask);
            await check("walk_up_qr", () => Task.CompletedTask);
            // The payment and cash settings are captured before _config is restored and are logged
            // as detail in the pilot step.
            var serverPolicy = new
            {
                paid = _config.Experience?.Payment.Paid,
                method = _config.Experience?.Payment.Method,
                cash2 = Cash2NativeGuest,
            };
            _config = cash2ConfigBefore;
            // The override forces the pilot install choice for one step. The finally block resets
            // it to null even on failure, so the default-off step that follows sees it unset.
            NativePilotInstallChoice.TestOverride = true;
            try
            {
                var status = NativePilotStatus;
                Step("native_pilot_routes_wpf_guest_without_webview2", NativeGuestOwned && status.OwnsGuest && !status.BlocksAdmission && OnlineKioskWebView.CoreWebView2 is null, new { State = status.State.ToString(), status.Reason, Cash2NativeGuest, webView2 = OnlineKioskWebView.CoreWebView2 is not null, serverPolicy });
            }
            finally { NativePilotInstallChoice.TestOverride = null; }
            Step("native_pilot_default_off", !NativePilotStatus.OwnsGuest);
            await check("guest_design", DrawMockup);
            await check("screenshot", CaptureWindow);
            await check("native_remote", SmokeNativeRemoteAsync);
            // The empty dispatcher call at Render priority lets the pending layout and render pass
            // finish before the window is captured.
            UpdateLayout();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            // Math.Max keeps the bitmap at least 1 × 1 when the window has no actual size, but the
            // step below still needs both sides above 100 pixels.
            var bitmap = new RenderTargetBitmap((int)Math.Max(1, ActualWidth), (int)Math.Max(1, ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(report + ".png")) png.Save(stream);
            Step("window_rendered", bitmap.PixelWidth > 100 && bitmap.PixelHeight > 100);
        }
        catch (Exception exception) { Step("connected_smoke_exception", false, exception.GetType().Name + ":" + exception.Message); }
        finally
        {
            // GetDirectoryName returns null for a root path, and then the temporary root is
            // created instead.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(report)) ?? root);
            await File.WriteAllTextAsync(report, JsonSerializer.Serialize(new { failure, steps, realHardware = false, realNetwork = false }, new JsonSerializerOptions { WriteIndented = true }));
            // Exit code 1 means at least one step failed, and failure names the first of them.
            Application.Current.Shutdown(failure is null ? 0 : 1);
        }
    }
}
