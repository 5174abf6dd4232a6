/*
 * Runs a scripted end-to-end check of the native AI photo flow on a fresh local database, and
 * decides whether a native payment terminal can take money and when payments kept from earlier
 * sessions are rechecked. The AI check replaces the camera, strip renderer, AI service and guest
 * style choice with delegates, drives guest sessions through StartSession_Click, and reports each
 * assertion through the check callback. Terminal readiness combines a server capability answer,
 * cached for one config instance and at most 60 seconds, with local readiness of the payment
 * source chosen from the payment config. Retained-payment recovery is throttled to one pass every
 * 20 seconds, waits while any session, menu, unpair or config switch is busy, and checks one
 * retained item per pass in round-robin order.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Management;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using CydaTro.Core.Runtime;
using CydaTro.Core.Templates;
using CydaTro.Core.Sessions;
using CydaTro.Core.Payments;
using CydaTro.Core.Sync;
using CydaTro.Hardware.Payments;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using Microsoft.Win32;
using QRCoder;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Key = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
        /// <summary>
        /// Each assertion is reported as check(name, passed, detail) and the method keeps going
        /// after a failed one; the finally clears AiSmokeApi and AiSmokeGuestPick so later sessions
        /// don't use the scripted AI service or guest pick.
        /// </summary>
        async Task RunNativeAiSmokeAsync(string root, DeviceConfigResponse baseResponse, Action<string, bool, object?> check)
        {
            try
            {
                // Native session state is cleared before NativeDatabase is pointed at a new file
                // under root, so nothing from an earlier session carries over into the new
                // database.
                _nativeSession = null;
                _nativeCommitted = false;
                _session.Reset();
                _nativeDatabase = new LocalDatabase(Path.Combine(root, "native-ai.db"));
                _nativeSessions = null;
                await NativeDatabase.InitializeAsync();
                // Writes an enrolled state with tenant and booth ids, because flows that read
                // enrollment expect status "enrolled" with those ids set.
                await new EnrollmentStateStore(NativeDatabase).SaveAsync(new(
                    "enrolled", "synthetic-enrollment", null, null,
                    "synthetic-booth", "synthetic-tenant", DateTimeOffset.UtcNow));
                // One photo per session and two styles; "cartoon" has StripUse "ai", which is why
                // the later strip pixel is expected to carry the AI result's colour.
                var aiConfig = new DeviceExperienceNativeAi
                {
                    Enabled = true,
                    ChoiceMs = 9000,
                    MaxPhotosPerSession = 1,
                    Styles = [
                        new DeviceExperienceNativeAiStyle { Id = "cartoon", Label = "Cartoon", Hint = "Vrolijk getekend", StripUse = "ai" },
                        new DeviceExperienceNativeAiStyle { Id = "retro", Label = "Retro", StripUse = "both" }
                    ]
                };
                // Payment is unpaid and print and QR outputs are off, so the session runs straight
                // from capture to strip without payment or output steps.
                var response = baseResponse with
                {
                    CashInterface2 = null,
                    Experience = baseResponse.Experience with
                    {
                        Looks = null,
                        NativeAi = aiConfig,
                        Payment = new DeviceExperiencePayment { Paid = false },
                        Outputs = new DeviceExperienceOutputs { PrintActive = false, QrActive = false }
                    }
                };
                await new DeviceConfigStore(NativeDatabase).SaveAsync(response);
                // _config is reloaded from the store rather than assigned, so the session runs on
                // the saved form of the config.
                _config = await new DeviceConfigStore(NativeDatabase).LoadAsync() ??
                    throw new Exception("ai_config_missing");
                await CheckAiChoicesAsync(check);
                _cameraReady = true;
                _currentSessionPhotos.Clear();
                _lastStripPath = null; _lastCapturePath = null;
                var outbox = new OutboxStore(NativeDatabase);
                await outbox.InitializeAsync();
                _nativeSmokeHandoff = new MediaHandoffStore(outbox, Path.Combine(root, "ai-handoff"));
                _nativeController = new NativeSessionController(NativeSessions, _nativeSmokeHandoff,
                    new SmokeSessionApi { Lose = false });
                // The source is a solid JPEG of (20, 40, 220) and the AI result a solid PNG of
                // (230, 83, 45); the strip checks tell them apart by red-high/blue-low versus
                // blue-high/red-low.
                string source = Solid(Path.Combine(root, "ai-source.jpg"), 20, 40, 220, true);
                var originalBytes = File.ReadAllBytes(source);
                var aiPng = File.ReadAllBytes(Solid(Path.Combine(root, "ai-result.png"), 230, 83, 45, false));
                // Lowercase hex SHA-256 of the AI PNG; the succeeded reply carries it, and the
                // durable record check compares ResultSha256 against it.
                string aiSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(aiPng)).ToLowerInvariant();
                // Each capture copies the same source JPEG to the requested path, creating its
                // folder first, so every capture has identical bytes and hash.
                _nativeSmokeCamera = (path, ct) =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path) ?? root);
                    File.Copy(source, path);
                    return Task.FromResult(path);
                };
                // An 800x600 design with one slot; the checks sample its centre pixel (400, 300)
                // and expect the photo colour there.
                var design = new DeviceExperienceTemplate
                {
                    Id = "synthetic-ai", Width = 800, Height = 600, Background = "#ffffff",
                    Slots = new[] { new DeviceExperienceTemplateSlot { X = 0, Y = 0, Width = 100, Height = 100, Photo = 7 } }
                };
                response = response with { Experience = response.Experience with { Template = design } };
                await new DeviceConfigStore(NativeDatabase).SaveAsync(response);
                _config = await new DeviceConfigStore(NativeDatabase).LoadAsync() ?? throw new Exception();
                _nativeSmokeRender = photos => NativeStripRenderer.RenderAsync(design, photos,
                    0.97, CancellationToken.None);
                // The first request gets 202 "submitted" and every later one 200 "succeeded" with
                // the PNG, so the flow must poll the same job; the check expects exactly two
                // requests.
                int calls = 0;
                var api = new SmokeAiApi(_ => calls++ == 0
                    ? new NativeAiJobReply(202, "job-1", "submitted", null, true, null, null, 0, 0, null)
                    : new NativeAiJobReply(200, "job-1", "succeeded", null, false, aiSha, "image/png", 64, 48, aiPng));
                AiSmokeApi = api;
                bool chooserSeen = false;
                // Records whether the chooser overlay was open and offered both configured styles
                // at the moment of the pick, then picks "cartoon".
                AiSmokeGuestPick = styles =>
                {
                    chooserSeen = _aiChooserOverlay != null && styles.Count == 2;
                    return "cartoon";
                };
                // StartSession_Click starts the session without being awaited, so the loop polls
                // _nativeStarting every 20 ms until the whole session has finished.
                StartSession_Click(this, new RoutedEventArgs());
                while (_nativeStarting) await Task.Delay(20);
                string srcSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(originalBytes)).ToLowerInvariant();
                check("ai_style_chooser_shown_with_admin_styles", chooserSeen, null);
                // Both requests must carry style "cartoon", capture index 0 and the hash of the
                // original JPEG, showing the poll reused the first submission's input.
                check("ai_same_job_polled_with_original_hash",
                    api.Requests.Count == 2 &&
                    api.Requests.All(r => r.StyleId == "cartoon" && r.CaptureIndex == 0 && r.SourceSha256 == srcSha), api.Requests.Count);
                var (d, e, f) = Pixel(_lastStripPath ?? throw new Exception("ai_strip_missing"), 400, 300);
                // AI colour expected: red (d) above 190 and blue (f) below 90 at the centre pixel.
                check("ai_result_in_strip_stripuse_ai", d > 190 && f < 90, new { d, e, f });
                // De gast die net wachtte op AI wordt met hetzelfde token opnieuw
                // geopend. Daarbij verandert de actuele config: de openstaande
                // opdrachten mogen toch geen nieuwe fingerprint krijgen.
                var retainedToken = _nativeSession ?? throw new Exception("ai_restore_token_missing");
                _nativeSession = null; _nativeAiReview = null;
                _session.Reset(); _currentSessionPhotos.Clear();
                _lastStripPath = null;
                // currentConfig keeps the pre-change config; the stored one gets DesiredVersion
                // "later-ai-smoke" and a fingerprint of 64 'b's, and the reopened review must
                // still report the old DesiredVersion.
                var currentConfig = _config;
                await new DeviceConfigStore(NativeDatabase).SaveAsync(response with
                {
                    DesiredVersion = "later-ai-smoke", ConfigFingerprint = new string('b', 64)
                });
                _config = await new DeviceConfigStore(NativeDatabase).LoadAsync() ?? throw new Exception();
                check("ai_reboot_reopens_frozen_review",
                    await ReopenNativeAiReviewAsync() && _session.State == BoothSessionState.AiReview &&
                    _nativeSession?.SessionId == retainedToken.SessionId &&
                    _nativeAiReview?.Config.DesiredVersion == currentConfig.DesiredVersion, null);
                // Rebuilding the strip after reopening must still show the AI colour while the
                // request count stays at 2, so the result comes from the stored job and no new
                // request is made.
                await RefreshRecoveredAiStripAsync();
                var (g, _, h) = Pixel(_lastStripPath ?? throw new Exception(), 400, 300);
                check("ai_reboot_result_from_same_job", g > 190 && h < 90 && api.Requests.Count == 2, null);
                // The original config is restored both in the store and in memory before commit,
                // so the commit runs against the config the session started with.
                await new DeviceConfigStore(NativeDatabase).SaveAsync(response);
                _config = currentConfig;
                await CommitNativeMediaAsync();
                var rtoken = _nativeSession ?? throw new Exception("ai_token_missing");
                // Commit must leave the original JPEG byte-for-byte unchanged and place the AI PNG
                // beside it in the same handoff, both at capture index 0.
                check("ai_original_bytes_unchanged",
                    File.ReadAllBytes(_nativeSmokeHandoff.PathFor(rtoken.SessionId, MediaRole.Original, 0, "image/jpeg")).SequenceEqual(originalBytes), null);
                check("ai_derivative_in_same_handoff",
                    File.ReadAllBytes(_nativeSmokeHandoff.PathFor(rtoken.SessionId, MediaRole.Ai, 0, "image/png")).SequenceEqual(aiPng), null);
                // Single() throws unless exactly one AI record exists for the session, which the
                // catch-free block surfaces as a failure of the whole run.
                var record = (await NativeSessions.AiRecordsAsync(rtoken)).Single();
                check("ai_record_durable_succeeded",
                    record != null && record.State == "succeeded" && record.JobId == "job-1" &&
                    record.ResultSha256 == aiSha, record.State);

                _nativeSession = null; _nativeCommitted = false;
                _session.Reset(); _currentSessionPhotos.Clear(); _lastStripPath = null;
                // Every request now returns 429 "daily_limit", so the session must fall back to
                // the original photo and show the daily-limit notice.
                AiSmokeApi = new SmokeAiApi(_ => new NativeAiJobReply(429, null, null, "daily_limit", false, null, null, 0, 0, null));
                AiSmokeGuestPick = _ => "cartoon";
                StartSession_Click(this, new RoutedEventArgs());
                while (_nativeStarting) await Task.Delay(20);
                var (l, _, m) = Pixel(_lastStripPath ?? throw new Exception("ai_limit_strip_missing"), 400, 300);
                // Original colour expected: blue (m) above 180 and red (l) below 80, with no AI
                // results kept.
                check("ai_limit_falls_back_to_original_with_notice", m > 180 && l < 80 &&
                    _nativeAiResults.Count == 0 &&
                    RuntimeDescriptionText.Text.Contains("AI-foto's voor vandaag"), RuntimeDescriptionText.Text);
                await CommitNativeMediaAsync();

                // Zonder stijlkeuze gaat de sessie door zonder AI-aanroep.
                _nativeSession = null; _nativeCommitted = false;
                _session.Reset(); _currentSessionPhotos.Clear(); _lastStripPath = null;
                // Any AI request throws; with the guest returning no style, the session must still
                // produce a strip without calling the service.
                var none = new SmokeAiApi(_ => throw new Exception("must_not_call"));
                AiSmokeApi = none;
                AiSmokeGuestPick = _ => null;
                StartSession_Click(this, new RoutedEventArgs());
                while (_nativeStarting) await Task.Delay(20);
                check("ai_no_style_no_request", none.Requests.Count == 0 && _lastStripPath != null, null);
            }
            finally { AiSmokeApi = null; AiSmokeGuestPick = null; }
        }

        /// <summary>
        /// Writes a 64x48 image of one colour in RGB24: 3 bytes per pixel, so a stride of 192 bytes
        /// and 9216 bytes in all. JPEG is saved at quality 95; the strip checks use thresholds
        /// rather than exact values, which tolerates compression shifts.
        /// </summary>
        static string Solid(string path, byte r, byte g, byte b, bool jpeg)
        {
            var px = new byte[64 * 48 * 3];
            for (int i = 0; i < 64 * 48; i++) { px[i * 3] = r; px[i * 3 + 1] = g; px[i * 3 + 2] = b; }
            BitmapEncoder enc = jpeg ? new JpegBitmapEncoder { QualityLevel = 95 } : new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(BitmapSource.Create(64, 48, 96, 96, PixelFormats.Rgb24, null, px, 64 * 3)));
            using var f = File.Create(path); enc.Save(f); return path;
        }

        internal static string? NativeConnectedSmokeReport { get; set; }

        /// <summary>
        /// True only when the last answer was true, was taken for this exact _config instance (a
        /// reloaded config, even if equal, is a new reference) and is under 60 seconds old; the
        /// refresh below runs once an answer is 30 seconds old.
        /// </summary>
        bool NativeTerminalServerReady =>
            _nativeTerminalCapability && ReferenceEquals(_nativeTerminalCapabilityConfig, _config) &&
            DateTimeOffset.UtcNow - _nativeTerminalCapabilityAt < TimeSpan.FromSeconds(60);

        /// <summary>
        /// Refreshes the cached capability at most every 30 seconds per config, and not while a
        /// check, config switch, unpair, session start or service menu is active. Config and unpair
        /// epoch are captured first, and the result is dropped if either changed during the awaits.
        /// A failure stores false with a fresh timestamp, so the next attempt also waits 30
        /// seconds.
        /// </summary>
        async Task CheckNativeTerminalCapabilityAsync()
        {
            if (_nativeTerminalCapabilityChecking || NativeTerminalSource is null || ConfigFence.Pending || ServerUnpairPending ||
                _nativeStarting || ServiceMenuOpenAnywhere) return;
            if (ReferenceEquals(_nativeTerminalCapabilityConfig, _config) &&
                DateTimeOffset.UtcNow - _nativeTerminalCapabilityAt < TimeSpan.FromSeconds(30)) return;
            var config = _config;
            long epoch = EnrollmentStateStore.CurrentUnpairEpoch;
            _nativeTerminalCapabilityChecking = true;
            try
            {
                var owner = await ConfigRequestOwner.CaptureAsync(NativeDatabase, _remoteCommandLifetime.Token);
                await NativeControllerAsync();
                bool result = _nativeApi is not null &&
                    await _nativeApi.TerminalCapabilityAsync(_remoteCommandLifetime.Token);
                await owner.VerifyAsync(NativeDatabase, true, _remoteCommandLifetime.Token);
                if (!ReferenceEquals(config, _config) || epoch != EnrollmentStateStore.CurrentUnpairEpoch) return;
                _nativeTerminalCapability = result;
                _nativeTerminalCapabilityConfig = config;
                _nativeTerminalCapabilityAt = DateTimeOffset.UtcNow;
            }
            catch
            {
                if (ReferenceEquals(config, _config) && epoch == EnrollmentStateStore.CurrentUnpairEpoch)
                {
                    _nativeTerminalCapability = false;
                    _nativeTerminalCapabilityConfig = config;
                    _nativeTerminalCapabilityAt = DateTimeOffset.UtcNow;
                }
            }
            finally { _nativeTerminalCapabilityChecking = false; }
        }

        /// <summary>
        /// A native source is chosen only for paid, non-test, non-QR-only payment whose method
        /// isn't "qr". Nayax gives "ci2" when CI2 is enabled with card channels, and Payter gives
        /// "payter_psp" when its config is enabled. Any other outcome falls back to "hid" when
        /// Nayax HID pulse is configured; for example, a Payter adapter with a disabled Payter
        /// config but HID pulse set yields "hid".
        /// </summary>
        string? NativeTerminalSource =>
            _config.Experience?.Payment is { Paid: true, TestMode: false, QrOnly: false } payment &&
                payment.Method != "qr"
                ? PaymentAdapterCatalog.Parse(payment.PaymentAdapter) switch
                {
                    PaymentAdapterKind.Nayax when
                        Ci2ConfigParser.Parse(_config.CashInterface2) is { Enabled: true, HasCardChannels: true }
                            => "ci2",
                    PaymentAdapterKind.Payter when
                        PayterConfigParser.Parse(_config.PayterPsp, "EUR") is { Enabled: true }
                            => "payter_psp",
                    _ => null
                } ?? (_config.Config.Profile.NayaxHidPulseConfigured
                    ? "hid"
                    : null)
                : null;

        /// <summary>
        /// Readiness is checked on the device that belongs to the chosen source; for "hid" both the
        /// HID payment handler and a connected payment input are needed.
        /// </summary>
        bool NativeTerminalReady =>
            NativeTerminalSource switch
            {
                "ci2" => _ci2?.ReadyToRelease == true,
                "payter_psp" => _payter?.ReadyToRelease == true,
                "hid" => _hidPayment is not null && _localInput?.PaymentInputConnected == true,
                _ => false
            };

        /// <summary>
        /// Returns device.eventId from the guest JSON, or null when the JSON is empty, lacks either
        /// property or holds a non-string id; malformed JSON makes JsonDocument.Parse throw.
        /// </summary>
        static string? NativeEvent(LocalDeviceConfig config)
        {
            if (config.GuestJson is not { Length: > 0 } guest) return null;
            using var document = JsonDocument.Parse(guest);
            return document.RootElement.TryGetProperty("device", out var device) &&
                device.TryGetProperty("eventId", out var id) && id.ValueKind == JsonValueKind.String
                    ? id.GetString()
                    : null;
        }

        /// <summary>
        /// Yields null unless enrollment is "enrolled" with tenant, device and enrollment ids all
        /// non-empty; a missing fingerprint becomes an empty string.
        /// </summary>
        async Task<NativeSessionScope?> NativePaymentScopeAsync(
            LocalDeviceConfig config, CancellationToken ct)
        {
            var enrollment = await new EnrollmentStateStore(NativeDatabase).LoadAsync(ct);
            if (enrollment?.Status != "enrolled" ||
                string.IsNullOrEmpty(enrollment.TenantId) ||
                string.IsNullOrEmpty(enrollment.DeviceId) ||
                string.IsNullOrEmpty(enrollment.EnrollmentId)) return null;
            return new(enrollment.TenantId, enrollment.DeviceId, enrollment.EnrollmentId,
                config.DesiredVersion, config.ConfigFingerprint ?? "", NativeEvent(config));
        }
        /// <summary>
        /// Returns early while a check is running or the 20-second window hasn't passed, logging
        /// any wait reason or missing owner id. The reconcile task is started unawaited with a
        /// scope of owner ids only, empty version and fingerprint and no event id; it clears the
        /// checking flag when done.
        /// </summary>
        internal void QueueRetainedPaymentRecovery(ConfigRequestOwner owner)
        {
            if (_retainedPaymentChecking || DateTimeOffset.UtcNow < _nextRetainedPaymentCheck) return;
            if (RetainedPaymentWaitReason() is { } waiting) { LogRetainedCheck("wacht: " + waiting); return; }
            if (string.IsNullOrEmpty(owner.Tenant) || string.IsNullOrEmpty(owner.Device) ||
                string.IsNullOrEmpty(owner.Enrollment)) { LogRetainedCheck("wacht: booth_not_enrolled"); return; }
            _retainedPaymentChecking = true;
            _nextRetainedPaymentCheck = DateTimeOffset.UtcNow.AddSeconds(20);
            _ = ReconcileRetainedPaymentAsync(owner, new NativeSessionScope(owner.Tenant!, owner.Device!,
                owner.Enrollment!, "", "", null));
        }
        bool CanReconcileRetainedPayment() => RetainedPaymentWaitReason() is null;
        /// <summary>
        /// Reasons are tested in order and the first match wins; null means recovery may run now.
        /// </summary>
        string? RetainedPaymentWaitReason()
        {
            if (ServerUnpairPending) return "unpair_pending";
            if (AdminBlock.Blocked) return "admin_block";
            if (ConfigFence.Pending) return "config_switching";
            if (_nativeStarting || _nativeQrOffering || _nativeFinalizing || _nativeSession is not null) return "guest_session";
            if (CydaTro.Core.Runtime.RetainedPaymentRecoveryGate.WaitReason(_session.State, ActivitySnapshot()) is { } activity) return activity;
            if (ServiceMenuOpenAnywhere) return "service_menu_open";
            return FreshWebUiState() is { GuestSessionActive: true } or { PaymentPending: true } ? "guest_screen_busy" : null;
        }
        /// <summary>
        /// Loads retained QR payments and guest checkouts off the UI thread; when none remain, any
        /// remembered QR is released. Otherwise one item is checked per pass.
        /// </summary>
        async Task ReconcileRetainedPaymentAsync(ConfigRequestOwner owner, NativeSessionScope scope)
        {
            var ct = _remoteCommandLifetime.Token;
            // Captured before the awaits and handed to the item check, so one pass uses a single
            // config even if _config is replaced meanwhile.
            var config = _config;
            try
            {
                var sessions = NativeSessions;
                var database = NativeDatabase;
                await owner.VerifyAsync(database, true, ct);
                var (qr, guest) = await Task.Run(async () =>
                    (await sessions.RetainedQrPaymentsAsync(scope, ct),
                     await sessions.RetainedGuestCheckoutsAsync(scope, ct)), ct);
                if (qr.Count + guest.Count == 0)
                {
                    await ReleaseRememberedQrAsync(sessions, scope, ct);
                    return;
                }
                int total = qr.Count + guest.Count;
                // Round-robin over QR items first, then guest checkouts: with 2 QR and 1 guest, a
                // stored index of 5 gives 5 % 3 = 2, which checks guest[0] and stores 0 for the
                // next pass. The modulo keeps the index valid when the lists shrink.
                int index = _retainedPaymentCheckIndex % total;
                _retainedPaymentCheckIndex = (index + 1) % total;
                string? error = await ReconcileRetainedItemAsync(owner, config, sessions, database,
                    index < qr.Count ? qr[index] : null,
                    index < qr.Count ? null : guest[index - qr.Count], ct);
                if (error is not null) { LogRetainedCheck(error); return; }
                _lastRetainedPaymentCheckError = null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // A repeating failure is logged once; it is logged again only when the message
                // changes, and a successful pass clears the stored message.
                string message = ex is DeviceApiException http ? $"HTTP {http.StatusCode}" : ex.GetType().Name;
                if (_lastRetainedPaymentCheckError != message)
                {
                    _lastRetainedPaymentCheckError = message;
                    AppendRuntimeLog("Eerdere betaling nog niet gecontroleerd: " + message +
                        "; de booth probeert het over 20 seconden opnieuw.");
                }
            }
            finally { _retainedPaymentRetiring = false; _retainedPaymentChecking = false; }
        }
}
