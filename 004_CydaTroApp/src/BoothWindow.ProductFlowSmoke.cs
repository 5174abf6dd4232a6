/*
 * Runs the booth window through a scripted guest purchase for each of two products. It uses
 * synthetic local stores, a fake HTTP handler and a recording print spooler, and reports every
 * expectation through the `check` callback. Each pass resets the window's session fields, builds a
 * fresh database with enrollment and a device config that carries a guest catalog, and registers
 * printer facts. Only the strip product also drives a stale-preparation rejection and its
 * confirmed replacement. Both products then go through choice, capture, retake, review under a
 * changed config, survey, print submission and media upload, with delay loops polling the window's
 * starting and finalizing flags.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CydaTro.Core.Config;
using CydaTro.Core.Printing;
using CydaTro.Core.Printing.Agent;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>
    /// `check` takes an expectation name, whether it held, and an optional detail object. A null
    /// `baseline.Experience` throws before any directory or state is touched. Each product works in
    /// its own subfolder of `root`.
    /// </summary>
    private async Task RunProductFlowSmokeAsync(
        DeviceConfigResponse baseline,
        string root,
        Action<string, bool, object?> check)
    {
        var experience = baseline.Experience ?? throw new IOException("smoke_experience_missing");
        foreach (var product in new[] { "two_strips_cut", "single_full_photo_4x6" })
        {
            var productRoot = Path.Combine(root, product);
            Directory.CreateDirectory(productRoot);
            // Clears every piece of native session state so the second product starts from nothing
            // left by the first. The QR poll is stopped before its intent and owner are nulled.
            StopNativeQrPoll();
            _nativeQrIntent = null;
            _nativeQrOwner = null;
            _nativePaymentDisplayAmount = null;
            _nativeQrCancelRequested = false;
            _nativeAiReview = null;
            _nativeAiResults.Clear();
            _aiStripPending = false;
            _nativeFilterResults.Clear();
            ResetMotionSession(true);
            _activeMode = "photo";
            _rejectedGuestConfig = null;
            _nativeSession = null;
            _nativeSessions = null;
            _nativeController = null;
            _nativeGuestPlan = null;
            _nativeCommitted = false;
            _nativeRetakes = 0;
            _session.Reset();
            _nativeSmokeRender = null;
            _currentSessionPhotos.Clear();
            // A separate database file per product keeps stores from the first pass out of the
            // second. `InitializeAsync` must complete before any store below reads or writes it.
            _nativeDatabase = new LocalDatabase(Path.Combine(productRoot, "booth.db"));
            await NativeDatabase.InitializeAsync(default);
            // Records an enrolled state in the fresh database before the device config is saved
            // into it.
            await new EnrollmentStateStore(NativeDatabase).SaveAsync(
                new LocalEnrollmentState(
                    "enrolled",
                    "synthetic-enrollment",
                    null,
                    null,
                    "synthetic-booth",
                    "synthetic-tenant",
                    DateTimeOffset.UtcNow),
                default);

            // The template sizes, 600x1800 for the strip and 1200x1800 for the full photo, are the
            // pixel sizes the geometry check near the end expects in the rendered image.
            var strip = SingleSlotTemplate("strip", 600, 1800);
            var full = SingleSlotTemplate("full", 1200, 1800);
            // Both products cost 500 cents, matching the configured payment price and the server
            // price checked later. The strip product gives no template id while the full product
            // names "full". The survey has one required short-text field, which the finalize step
            // fills in.
            var catalog = new NativeGuestCatalog(
                1,
                "guest",
                new[] { strip, full },
                new[]
                {
                    new GuestProduct("two_strips_cut", "Twee strips", null, 500),
                    new GuestProduct("single_full_photo_4x6", "Grote foto", "full", 500),
                },
                "guest_choice",
                new[] { new GuestFilter("none", "Geen filter") },
                "geen",
                "none",
                new GuestConsent(false, "off", "", ""),
                null,
                new GuestSurvey(
                    "post",
                    "Navraag",
                    "",
                    "A",
                    new[]
                    {
                        new GuestField("name", "short_text", "Naam", "", true, Array.Empty<GuestOption>(), null),
                    }),
                1,
                null);
            // The hash below is computed over exactly this serialized string (UTF-8 bytes,
            // lowercase hex SHA-256). Any change to the serializer options or the object shape
            // also changes the stored hash.
            var guestJson = JsonSerializer.Serialize(
                new
                {
                    Version = 1,
                    Privacy = new { Consent = new { Mode = "off" } },
                    Guest = new { Catalog = catalog, Options = new { Enabled = true, Preview = false } },
                },
                NativeGuestCatalog.Json);
            // Derives the device config from the baseline: 4x6 print format, separate strip and
            // full queues, confirmed 2-inch cut, and paid QR payment at 500 cents.
            // `CompleteWaitMs` of 1 keeps the completion wait minimal, and automatic printing is
            // set to one copy.
            var response = baseline with
            {
                Config = baseline.Config with { Profile = baseline.Config.Profile with { PrintFormat = "4x6" } },
                GuestJson = guestJson,
                GuestSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(guestJson))).ToLowerInvariant(),
                CashInterface2 = null,
                Printer = new DevicePrinterConfig
                {
                    SelectedName = "DNP DS620 strips",
                    StripsQueue = "DNP DS620 strips",
                    FullPhotoQueue = "DNP DS620 full",
                    CutMode = "2inch",
                    CutDriverConfirmed = true,
                },
                Experience = experience with
                {
                    Payment = new DeviceExperiencePayment { Paid = true, Method = "qr", PriceCents = 500 },
                    Session = experience.Session with { CompleteWaitMs = 1 },
                    Outputs = new DeviceExperienceOutputs
                    {
                        PrintActive = true,
                        PrintAuto = true,
                        PrintCopies = 1,
                        QrActive = true,
                    },
                },
            };
            // Saves and then reloads, so `_config` is the record as the store returns it rather
            // than the in-memory `response`. A null load throws.
            await new DeviceConfigStore(NativeDatabase).SaveAsync(response, default);
            _config = await new DeviceConfigStore(NativeDatabase).LoadAsync(default) ?? throw new IOException();

            // Registers identical ready facts with 4x6 paper (400x600) for both queues, so print
            // preparation can resolve either queue without a real printer.
            foreach (var queue in new[] { "DNP DS620 strips", "DNP DS620 full" })
            {
                var facts = new PreparedPrinterFacts(
                    new WindowsPrinterInfo(queue, "DNP DS620", "USB001", "ready", 0, false, false, false)
                    {
                        PaperSizes = ["4x6"],
                    },
                    null,
                    "synthetic-driver",
                    [new AgentDriverPaper("4x6", 400, 600)],
                    new AgentDriverPaper("4x6", 400, 600));
                _printerFacts.Put(queue, facts);
            }

            // Swaps in the recording spooler, disposes any running print watcher, clears the
            // coordinator and points the ledger at a per-product file.
            var spooler = new ProductFlowSpooler();
            _printWatcher?.Dispose();
            _printWatcher = null;
            _printLedger = new PrintRequestLedger(Path.Combine(productRoot, "prints.json"));
            _printSpooler = spooler;
            _printCoordinator = null;
            // The outbox is initialized before the handoff store and the upload worker later use
            // it.
            var outbox = new OutboxStore(NativeDatabase);
            await outbox.InitializeAsync(default);
            _nativeSmokeHandoff = new MediaHandoffStore(outbox, Path.Combine(productRoot, "handoff"));
            // The fake handler counts preparations, payment requests and claims, and keeps
            // uploaded objects; the checks read all of these. The base address uses the reserved
            // .invalid domain.
            var wire = new ProductFlowHttp { Credit = Guid.NewGuid().ToString() };
            var http = new HttpClient(wire) { BaseAddress = new Uri("https://synthetic.invalid") };
            // Session calls get a fixed key and a delegate that returns a fixed signed request, so
            // no device key file is needed at this point.
            _nativeApi = new NativeSessionApiClient(
                http,
                _ => Task.FromResult("synthetic-key"),
                new DeviceRequestSigner(null, null),
                (_, _, _, _) => new SignedDeviceRequest("synthetic-key", "1", "nonce", "signature", "hash", "canonical"));
            // The payment scope from the loaded config is used later to ask whether a guest plan
            // was stored.
            var scope = await NativePaymentScopeAsync(_config, default) ?? throw new IOException();

            if (product == "two_strips_cut")
            {
                // `next` differs from `current` only by a fingerprint of 64 'd' characters and an
                // unpaid experience. `confirmed` applies `next`'s desired version under a
                // different fingerprint of 'e' characters.
                var current = _config;
                var next = current with
                {
                    ConfigFingerprint = new string('d', 64),
                    Experience = response.Experience with { Payment = new DeviceExperiencePayment { Paid = false } },
                };
                var confirmed = new ConfigApplyState
                {
                    Applied = new ConfigIdentity(next.DesiredVersion, new string('e', 64)),
                };
                // Expects a true result only with the last argument true, and a false result when
                // that flag is false, when the owner enrollment differs, when current already
                // carries next's fingerprint, or when no applied identity is present.
                check(
                    "stale_free_retry_requires_promoted_prepared_owner_but_not_delivery_ack",
                    IsPreparedFreeGuestReplacement(next, current, confirmed, true)
                        && !IsPreparedFreeGuestReplacement(next, current, confirmed, false)
                        && !IsPreparedFreeGuestReplacement(next with { OwnerEnrollmentId = "other" }, current, confirmed, true)
                        && !IsPreparedFreeGuestReplacement(current with { ConfigFingerprint = next.ConfigFingerprint }, current, confirmed, true)
                        && !IsPreparedFreeGuestReplacement(next, current, confirmed with { Applied = null }, true),
                    null);
                // Makes the fake handler reject the next preparation as stale. The start is not
                // awaited yet because it waits for the guest's click. The click is raised on the
                // found option button, then the start is awaited with a 10-second limit.
                wire.RejectNextPreparationAsStale = true;
                var staleStart = StartNativeSessionAsync(true, false);
                (await WaitForGuestControlAsync<Button>("guest-option:" + product))
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await staleStart.WaitAsync(TimeSpan.FromSeconds(10));
                // After the stale rejection there must be no payment request, no claim, no local
                // session and no guest plan under the scope. The detail object carries counters
                // and runtime text for diagnosis.
                check(
                    "stale_preparation_has_no_payment_or_local_session",
                    wire.PaymentRequests == 0
                        && wire.Claims == 0
                        && _nativeSession is null
                        && await NativeSessions.GuestPlanAsync(scope, default) is null,
                    new
                    {
                        wire.Preparations,
                        wire.PaymentRequests,
                        wire.Claims,
                        State = _session.State.ToString(),
                        Runtime = RuntimeDescriptionText.Text,
                    });
                // A second start must be refused locally: the preparation count stays at 1 and the
                // start button stays disabled.
                await StartNativeSessionAsync(true, false);
                check(
                    "stale_preparation_blocks_new_starts_until_replacement",
                    GuestConfigUpdateBlocksStart
                        && !NativeStartReady()
                        && !StartSessionButton.IsEnabled
                        && wire.Preparations == 1
                        && wire.PaymentRequests == 0,
                    new
                    {
                        wire.Preparations,
                        wire.PaymentRequests,
                        GuestConfigUpdateBlocksStart,
                        Ready = NativeStartReady(),
                        Runtime = RuntimeDescriptionText.Text,
                    });
                // A new fingerprint of 'f' characters is saved and reloaded before the replacement
                // is observed and the UI refreshed. The check expects the rejection cleared and
                // the start ready again.
                response = response with { ConfigFingerprint = new string('f', 64) };
                var replacementStore = new DeviceConfigStore(NativeDatabase);
                await replacementStore.SaveAsync(response, default);
                _config = await replacementStore.LoadAsync(default) ?? throw new IOException("replacement_config_missing");
                ObservePreparedGuestReplacement();
                RefreshSessionUi();
                check(
                    "confirmed_replacement_unblocks_guest_start",
                    _rejectedGuestConfig is null && !GuestConfigUpdateBlocksStart && NativeStartReady(),
                    null);
            }

            // From here both products follow the same path. The delay loop ends when the choice
            // overlay appears or starting stops, and a start that stops without an overlay throws
            // with the runtime text.
            StartSession_Click(this, new RoutedEventArgs());
            while (_guestChoiceOverlay is null && _nativeStarting)
            {
                await Task.Delay(20);
            }
            if (_guestChoiceOverlay is null)
            {
                throw new IOException("product_start_did_not_open_choices: " + RuntimeDescriptionText.Text);
            }
            // Picking the product must skip the mode chooser, so the guest phase must no longer be
            // Choose.
            GuestControl<Button>("guest-option:" + product).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            check(
                "guest_question_does_not_show_mode_chooser_" + product,
                _guestPhase != GuestPhase.Choose,
                _guestPhase.ToString());
            while (_nativeStarting)
            {
                await Task.Delay(20);
            }
            // The frozen plan must carry the chosen product id and the 500-cent server price.
            var plan = _nativeGuestPlan ?? throw new IOException("choice_flow_failed");
            check(
                "product_choice_frozen_" + product,
                plan.Selection.ProductId == product && plan.ServerPriceCents == 500,
                plan.DescriptorId);

            // One retake must be accepted, otherwise the throw reports state, mode, claims and
            // commit flag.
            if (!await RetakePhotoAsync())
            {
                throw new InvalidOperationException(
                    $"product_retake_refused: state={_session.State}; mode={_activeMode}; claims={wire.Claims}; committed={_nativeCommitted}; "
                    + RuntimeDescriptionText.Text);
            }
            StartSession_Click(this, new RoutedEventArgs());
            while (_nativeStarting)
            {
                await Task.Delay(20);
            }
            // After the retake and a second capture the session is in Review with one retake and
            // still exactly one claim, so the retake adds no claim.
            check(
                "product_capture_retake_review_" + product,
                _session.State == BoothSessionState.Review && _nativeRetakes == 1 && wire.Claims == 1,
                null);

            // Keeps the reviewing session's print context, taken under config A, then drops the
            // in-memory session and saves config B. Config B has version "B", every queue set to
            // "Queue-B" and 4 copies.
            var owner = _nativeSession ?? throw new IOException("product_review_owner_missing");
            var printContext = await NativeSessions.PrintContextAsync(owner, default)
                ?? throw new IOException("product_print_context_missing");
            var configA = _config;
            _nativeSession = null;
            _nativeAiReview = null;
            _session.Reset();
            _currentSessionPhotos.Clear();
            await new DeviceConfigStore(NativeDatabase).SaveAsync(
                response with
                {
                    DesiredVersion = "B",
                    ConfigFingerprint = new string('b', 64),
                    Printer = response.Printer is null
                        ? null
                        : response.Printer with
                        {
                            SelectedName = "Queue-B",
                            StripsQueue = "Queue-B",
                            FullPhotoQueue = "Queue-B",
                            Copies = 4,
                        },
                },
                default);
            _config = await new DeviceConfigStore(NativeDatabase).LoadAsync(default) ?? throw new IOException("config_B_missing");
            // Review must reopen from stored state while `_config` is B.
            if (!await ReopenNativeAiReviewAsync())
            {
                throw new IOException("product_review_not_reopened");
            }
            // Waits until the survey overlay appears or finalizing ends, fills the first text box,
            // advances the survey, then waits for finalizing to finish.
            FinishPhoto_Click(this, new RoutedEventArgs());
            while (_guestChoiceOverlay is null && _nativeFinalizing)
            {
                await Task.Delay(20);
            }
            GuestControl<TextBox>(null).Text = "Gast";
            GuestControl<Button>("guest-survey-next").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            while (_nativeFinalizing)
            {
                await Task.Delay(20);
            }
            // Exactly one print submission is expected, and any other count throws with the status
            // texts.
            if (spooler.Submitted.Count != 1)
            {
                throw new IOException(
                    $"product_print_submission_count:{product}:{spooler.Submitted.Count}; {PhotoActionStatusText.Text}; {RuntimeDescriptionText.Text}");
            }
            var submission = spooler.Submitted.Single();
            var payload = submission.Payload as AgentPayload;
            var settings = payload?.Photo?.Settings;
            // Even with B loaded, the job must use A's queue and driver signature, and settings
            // equal to A's once both are JSON-serialized.
            check(
                "product_recovery_print_A_under_B_" + product,
                _config.DesiredVersion == "B"
                    && submission.Printer == printContext.Queue
                    && payload?.ExpectedDriverSignature == printContext.DriverSignature
                    && JsonSerializer.Serialize(settings) == JsonSerializer.Serialize(printContext.Settings),
                null);
            // With A restored, a strip job must go to the strips queue with `DoubleStrip` true,
            // and a full photo to the full queue with it false.
            _config = configA;
            check(
                "product_exact_print_" + product,
                submission.Printer == (product == "two_strips_cut" ? "DNP DS620 strips" : "DNP DS620 full")
                    && settings?.DoubleStrip == (product == "two_strips_cut"),
                settings);
            // The printed image must match the template: 600x1800 for strips, 1200x1800 for the
            // full photo.
            var imagePath = payload?.Photo?.ImagePath ?? throw new IOException();
            var bitmap = LoadBitmapFromFile(imagePath, 0);
            check(
                "product_WPF_geometry_" + product,
                bitmap.PixelWidth == (product == "two_strips_cut" ? 600 : 1200) && bitmap.PixelHeight == 1800,
                null);

            // Creates the device key file before the media client's signer is pointed at that same
            // path.
            await new DeviceIdentityService(NativeDatabase, Path.Combine(productRoot, "device.key"), null)
                .GetOrCreateAsync(default);
            var mediaApi = new CydaTroMediaApiClient(
                http,
                _ => Task.FromResult("synthetic-key"),
                new DeviceRequestSigner(Path.Combine(productRoot, "device.key"), null));
            // Two passes of up to 50 items each, first with `false` and then with `true`. The
            // second pass's result must show no failures, at least two stored objects, and each
            // object reading back as it was stored.
            var uploader = new MediaUploadWorker(outbox, mediaApi, null, null, null);
            await uploader.RunPassAsync(false, default, 50);
            var upload = await uploader.RunPassAsync(true, default, 50);
            check(
                "product_HTTP_media_readback_" + product,
                upload.Failed == 0
                    && wire.Objects.Count >= 2
                    && wire.Objects.All(entry => wire.MatchesReadBack(entry.Key, entry.Value)),
                upload);
            // The product ends idle with no session, one claim and one print submission, so the
            // upload added neither a claim nor a print.
            check(
                "product_idle_one_claim_print_" + product,
                _session.State == BoothSessionState.Idle
                    && _nativeSession is null
                    && wire.Claims == 1
                    && spooler.Submitted.Count == 1,
                null);
        }
    }
}
