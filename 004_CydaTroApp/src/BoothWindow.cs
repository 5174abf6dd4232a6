/*
 * Handles the booth window's camera work. It detects a DSLR through an adapter, picks DSLR or
 * webcam capture for each session step, checks and persists every captured original, and reports
 * camera state to telemetry and the heartbeat. CaptureSessionPhotoAsync runs the capture path: it
 * checks the sequence and step claims, detects the camera if no report exists yet, and chooses a
 * plan. It then retries the DSLR under fault-classified recovery, may fall back to the webcam, and
 * passes each file through KeepOriginalAsync. The fields _dslrReport, _lastOriginal,
 * _lastOriginalRefusal and _cameraRecovery are shared with PublishCameraTelemetry and
 * DescribeCameraHardware, so most changes to them are followed by a publish. The Cash2 properties
 * at the end gate the guest screen on the second cash interface and the guest offer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CydaTro.Core.Cameras;
using CydaTro.Core.Payments;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Hardware.Camera;
using CydaTro.Infrastructure.Networking;

namespace CydaTro.App
{
    public partial class BoothWindow : Window, IRemoteCommandExecutor
    {
        /// <summary>
        /// False when no detection report exists yet; otherwise the device must be connected and
        /// its profile must be Confirmed or Unknown, not merely found.
        /// </summary>
        private bool DslrConnected => _dslrReport is { DeviceConnected: true }
            && _dslrProfile?.Detection is CameraCapabilityStatus.Confirmed or CameraCapabilityStatus.Unknown;

        /// <summary>
        /// Parsed afresh from _config.Camera on every read, so a config change takes effect at the
        /// next access; methods that need consistent values copy it into a local once.
        /// </summary>
        private CameraSettings CurrentCameraSettings => CameraSettingsConfig.Parse(_config.Camera);

        /// <summary>
        /// Lets the heartbeat loop sleep up to the delay; the result is true when RequestHeartbeat
        /// woke it early and false when the delay simply ran out.
        /// </summary>
        internal Task<bool> WaitForHeartbeatWakeAsync(TimeSpan delay, CancellationToken ct)
            => _heartbeatWake.WaitAsync(delay, ct);

        private void RequestHeartbeat()
        {
            // The lock plus the count check keep the count at most 1, so several requests before
            // the loop wakes collapse into one early heartbeat.
            lock (_heartbeatWake)
                if (_heartbeatWake.CurrentCount == 0) _heartbeatWake.Release();
        }

        internal (LocalDeviceConfig Owner, Dictionary<string, object?> Camera) ReadHeartbeatCamera()
        {
            var now = DateTimeOffset.UtcNow;
            var source = CurrentCameraSettings.Source;
            var pipeline = (TimeSpan?)null;
            // Only the native guest path that owns the webcam refreshes camera health here;
            // otherwise the snapshot last reported elsewhere is returned unchanged.
            if (NativeGuestOwned && !OnlineEditionOwnsWebcam && source != CameraSourcePreference.DslrOnly)
            {
                // Frame age matters only when the webcam is the capture source: webcam-only mode,
                // or a non-exclusive mode with no connected DSLR.
                if (source == CameraSourcePreference.WebcamOnly || !DslrConnected)
                {
                    // A frame counts only while the camera is ready and the active route still
                    // equals the current one; after a route switch this is null and "unknown" is
                    // reported.
                    pipeline = _cameraReady && _activeWebcamRoute == CurrentWebcamRoute
                        ? _cameraService.VerifiedPhotoFrameAge(now)
                        : null;
                    if (pipeline is { } age)
                        NativeHealthSnapshot.ReportCameraFrame(true, age, null, "native", now);
                    else
                        NativeHealthSnapshot.ReportCameraWithoutFrame("unknown", null, "native");
                }
            }
            // _config is returned as an owner token so the acknowledgement can tell whether the
            // config was replaced in between.
            return (_config, (Dictionary<string, object?>)NativeHealthSnapshot.Camera(now));
        }

        internal void AcknowledgeCameraHeartbeat(LocalDeviceConfig owner, bool cameraReady)
        {
            // The reference check stops a heartbeat built from a replaced config from completing a
            // waiter that belongs to the new config.
            if (cameraReady && ReferenceEquals(owner, _config)) _cameraHeartbeatWaiter?.TrySetResult(true);
        }

        private async Task<bool> WaitForReadyCameraHeartbeatAsync(LocalDeviceConfig owner, CancellationToken ct)
        {
            // Fails at once unless the current snapshot already says "ready"; the wait only
            // confirms that a ready heartbeat went out and was acknowledged.
            if (!ReferenceEquals(owner, _config) || ReadHeartbeatCamera().Camera?["status"] as string != "ready")
                return false;
            // Asynchronous continuations keep TrySetResult, called from the heartbeat side, from
            // running this method's continuation inline.
            var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _cameraHeartbeatWaiter = waiter;
            RequestHeartbeat();
            // Timeout after 5 seconds yields false, while cancellation propagates; finally clears
            // the field only if no newer waiter replaced it.
            try { return await waiter.Task.WaitAsync(TimeSpan.FromSeconds(5), ct); }
            catch (TimeoutException) { return false; }
            finally { if (ReferenceEquals(_cameraHeartbeatWaiter, waiter)) _cameraHeartbeatWaiter = null; }
        }

        private void PublishCameraTelemetry()
        {
            var settings = CurrentCameraSettings;
            // Read once so every snapshot field comes from the same report, even if a detection
            // replaces _dslrReport meanwhile.
            var report = _dslrReport;
            // Source per model.md §10: `webcam_only` toont de echte webcambron, niet de al
            // ter plekke aangesloten DCC-bron; `dslr_only` blijft bewust bij de DCC-bron.
            CameraTelemetrySnapshot snapshot = new()
            {
                Source = settings.Source switch
                {
                    CameraSourcePreference.DslrOnly => DslrConnected ? "dslr_dcc" : "none",
                    CameraSourcePreference.WebcamOnly => _cameraReady ? "uvc" : "none",
                    _ => DslrConnected ? "dslr_dcc" : (_cameraReady ? "uvc" : "none")
                },
                DccOwner = _dslrAdapter is null ? "none" : _dslrAdapter.Owner.ToString().ToLowerInvariant() switch
                {
                    "notinstalled" => "not_installed",
                    "notrunning" => "not_running",
                    "notresponding" => "not_responding",
                    var owner => owner
                },
                Selection = report?.Selection switch
                {
                    CameraSelectionState.Selected => "selected",
                    CameraSelectionState.None => "no_camera",
                    CameraSelectionState.Ambiguous => "ambiguous",
                    CameraSelectionState.Missing => "configured_missing",
                    CameraSelectionState.SelectFailed => "select_failed",
                    _ => "dcc_unavailable"
                },
                SelectedCameraId = report?.Serial,
                ConfiguredCameraId = settings.SelectedCameraId,
                Model = report?.DeviceName,
                CatalogModel = report?.Catalog?.Model,
                Cameras = report?.Cameras ?? Array.Empty<DccCameraEntry>(),
                Capabilities = report?.Capabilities,
                Recovery = _cameraRecovery,
                LastFault = report?.Fault,
                DetectedAt = _dslrDetectedAtUtc,
                OutputMode = settings.OutputMode.ToString().ToLowerInvariant(),
                RequestedWidth = settings.RequestedWidth,
                RequestedHeight = settings.RequestedHeight,
                LastOriginal = _lastOriginal,
                LastRefusal = _lastOriginalRefusal,
                Slomo = _cameraService.SlomoEvidence
            };
            CameraTelemetry.Publish(snapshot);
        }

        /// <summary>
        /// Created lazily on first use; PublishCameraTelemetry reads _dslrAdapter directly and
        /// reports the owner as "none" until then.
        /// </summary>
        private DigiCamControlAdapter DslrAdapter => _dslrAdapter ??= new DigiCamControlAdapter();

        /// <summary>
        /// Releases the old key's step claims before switching keys, then clears the last started
        /// sequence so the new session's first capture is not blocked.
        /// </summary>
        private void BeginCameraSession()
        {
            _captureClaims.Release(_cameraSessionKey);
            _cameraSessionKey = Guid.NewGuid().ToString("n");
            _lastStartedCaptureSequence = null;
        }

        private async Task<CameraModelProfile> DetectDslrAsync(CancellationToken cancellationToken = default)
        {
            // Any exception turns into a report with only adapter availability set, so the
            // profile, timestamp and telemetry below are still refreshed.
            try { _dslrReport = await DslrAdapter.DetectAsync(CurrentCameraSettings, cancellationToken); }
            catch { _dslrReport = new CameraDetectionReport(DslrAdapter.IsAvailable, false, null, false, false, false); }
            _dslrProfile = _cameraTests.Apply(CydaTro.Core.Cameras.CameraCompatibility.Describe(_dslrReport));
            _dslrDetectedAtUtc = DateTimeOffset.UtcNow;
            PublishCameraTelemetry();
            return _dslrProfile;
        }

        /// <summary>
        /// Builds the Dutch status line for staff. It always starts with readiness and the
        /// slow-motion service line, then adds DSLR details according to how far detection got.
        /// </summary>
        private string DescribeCameraHardware()
        {
            var profile = _dslrProfile;
            string prefix = CameraReadiness.Describe(CameraTelemetry.Current) + " " + SlomoServiceLine() + " ";
            if (profile is null) return prefix + "Spiegelreflex: nog niet gezocht.";
            // A known serial wins; the ambiguous and missing-camera hints appear only when no
            // serial was reported.
            string found = _dslrReport?.Serial is { } id ? $" ID {id}." :
                _dslrReport?.Selection is CameraSelectionState.Ambiguous ? " Meerdere camera's: kies er één in Beheer → Camera & printer." :
                _dslrReport?.Selection is CameraSelectionState.Missing ? " Gekozen camera " + CurrentCameraSettings.SelectedCameraId + " niet aangesloten." : "";
            var capabilities = _dslrReport?.Capabilities is { } caps
                ? $" Live view: {caps.LiveView.Wire()} ({caps.LiveView.WireSource()}), video: {caps.Video.Wire()}, AF: {caps.Autofocus.Wire()}, overdracht: {caps.FileTransfer.Wire()}."
                : "";
            // Evidence from the last kept original is shown only when one exists; the hash is cut
            // to its first 12 characters.
            var evidence = _lastOriginal is { } original
                ? $"{found}{capabilities} Laatste origineel: {original.Width}×{original.Height}, {original.Bytes / 1024} kB{(original.HasExif ? ", met EXIF" : "")}, {original.PersistedAtUtc:HH:mm:ss}, sha {original.Sha256[..12]}, bewijs {CameraOriginal.WireProof(original.Proof)}."
                : found + capabilities;
            var refusal = _lastOriginalRefusal is not null ? " Laatste weigering: " + _lastOriginalRefusal : "";
            // Confirmed or Unknown profiles get the test summary and evidence; any other status
            // shows only model, note and refusal.
            return profile.Detection is CameraCapabilityStatus.Confirmed or CameraCapabilityStatus.Unknown
                ? prefix + $"Spiegelreflex: {profile.Model} gevonden. {CameraTestLedger.Summarize(profile)}. {profile.Note}{evidence}{refusal}"
                : prefix + $"Spiegelreflex: {profile.Model}. {profile.Note}{refusal}";
        }

        private async Task<CameraCaptureResult> CaptureSessionPhotoAsync(string capturePath, int step, CancellationToken cancellationToken, string? sessionKey = null, bool allowUvcFallback = true)
        {
            // Incremented on every call, including calls refused below, so each request gets a
            // distinct number.
            var sequence = ++_captureSequence;
            // Judged against _lastStartedCaptureSequence, which is set only after the claim checks
            // pass, so a refused claim never counts as a started capture.
            if (!CameraCaptureRules.AllowCapture(sequence, _lastStartedCaptureSequence))
                return new CameraCaptureResult(false, null, "Opname wordt al gemaakt.", 0, 0);
            // A claim binds (session key, step) to a path; a repeated request for the same step is
            // a replay rather than a new shot.
            var claim = _captureClaims.Claim(sessionKey ?? _cameraSessionKey, step, capturePath);
            if (claim.Result == CaptureClaimResult.SameClaim)
            {
                var requestId = $"{sessionKey ?? _cameraSessionKey}#{step}";
                // Reuse requires the file to exist, replay verification against "key#step" to
                // return a record, and the system decoder to read it at that recorded size.
                var existing = File.Exists(claim.Claim?.CaptureId) ? await Task.Run(() => CameraOriginal.VerifyReplay(claim.Claim!.CaptureId!, requestId), cancellationToken) : null;
                var decoded = existing is not null && await Task.Run(() => SystemDecodes(claim.Claim!.CaptureId!, existing.Width, existing.Height), cancellationToken);
                // A replay that fails any check is refused as corrupt rather than recaptured, so
                // one step never ends up with two different originals.
                if (decoded)
                    return new CameraCaptureResult(true, claim.Claim!.CaptureId!, "Bestaande opname hergebruikt.", existing!.Width, existing.Height);
                _lastOriginalRefusal = CameraOriginal.Describe(OriginalRefusal.CorruptCapture);
                return new CameraCaptureResult(false, null, _lastOriginalRefusal, 0, 0);
            }
            if (claim.Result == CaptureClaimResult.OtherSession)
                return new CameraCaptureResult(false, null, "Deze opname hoort al bij een andere sessie.", 0, 0);
            _lastStartedCaptureSequence = sequence;
            // Detection happens lazily on the first capture; after that, only recovery triggers a
            // redetect.
            if (_dslrReport is null) await DetectDslrAsync(cancellationToken);
            // A missing report becomes an all-false one, and the webcam is offered only when
            // fallback is allowed and the camera is ready.
            var plan = CameraCompatibility.Choose(_dslrReport ?? new CameraDetectionReport(false, false, null, false, false, false), allowUvcFallback && _cameraReady, CurrentCameraSettings.Source);
            if (plan.Backend == CameraBackend.None)
                return new CameraCaptureResult(false, null, plan.Reason, 0, 0);
            if (!allowUvcFallback && plan.Backend != CameraBackend.Dslr)
                return new CameraCaptureResult(false, null, "dslr_not_found", 0, 0);
            if (plan.Backend == CameraBackend.Dslr)
            {
                // The loop ends only by returning a kept shot, by breaking when recovery chooses
                // the webcam, or by an exception such as cancellation during the delay.
                for (var attempt = 0; ; )
                {
                    DslrCaptureResult shot;
                    try { shot = await DslrAdapter.CaptureAsync(capturePath, true, cancellationToken); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { shot = new DslrCaptureResult(false, null, 0, ex.Message); }
                    if (shot.Success && !string.IsNullOrEmpty(shot.FilePath))
                    {
                        // Memory-card copies need only an existing file; other transports also
                        // pass AcceptMaster's size check, using the reported byte count or the
                        // file length when that is 0.
                        var masterDecision = shot.Transport == CaptureTransport.MemoryCardCopy
                            ? new CameraMasterDecision(File.Exists(shot.FilePath), File.Exists(shot.FilePath) ? CameraMasterRefusal.None : CameraMasterRefusal.NoFile)
                            : CameraCaptureRules.AcceptMaster(File.Exists(shot.FilePath), shot.Bytes > 0 ? shot.Bytes : SafeLength(shot.FilePath));
                        if (masterDecision.Ok)
                        {
                            var (keptRecord, keptRefusal) = await KeepOriginalAsync(shot.FilePath!, sessionKey ?? _cameraSessionKey, step, CameraBackend.Dslr, shot.Transport, cancellationToken);
                            if (keptRecord is not null)
                                return new CameraCaptureResult(true, shot.FilePath, shot.Message, keptRecord.Width, keptRecord.Height);
                            // A rejected original becomes a failed shot carrying the refusal text,
                            // so it is classified and retried like a capture error.
                            shot = new DslrCaptureResult(false, null, 0, keptRefusal);
                        }
                    }
                    var fault = CameraFaults.Classify(shot.Message);
                    // The attempt count goes into Plan, which decides the delay, wake and redetect
                    // steps, and when to give up and use the webcam.
                    var recovery = CameraFaults.Plan(fault, attempt);
                    if (recovery.Action == CameraRetryAction.FallbackUvc)
                    {
                        _cameraRecovery = "fallback_uvc";
                        PublishCameraTelemetry();
                        break;
                    }
                    _cameraRecovery = "retrying";
                    attempt++;
                    await Task.Delay(recovery.DelayMs, cancellationToken);
                    if (recovery.Wake)
                        try { if (await DslrAdapter.WakeAsync(cancellationToken)) _cameraRecovery = "woke"; } catch { }
                    if (recovery.Redetect) { await DetectDslrAsync(cancellationToken); _cameraRecovery = "redetected"; }
                }
            }
            // After the DSLR gives up, the webcam is used only if fallback is allowed, it is
            // ready, and DSLR-only mode was not in force for a DSLR plan.
            if (!allowUvcFallback || !_cameraReady || (plan.Backend == CameraBackend.Dslr && CurrentCameraSettings.Source == CameraSourcePreference.DslrOnly))
                return new CameraCaptureResult(false, null, "dslr_capture_failed", 0, 0);
            var uvc = await _cameraService.CaptureLatestFrameAsync(capturePath, cancellationToken);
            if (!uvc.Success || string.IsNullOrEmpty(uvc.FilePath)) return uvc;
            var (kept, refusal2) = await KeepOriginalAsync(uvc.FilePath!, sessionKey ?? _cameraSessionKey, step, CameraBackend.Uvc, CaptureTransport.UvcDirect, cancellationToken);
            return kept is not null ? new CameraCaptureResult(true, uvc.FilePath, uvc.Message, kept.Width, kept.Height) : new CameraCaptureResult(false, null, refusal2 ?? "Webcamopname niet bewaard.", 0, 0);
        }

        /// <summary>
        /// Runs in order: inspect, build the record, verify decoding, optionally write the derived
        /// image, then persist the sidecar. Telemetry is published only on an inspection refusal or
        /// on success.
        /// </summary>
        private async Task<(CameraOriginalRecord? Record, string? Refusal)> KeepOriginalAsync(string path, string sessionKey, int step, CameraBackend backend, CaptureTransport transport, CancellationToken ct)
        {
            var settings = CurrentCameraSettings;
            var cameraId = backend == CameraBackend.Dslr ? _dslrReport?.Serial : null;
            var model = backend == CameraBackend.Dslr ? _dslrReport?.DeviceName : null;
            var (info, refusal, inspectMs) = await Task.Run(() => InspectCapturedOriginal(path, backend, transport), ct);
            if (info is null || refusal != OriginalRefusal.None)
            {
                _lastOriginalRefusal = CameraOriginal.Describe(refusal);
                // Only an inspection refusal deletes the file; decode and persist failures leave
                // it on disk.
                try { File.Delete(path); } catch { }
                PublishCameraTelemetry();
                return (Record: null, Refusal: _lastOriginalRefusal);
            }
            // The id "session#step" has the same form as the request id that VerifyReplay checks
            // on a later replay.
            var record = new CameraOriginalRecord($"{sessionKey}#{step}", Path.GetFileName(path), CameraOriginal.WireBackend(backend), model,
                info.Width, info.Height, settings.RequestedWidth, settings.RequestedHeight, info.Bytes, info.Sha256, info.HasExif,
                DateTimeOffset.UtcNow, CameraCompatibility.VendorOf(model), info.Proof)
            { CameraId = cameraId, RequestedOutcome = CameraSettingsConfig.RequestedOutcome(settings, info.Width, info.Height), InspectMs = inspectMs };
            var decodes = await Task.Run(() => SystemDecodes(path, info.Width, info.Height), ct);
            if (!decodes)
            {
                _lastOriginalRefusal = CameraOriginal.Describe(OriginalRefusal.NotDecodable);
                return (Record: null, Refusal: _lastOriginalRefusal);
            }
            // A derived image is written only in FixedRelease mode with both requested dimensions;
            // its outcome replaces the one computed from the raw size.
            if (settings.OutputMode == CameraOutputMode.FixedRelease && settings.RequestedWidth is { } w && settings.RequestedHeight is { } h)
            {
                var result = await Task.Run(() => WriteCapturedDerived(path, record, w, h), ct);
                record = record with { RequestedOutcome = result.Outcome };
            }
            // The sidecar record is what a replay verifies later; an original without one is refused.
            if (!await Task.Run(() => PersistCapturedOriginal(path, record), ct))
            {
                _lastOriginalRefusal = CameraOriginal.Describe(OriginalRefusal.PersistFailed);
                return (Record: null, Refusal: _lastOriginalRefusal);
            }
            // Success clears the last refusal and resets recovery to "idle" so telemetry no longer
            // shows the earlier fault.
            _lastOriginal = record;
            _lastOriginalRefusal = null;
            _cameraRecovery = "idle";
            PublishCameraTelemetry();
            return (Record: record, Refusal: null);
        }

        private static bool SystemDecodes(string path, int width, int height)
        {
            try
            {
                // With no bitmap cache the decoder reads lazily from the stream, so the stream
                // must stay open until the pixel copy below.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None).Frames[0];
                if (!CameraOriginal.WithinBounds(frame.PixelWidth, frame.PixelHeight, stream.Length))
                    return false;
                // The decoded size must equal the inspected size exactly; any mismatch counts as
                // not decodable.
                if (frame.PixelWidth != width || frame.PixelHeight != height)
                    return false;
                // Bytes per row are rounded up to whole bytes; for example 4000 pixels at 24 bits
                // gives (96000 + 7) / 8 = 12000.
                var stride = (frame.PixelWidth * frame.Format.BitsPerPixel + 7) / 8;
                var lastRow = new byte[stride];
                // Copying the last row forces the decoder through the image data, so a truncated
                // file throws here and yields false.
                frame.CopyPixels(new Int32Rect(0, frame.PixelHeight - 1, frame.PixelWidth, 1), lastRow, stride, 0);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static long SafeLength(string path)
        {
            // Any failure reads as 0 bytes, which the size check in AcceptMaster then judges.
            try { return new FileInfo(path).Length; }
            catch { return 0; }
        }

        /// <summary>
        /// Lists the cameras Windows reports without opening them; after 5 seconds WaitAsync throws
        /// TimeoutException to the caller.
        /// </summary>
        internal static async Task<IReadOnlyList<ListedCamera>> ListVideoCamerasWithoutOpeningAsync()
            => await Task.Run(ListPnPCamerasWithoutOpening).WaitAsync(TimeSpan.FromSeconds(5));

        internal static string DescribeListedCameras(IReadOnlyList<ListedCamera> cameras)
            => cameras.Count == 0
                ? "Windows meldt geen aangesloten videocamera."
                : $"Aangesloten volgens Windows ({cameras.Count}): "
                  + string.Join(", ", cameras.Select(c => c.Enabled ? c.Name : c.Name + " (uitgeschakeld)"))
                  + ". Niet geopend: het gastscherm gebruikt de webcam; kies de camera in Beheer.";

        /// <summary>
        /// Ready when no guest catalog parses, or when the offer was built for the current config
        /// object and carries a 64-character hash.
        /// </summary>
        private bool Cash2OfferReady =>
            NativeGuestCatalog.Parse(_config.GuestJson) is null
            || (ReferenceEquals(_cash2OfferConfig, _config) && _cash2Offer?.OfferHash is { Length: 64 });

        private bool Cash2NativeGuest
        {
            get
            {
                // Keystroke mode needs CashInterface2 to be a JSON object with enabled exactly
                // true and mode the string "keystroke"; any missing or differently typed property
                // gives false.
                var keystroke = _config.CashInterface2 is { ValueKind: JsonValueKind.Object } ci2
                    && ci2.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.True
                    && ci2.TryGetProperty("mode", out var mode) && mode.ValueKind == JsonValueKind.String
                    && mode.GetString() == "keystroke";
                return Ci2GuestAdmission.LocksGuest(keystroke, _config.Experience?.Payment.Paid ?? false, _config.Experience?.Payment.Mode, false);
            }
        }

        /// <summary>
        /// Locked while there is no native session, unless a start intent and the guest choice
        /// overlay are both present.
        /// </summary>
        private bool Cash2GuestLocked =>
            Cash2NativeGuest && _nativeSession is null && (_cash2StartIntent is null || _guestChoiceOverlay is null);
    }
}
