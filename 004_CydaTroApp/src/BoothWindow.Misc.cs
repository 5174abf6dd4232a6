/*
 * Supports the booth window's service menu, review timing, smoke checks and media uploads. Service
 * PIN entry and update progress are kept on screen through keypad calls and dispatcher-posted
 * text. The review phase is completed automatically after a timed wait, but only while a set of
 * ownership conditions still holds. Smoke-check inputs are gathered from printer, service, bridge
 * and recording probes, with each probe failure leaving its value null rather than failing the
 * whole check. Media uploads get a transport that re-checks the upload owner against the stored
 * enrollment around every device-key request.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Core.Sync;
using CydaTro.Hardware.Media;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App
{
    public partial class BoothWindow : Window, IRemoteCommandExecutor
    {
        /// <summary>
        /// BeginSubmit yielding null ends the call at once. A true EndSubmit closes the dialog.
        /// Cancellation ends silently, and any other failure logs only the exception type and shows
        /// a retry message.
        /// </summary>
        async Task SubmitServicePinAsync(ServicePinKeypad keypad, Window dialog, CancellationTokenSource cts, Func<bool> isClosed, Action refresh)
        {
            string? pin = keypad.BeginSubmit();
            if (pin == null) return;
            refresh();
            try
            {
                var outcome = await VerifyServicePinAndOpenAsync(pin, "sneltoets", cts.Token);
                // The dialog may have closed during the await, so the keypad and refresh callback
                // are left alone in that case.
                if (isClosed()) return;
                if (keypad.EndSubmit(outcome))
                {
                    dialog.Close();
                    return;
                }
                refresh();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AppendRuntimeLog("Servicecode-controle mislukt: " + ex.GetType().Name);
                if (!isClosed())
                {
                    keypad.FailSubmit("Servicecode kon niet worden gecontroleerd. Probeer het opnieuw.");
                    refresh();
                }
            }
        }

        static void PressServicePinKey(ServicePinKeypad keypad, char ch, Action refresh)
        {
            keypad.Press(ch);
            refresh();
        }

        void ShowServiceUpdateText(ServiceMenuGrant grant, string text)
        {
            // Only the grant of the current service opening may write the text, so late progress
            // from an earlier opening is dropped.
            if (IsCurrentServiceOpening(grant)) ServiceUpdateText.Text = text;
        }

        void ReportServiceUpdateProgress(ServiceMenuGrant grant, OperatorUpdateRelease release, int percent)
        {
            // The progress callback is posted to the dispatcher, and the grant check runs when the
            // post is delivered, not when it is sent.
            Dispatcher.BeginInvoke(new Action(() => ShowServiceUpdateText(grant, $"Versie {release.Version} downloaden: {percent}%")));
        }

        async Task CompleteReviewWhenDueAsync(long generation, NativeSessionToken owner, LocalDeviceConfig config, long epoch)
        {
            // Any change makes the wait give up: a newer timing generation, a different session
            // token or config object, a new unpair epoch, a pending unpair, an open service menu,
            // a start or finalize in progress, or leaving Review.
            bool StillOwned() => generation == _reviewTimingGeneration && ReferenceEquals(owner, _nativeSession) && ReferenceEquals(config, _config) && epoch == EnrollmentStateStore.CurrentUnpairEpoch && !ServerUnpairPending && !ServiceMenuOpenAnywhere && !_nativeStarting && !_nativeFinalizing && _session.State == BoothSessionState.Review && _guestPhase == GuestPhase.Review;

            try
            {
                // Without experience settings the review lasts 12 seconds. A false result means
                // ownership was lost, so nothing is completed.
                if (!await SessionTiming.WaitOwnedAsync(SessionTiming.Review(config.Experience?.Session.ReviewSeconds ?? 12d), StillOwned, _remoteCommandLifetime.Token, null)) return;
                // A pending AI strip leaves the session in Review and keeps the generation
                // unchanged.
                if (_aiStripPending) return;
                // Bumping the generation first makes any other waiter still holding the old value
                // fail StillOwned.
                _reviewTimingGeneration++;
                _session.Complete();
                await FinalizeCompletedSessionAsync();
            }
            catch (Exception ex)
            {
                AppendRuntimeLog("Automatisch bewaren niet afgerond: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// If the printer inventory throws, the spooler and queue values all stay null, meaning
        /// unknown.
        /// </summary>
        SmokeInputs CollectSmokeInputs(string? queue, bool desiredConfirmed, string? applied, string? runtime, bool? cameraFresh)
        {
            string? spoolerStatus = null;
            bool? queueInstalled = null;
            bool? queueOffline = null;
            try
            {
                var inventory = new WindowsPrinterInventory().GetCurrent();
                spoolerStatus = inventory.SpoolerStatus;
                // A blank queue name leaves both queue values null. With a name that matches no
                // printer, installed is false and offline stays null.
                if (!string.IsNullOrWhiteSpace(queue))
                {
                    var printer = inventory.Printers.FirstOrDefault(x => string.Equals(x.Name, queue, StringComparison.OrdinalIgnoreCase));
                    queueInstalled = printer != null;
                    queueOffline = printer?.WorkOffline;
                }
            }
            catch { }
            // The bridge counts as listening if the service port answers or the app's own bridge
            // passes the probe.
            using var http = new HttpClient();
            // The app's own bridge counts only when it answers the signed status probe on loopback.
            bool appBridgeAnswers = _bridge is { } bridge && _bridgeToken is { } token
                && LocalBridgeStatusProbe.ReadAsync(http, bridge.Port, token, CancellationToken.None).GetAwaiter().GetResult();
            // The desired version is only reported, as the applied one, when the caller says it is
            // confirmed.
            return new SmokeInputs
            {
                BridgeServiceStatus = ServiceState("CydaTroBridge"),
                WatchdogServiceStatus = ServiceState("CydaTroWatchdog"),
                BridgeListening = BridgeServiceListening(BridgePort) || appBridgeAnswers,
                SpoolerStatus = spoolerStatus,
                SelectedQueue = queue,
                SelectedQueueInstalled = queueInstalled,
                SelectedQueueOffline = queueOffline,
                DesiredVersion = desiredConfirmed ? applied : null,
                AppliedVersion = applied,
                RuntimeVersion = runtime,
                CameraFrameFresh = cameraFresh
            };
        }

        static (bool MicrophoneAvailable, bool EncoderAvailable, long? FreeBytes) ProbeRecordingPrerequisites(string? microphoneId)
        {
            // Only whether a microphone opened matters. The handle is disposed when the method
            // returns.
            using var microphone = MediaFoundationMicrophone.Open(out string? error, microphoneId);
            // The encoder check reports into the same text. Neither message leaves this method.
            bool encoderAvailable = Mp4Decoder.EncoderAvailable(out error);
            long? freeBytes = null;
            // Free space stays null when the data directory's root or its drive cannot be read.
            try { freeBytes = new DriveInfo(Path.GetPathRoot(AppPaths.DataDirectory)!).AvailableFreeSpace; } catch { }
            return (microphone != null, encoderAvailable, freeBytes);
        }

        /// <summary>
        /// Playback results are valid only for the latest review video generation, while still in
        /// Review with guest access and no cancellation.
        /// </summary>
        bool ReviewPlaybackIsCurrent(int generation, CancellationToken ct) => generation == _reviewVideoGeneration && _guestPhase == GuestPhase.Review && NativeGuestHasAccess && !ct.IsCancellationRequested;

        /// <summary>
        /// The last media failure overwrites any earlier one.
        /// </summary>
        sealed class ReviewPlaybackFailure
        {
            public Exception? Error;
            public void OnMediaFailed(object? sender, ExceptionRoutedEventArgs e) => Error = e.ErrorException;
        }

        /// <summary>
        /// Counts media-opened events and keeps the text of the last failure.
        /// </summary>
        sealed class SmokePlaybackProbe
        {
            public string? Error;
            public int Opened;
            public void OnMediaFailed(object? sender, ExceptionRoutedEventArgs e) => Error = e.ErrorException.ToString();
            public void OnMediaOpened(object? sender, RoutedEventArgs e) => Opened++;
        }

        static DecodedVideoFacts DecodeSmokeVideo(string path) => Mp4Decoder.Decode(path, 2000);

        /// <summary>
        /// Built counts how many times Create was called.
        /// </summary>
        sealed class SmokeTestimonialFactory
        {
            public int Built;
            public ITestimonialSources Create()
            {
                Built++;
                return new SmokeTestimonialSources(320, 240, TestimonialFps, 48000, 1, 523d);
            }
        }

        static async Task<string> LoadDeviceKeyAsync(DeviceCredentialService credentials, CancellationToken ct) => (await credentials.GetOrCreateAsync(ct)).DeviceKey;

        /// <summary>
        /// The payload's "owner" object is read with web defaults (camelCase, case-insensitive). A
        /// missing or non-object value leaves the owner to be resolved later.
        /// </summary>
        IMediaUploadTransport CreateOwnerBoundTransport(LeasedItem item, DeviceCredentialService credentials, LocalDatabase db, HttpClient http)
        {
            MediaUploadOwner? owner;
            using (var payload = JsonDocument.Parse(item.PayloadJson))
            {
                owner = payload.RootElement.TryGetProperty("owner", out var value) && value.ValueKind == JsonValueKind.Object
                    ? value.Deserialize<MediaUploadOwner>(new JsonSerializerOptions(JsonSerializerDefaults.Web))
                    : null;
            }

            async Task EnsureOwnerAsync(CancellationToken ct)
            {
                // The looked-up owner is stored in the captured variable, so later calls skip the
                // lookup.
                if (owner == null)
                {
                    using var payload = JsonDocument.Parse(item.PayloadJson);
                    // "session" is checked before "media". GetProperty throws if the chosen element
                    // has no sessionId.
                    string? sessionId = payload.RootElement.TryGetProperty("session", out var session)
                        ? session.GetProperty("sessionId").GetString()
                        : payload.RootElement.TryGetProperty("media", out var entry)
                            ? entry.GetProperty("sessionId").GetString()
                            : null;
                    if (sessionId != null) owner = await new NativeSessionStore(db).UploadOwnerAsync(sessionId, ct);
                }
                // With no owner from the payload or the session store, every upload request fails.
                if (owner == null) throw new InvalidOperationException("media_owner_unavailable");
                var enrollment = await new EnrollmentStateStore(db).LoadAsync(ct);
                // The stored enrollment must be "enrolled" and match the owner's tenant, device
                // and enrollment IDs.
                if (ServerUnpairPending || enrollment?.Status != "enrolled" || enrollment.TenantId != owner.TenantId || enrollment.DeviceId != owner.DeviceId || enrollment.EnrollmentId != owner.EnrollmentId)
                    throw new InvalidOperationException("media_owner_changed");
            }

            async Task<string> DeviceKeyAsync(CancellationToken ct)
            {
                // The owner is checked again after the credential fetch, so an enrollment change
                // during GetOrCreateAsync still blocks the key.
                await EnsureOwnerAsync(ct);
                var credential = await credentials.GetOrCreateAsync(ct);
                await EnsureOwnerAsync(ct);
                return credential.DeviceKey;
            }

            // The same owner check is also passed to the transport itself.
            return new OwnerBoundMediaTransport(new CydaTroMediaApiClient(http, DeviceKeyAsync, new DeviceRequestSigner(AppPaths.DevicePrivateKeyPath, null)), EnsureOwnerAsync);
        }

        void AssertCurrentCashOwner(long epoch, Ci2KeystrokeReceipt receipt, SqliteConnection connection)
        {
            // The epoch was captured by the caller. A mismatch or a pending unpair throws before
            // the journal check runs.
            if (ServerUnpairPending || epoch != EnrollmentStateStore.CurrentUnpairEpoch) throw new InvalidOperationException("cash2_owner_changed");
            Ci2KeystrokeJournal.AssertCashOwner(receipt, connection);
        }

        static string WriteSolidPng(string root, string name, byte r, byte g, byte b, int w, int h)
        {
            string path = Path.Combine(root, name + ".png");
            // Rgb24 uses three bytes per pixel and a stride of w*3. For example, w=2 and h=1 gives
            // six bytes: r,g,b,r,g,b.
            byte[] pixels = new byte[w * h * 3];
            for (int i = 0; i < w * h; i++)
            {
                pixels[i * 3] = r;
                pixels[i * 3 + 1] = g;
                pixels[i * 3 + 2] = b;
            }
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(w, h, 96d, 96d, PixelFormats.Rgb24, null, pixels, w * 3)));
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
            return path;
        }

        /// <summary>
        /// Builds a test config with AI backgrounds, two sample looks, one photo, no payment,
        /// print, QR or cash interface. It saves the config and reloads it into _config.
        /// </summary>
        async Task SaveVirtualBackgroundTestConfigAsync(DeviceConfigResponse baseResponse, string pick, string[] modes)
        {
            var looks = new DeviceExperienceLooks
            {
                BackgroundEnabled = true,
                BackgroundMode = "ai",
                BackgroundPick = pick,
                ChromaEdgeRefine = 25d,
                ChooserSeconds = 30d,
                Backgrounds =
                [
                    new DeviceExperienceLookBackground { Id = "blue", Label = "Blauw", Url = "https://synthetic.invalid/vb/blue.png" },
                    new DeviceExperienceLookBackground { Id = "orange", Label = "Oranje", Url = "https://synthetic.invalid/vb/orange.png" }
                ]
            };
            // The with-expressions copy the records, so every field not set here keeps its
            // baseResponse value.
            var response = baseResponse with
            {
                CashInterface2 = null,
                Experience = baseResponse.Experience with
                {
                    Looks = looks,
                    Session = baseResponse.Experience.Session with { CaptureModes = modes, PhotoCount = 1 },
                    Payment = new DeviceExperiencePayment { Paid = false },
                    Outputs = new DeviceExperienceOutputs { PrintActive = false, QrActive = false }
                }
            };
            await new DeviceConfigStore(NativeDatabase).SaveAsync(response, default);
            // The config is reloaded rather than assigned from response, so _config holds whatever
            // the store returns. A null load throws.
            _config = await new DeviceConfigStore(NativeDatabase).LoadAsync(default) ?? throw new Exception("vb_config_missing");
        }
    }
}
