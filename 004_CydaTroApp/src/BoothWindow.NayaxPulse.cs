/*
 * Handles several jobs for the booth window: it draws an HTTPS QR code, lets an operator close a
 * session that is waiting for payment, loops designer start videos on the idle panel, and reports
 * confirmed payment pulses. A pulse is written to a JSON outbox before it is sent to the cloud API
 * under _nayaxSendGate. The server answer becomes a plan that may store a release.
 * ConsumeNayaxRelease later claims that release for a session, and RestoreNayaxRelease hands it
 * back if capture fails. A background loop calls DrainNayaxOutboxAsync every five seconds, and a
 * generation counter discards video preparations that have gone stale.
 */
using System.IO;
using System.Net.Http;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CydaTro.App;

public partial class BoothWindow : Window, CydaTro.Core.Runtime.IRemoteCommandExecutor
{
    private void ShowNativeQr(string url)
    {
        // Only absolute https URLs are accepted; any other string throws before a QR code is
        // built.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https")
            throw new InvalidOperationException("native_qr_url_invalid");
        using var generator = new QRCoder.QRCodeGenerator();
        // Error correction level M, with 6 pixels per module and quiet zones drawn around the
        // code.
        using var data = generator.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.M);
        using var stream = new MemoryStream(new QRCoder.PngByteQRCode(data).GetGraphic(6, drawQuietZones: true));
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the pixels during EndInit, so the stream can be disposed when the method
        // ends. Freeze then makes the bitmap immutable.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        NativeQrImage.Source = bitmap;
        NativeQrImage.Visibility = Visibility.Visible;
        // A published share takes priority, then a committed session; otherwise the text asks the
        // guest to scan and pay.
        NativeQrStatusText.Text = _nativeShare?.Status == "published"
            ? "Foto's online beschikbaar"
            : _nativeCommitted ? "Foto's worden klaargezet" : "Scan om te betalen";
    }

    private void CancelNativeSession_Click(object sender, RoutedEventArgs e)
    {
        // Clicks in any state other than WaitingForPayment are ignored.
        if (_session.State != CydaTro.Core.Sessions.BoothSessionState.WaitingForPayment) return;
        // The default result is No, so dismissing the dialog or pressing Enter leaves the session
        // waiting.
        var choice = System.Windows.MessageBox.Show(
            "Sluit deze wachtende sessie af na volledige betaling van CASH-Interface2?\n\n" +
            "Alleen kiezen als de klant in deze sessie alle ontvangen bedragen terug heeft gekregen (Imperium-retour): " +
            "het apparaat levert dan niets en kan een nieuwe sessie starten.",
            "Veegvak geleegd?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (choice != MessageBoxResult.Yes) return;

        CancelActiveFlow();
    }

    // --- Native startvideo (room signage asset on the idle signage panel) ------
    private async void ApplyNativeStartVideo(DeviceExperienceScreen screen)
    {
        // Video plays only while a session can start and the guest phase is Idle, Warning or
        // Start; in any other case playback and its state are cleared.
        if (!_session.CanStart || _guestPhase is not (GuestPhase.Idle or GuestPhase.Warning or GuestPhase.Start))
        {
            StopNativeStartVideo();
            return;
        }
        // Handlers are attached once per window. Subscribing twice would advance the playlist
        // twice on every MediaEnded.
        if (!_nativeVideoHooks)
        {
            _nativeVideoHooks = true;
            NativeStartVideoHost.SizeChanged += (_, _) => LayoutNativeStartVideo();
            NativeStartVideo.MediaOpened += (_, _) => LayoutNativeStartVideo();
            NativeStartVideo.MediaEnded += (_, _) =>
            {
                if (_nativeVideoFiles.Length == 0) return;
                // Wraps around the playlist: with 3 clips, index 2 becomes (2 + 1) % 3 = 0.
                _nativeVideoIndex = (_nativeVideoIndex + 1) % _nativeVideoFiles.Length;
                PlayNativeStartVideo();
            };
            NativeStartVideo.MediaFailed += (_, _) =>
            {
                NativeStartVideo.Visibility = Visibility.Hidden;
                NativeStartVideo.Stop();
                // Clearing the key makes the next ApplyNativeStartVideo with the same screen try
                // again instead of returning early.
                _nativeVideoKey = "";
                RuntimeDescriptionText.Text = "Startvideo kan niet worden afgespeeld; stilstaand beeld blijft beschikbaar.";
            };
        }

        // The whole loopable set is part of the fingerprint; the default clip
        // comes first.
        var @default = screen.BackgroundVideo;
        // The default clip goes first. DistinctBy keeps the first occurrence of a URL, so the
        // default keeps its place even if BackgroundVideos lists it again.
        var clips = (@default is null ? Array.Empty<DeviceExperienceVideo>() : new[] { @default })
            .Concat(screen.BackgroundVideos).DistinctBy(v => v.Url).ToArray();
        var contain = screen.BackgroundFit == "contain";
        // FormattableString keeps the per-clip coordinates stable across locales.
        var key = contain + "|" + string.Join("|", clips.Select(
            v => FormattableString.Invariant($"{v.Url}::{v.FocusX},{v.FocusY}")));
        // An unchanged fingerprint means this playlist is already running, so it is not restarted.
        if (_nativeVideoKey == key) return;
        StopNativeStartVideo();
        _nativeVideoContain = contain;
        // StopNativeStartVideo increments the generation. A run whose awaits finish after a newer
        // stop or apply sees a different value and returns without touching shared state.
        var generation = _nativeVideoGeneration;
        var files = new List<(DeviceExperienceVideo Clip, string File)>();
        foreach (var clip in clips)
        {
            string? file;
            // Cancellation of the remote command lifetime ends the method silently. Any other
            // failure counts as a clip that was not prepared.
            try { file = await ResolvePreparedDesignAssetAsync(clip.Url, _remoteCommandLifetime.Token); }
            catch (OperationCanceledException) { return; }
            catch (Exception) { file = null; }
            if (generation != _nativeVideoGeneration) return;
            // One missing clip abandons the whole playlist. The key is not stored, so a later call
            // with the same screen retries.
            if (file is null)
            {
                RuntimeDescriptionText.Text = "Startvideo niet lokaal voorbereid; stilstaand beeld blijft beschikbaar.";
                return;
            }
            files.Add((clip, file));
        }
        // files is empty when the screen has no clips at all, and then nothing plays.
        if (generation != _nativeVideoGeneration || files.Count == 0) return;
        _nativeVideoFiles = files.ToArray();
        // The key is stored only after every clip has resolved, so partial preparations are never
        // treated as current.
        _nativeVideoKey = key;
        PlayNativeStartVideo();
    }

    // A single-clip playlist stays seamless through Position = zero instead
    // of reopening the same file.
    private void PlayNativeStartVideo()
    {
        if (_nativeVideoFiles.Length == 0) return;
        var uri = new Uri(_nativeVideoFiles[_nativeVideoIndex].File);
        if (NativeStartVideo.Source == uri)
            NativeStartVideo.Position = TimeSpan.Zero;
        else
        {
            // The element stays hidden until MediaOpened runs the layout, which sizes it and makes
            // it visible.
            NativeStartVideo.Visibility = Visibility.Hidden;
            NativeStartVideo.Source = uri;
        }
        NativeStartVideo.Play();
    }

    // "cover" fills the host and crops the overflow, "contain" letterboxes;
    // both place the frame at the clip's designer focus point.
    private void LayoutNativeStartVideo()
    {
        if (_nativeVideoFiles.Length == 0) return;
        var focus = _nativeVideoFiles[_nativeVideoIndex].Clip;
        // Natural video size is zero until media opens, so StartVideoFrame returns Empty and the
        // element stays hidden.
        var frame = StartVideoFrame(NativeStartVideoHost.ActualWidth, NativeStartVideoHost.ActualHeight,
            NativeStartVideo.NaturalVideoWidth, NativeStartVideo.NaturalVideoHeight,
            _nativeVideoContain, focus.FocusX, focus.FocusY);
        if (frame.IsEmpty) return;
        NativeStartVideo.Width = frame.Width;
        NativeStartVideo.Height = frame.Height;
        Canvas.SetLeft(NativeStartVideo, frame.X);
        Canvas.SetTop(NativeStartVideo, frame.Y);
        NativeStartVideo.Visibility = Visibility.Visible;
    }

    // Pure geometry (MediaElement-free for testability): the rendered frame of
    // a <width,height> media element under the same rules as the old
    // background-size:cover/position focal-point preview on the designer.
    internal static Rect StartVideoFrame(double width, double height,
        double videoWidth, double videoHeight, bool contain, double focusX, double focusY)
    {
        if (width <= 0 || height <= 0 || videoWidth <= 0 || videoHeight <= 0)
            return Rect.Empty;
        // A host of 1920x1080 showing a 1080x1920 video: cover uses max(1.778, 0.5625) = 1.778,
        // giving a 1920x3413 frame; contain uses 0.5625, giving 607.5x1080.
        double scale = contain
            ? Math.Min(width / videoWidth, height / videoHeight)
            : Math.Max(width / videoWidth, height / videoHeight);
        double fittedWidth = videoWidth * scale;
        double fittedHeight = videoHeight * scale;
        // Focus values are clamped to 0..100. At 50 the leftover space splits evenly: contain
        // gives x = (1920 - 607.5) / 2 = 656.25, and cover gives y = (1080 - 3413) / 2 ≈ -1167, a
        // negative offset that crops.
        double x = (width - fittedWidth) * Math.Clamp(focusX, 0, 100) / 100.0;
        double y = (height - fittedHeight) * Math.Clamp(focusY, 0, 100) / 100.0;
        return new Rect(x, y, fittedWidth, fittedHeight);
    }

    private void StopNativeStartVideo()
    {
        // Bumping the generation invalidates any ApplyNativeStartVideo run that is still awaiting.
        _nativeVideoGeneration++;
        _nativeVideoKey = "";
        _nativeVideoFiles = Array.Empty<(DeviceExperienceVideo, string)>();
        _nativeVideoIndex = 0;
        NativeStartVideo.Stop();
        NativeStartVideo.Source = null;
        NativeStartVideo.Visibility = Visibility.Hidden;
    }

    private CydaTro.Infrastructure.Networking.CydaTroNayaxApiClient NayaxApi()
    {
        // The client is built once and then reused for every call.
        if (_nayaxApi is not null) return _nayaxApi;
        // Build a local signer so a later pipeline shutdown cannot dispose
        // the Nayax client mid-request.
        var database = new LocalDatabase();
        var identity = new DeviceIdentityService(database, AppPaths.DevicePrivateKeyPath);
        var credentials = new DeviceCredentialService(database, identity);
        var signer = new DeviceRequestSigner(AppPaths.DevicePrivateKeyPath);
        _nayaxApi = new CydaTro.Infrastructure.Networking.CydaTroNayaxApiClient(
            new HttpClient { BaseAddress = CloudApiBase.Resolve(), Timeout = TimeSpan.FromSeconds(15) }, credentials, signer);
        return _nayaxApi;
    }

    /// <summary>
    /// The outbox is created lazily, once, backed by a JSON file in the data directory.
    /// </summary>
    private CydaTro.Core.Payments.NayaxPulseOutbox PulseOutbox()
        => _nayaxOutbox ??= new CydaTro.Core.Payments.NayaxPulseOutbox(
            System.IO.Path.Combine(CydaTro.Infrastructure.Storage.AppPaths.DataDirectory, "nayax-pulse-outbox.json"));

    internal (int Pending, int Unresolved, string? BlockedReason) NayaxOutboxCounts()
    {
        // Any exception while opening or reading the outbox is reported as zero counts with the
        // reason pulse_outbox_unavailable.
        try
        {
            var outbox = PulseOutbox();
            return (outbox.Pending().Count, outbox.Unresolved().Count, outbox.BlockedReason);
        }
        catch
        {
            return (0, 0, "pulse_outbox_unavailable");
        }
    }

    // A confirmed pulse is durable before any network attempt.
    private async System.Threading.Tasks.Task ReportNayaxPulseAsync(CydaTro.Hardware.Payments.NayaxPulseEventArgs e)
    {
        // The key comes from the bridge session and sequence, so the same pulse always maps to the
        // same entry. The amount is the configured price, or 0 when there is no experience config.
        var entry = new CydaTro.Core.Payments.NayaxPulseOutboxEntry
        {
            Key = CydaTro.Core.Payments.NayaxPulseOutbox.KeyOf(e.Observation.BridgeSession, e.Observation.Sequence),
            BridgeSession = e.Observation.BridgeSession,
            Sequence = e.Observation.Sequence,
            DurationMs = e.Observation.DurationMs,
            Signal = e.Observation.Signal,
            AmountCents = _config.Experience?.Payment.PriceCents ?? 0,
            ObservedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        var availability = EvaluateLocalPaymentAvailability(
            CydaTro.Core.Payments.PaymentConnection.Nayax, hopperReady: true);
        // If either flag is off, the pulse is recorded as BlockedAtReceipt and never sent. The
        // audit line says whether that record was stored.
        if (!availability.AllowPulseInput || !availability.AllowCreditCreation)
        {
            var kept = PulseOutbox().Record(entry, CydaTro.Core.Payments.NayaxPulseOutboxState.BlockedAtReceipt, "blocked_at_receipt");
            await LogBlockedPaymentInputAsync("nayax-pulse", availability.Blocks);
            Dispatcher.Invoke(() => NayaxAudit(
                "puls HARD BLOCKED: " + string.Join(", ", availability.Blocks)
                + (kept ? " - vastgelegd voor beheer" : " - LET OP: niet duurzaam vastgelegd")));
            return;
        }
        // The pulse is still sent when persisting fails; only an audit warning marks the gap.
        var persisted = PulseOutbox().Record(entry, CydaTro.Core.Payments.NayaxPulseOutboxState.Pending);
        if (!persisted)
            Dispatcher.Invoke(() => NayaxAudit("LET OP: puls niet duurzaam vastgelegd (" + (PulseOutbox().BlockedReason ?? "schrijffout") + ")"));
        // The drain loop is started before sending, so an entry left Pending by this attempt is
        // picked up later.
        EnsureNayaxOutboxLoop();
        await SendNayaxPulseAsync(entry, e.Accepted, e.Simulated);
    }

    private void EnsureNayaxOutboxLoop()
    {
        // Interlocked.Exchange lets only the first caller start the loop. The flag is never reset,
        // so there is at most one loop per window.
        if (Interlocked.Exchange(ref _nayaxOutboxLoopStarted, 1) == 1) return;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            while (!_remoteCommandLifetime.Token.IsCancellationRequested)
            {
                // Cancellation during the delay throws outside the try and ends the loop. Drain
                // failures other than cancellation are swallowed so polling continues.
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(5), _remoteCommandLifetime.Token);
                try { await DrainNayaxOutboxAsync(); }
                catch (OperationCanceledException) { return; }
                catch { }
            }
        });
    }

    private async System.Threading.Tasks.Task SendNayaxPulseAsync(
        CydaTro.Core.Payments.NayaxPulseOutboxEntry entry,
        bool accepted,
        bool simulated)
    {
        // The gate serialises the drain loop and direct reports. The outbox state is read again
        // inside it.
        await _nayaxSendGate.WaitAsync();
        try
        {
            var current = PulseOutbox().Get(entry.Key);
            // An entry another send has already moved out of Pending is skipped. An entry that was
            // never stored is still sent.
            if (current is not null && current.State != CydaTro.Core.Payments.NayaxPulseOutboxState.Pending) return;
            // The config is captured now and compared by reference after the network call.
            var requestConfig = _config;
            var owner = await ConfigRequestOwner.CaptureAsync(NativeDatabase, _remoteCommandLifetime.Token);
            // A receipt is looked up only for ci2 and usb-terminal-key sources whose bridge
            // session has the owner prefix; [4..] drops the leading "ci2:".
            var receipt = entry.Source is "ci2" or "usb-terminal-key"
                && entry.BridgeSession.StartsWith("ci2:ci2ks-owner:", StringComparison.Ordinal)
                    ? await Cash2Journal.ReceiptAsync(entry.BridgeSession[4..])
                    : null;
            if (CydaTro.Core.Payments.PaymentInputSources.IsProtocolSource(entry.Source))
            {
                // For protocol sources the entry is blocked if tenant, device or enrollment differ
                // from the current owner, or if the config fingerprint changed and there is no
                // receipt. With a receipt, its owner, amount, key and fingerprint must all match
                // the entry.
                if (entry.OwnerTenant != owner.Tenant || entry.OwnerDevice != owner.Device
                    || entry.OwnerEnrollment != owner.Enrollment
                    || (entry.ConfigHash != requestConfig.ConfigFingerprint && receipt is null)
                    || (receipt is not null && (receipt.Facts.Owner.OwnerTenantId != owner.Tenant
                            || receipt.Facts.Owner.OwnerDeviceId != owner.Device
                            || receipt.Facts.Owner.OwnerEnrollmentId != owner.Enrollment
                            || receipt.Cents != entry.AmountCents
                            || receipt.Key != entry.BridgeSession[4..]
                            || receipt.Facts.Owner.ConfigFingerprint != entry.ConfigHash)))
                {
                    PulseOutbox().Apply(entry.Key, CydaTro.Core.Payments.NayaxPulseDisposition.BlockedAtReceipt,
                        "payment_owner_changed", null, System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    return;
                }
            }
            var config = NayaxConfig();
            // Terminal key, device path, enrollment and config hash are sent only for
            // usb-terminal-key. The terminal serial comes from the receipt's owner facts when a
            // receipt exists, otherwise from the captured config.
            var report = new CydaTro.Infrastructure.Networking.NayaxPulseReport
            {
                DurationMs = entry.DurationMs,
                Signal = entry.Signal,
                Sequence = entry.Sequence,
                BridgeSession = entry.BridgeSession,
                AmountCents = entry.AmountCents,
                PulseMs = config.PulseMs,
                PulseToleranceMs = config.PulseToleranceMs,
                DebounceMs = config.DebounceMs,
                ExpectedSignal = config.ExpectedSignal,
                TestMode = _nayaxTestMode,
                InputSource = CydaTro.Core.Payments.PaymentInputSources.IsProtocolSource(entry.Source)
                    ? entry.Source
                    : null,
                DevicePath = entry.Source == "usb-terminal-key" ? entry.DevicePath : null,
                TerminalKey = entry.Source == "usb-terminal-key" ? entry.TerminalKey : null,
                EnrollmentId = entry.Source == "usb-terminal-key" ? entry.OwnerEnrollment : null,
                ConfigHash = entry.Source == "usb-terminal-key" ? entry.ConfigHash : null,
                TerminalSerial = entry.Source == "usb-terminal-key" ? null : (receipt?.Facts.Owner ?? requestConfig).Experience?.Payment.TerminalSerial,
            };
            CydaTro.Core.Payments.NayaxReportPlan plan;
            CydaTro.Infrastructure.Networking.NayaxPulseResponse response;
            bool transportFailed;
            try
            {
                response = await NayaxApi().ReportPulseAsync(report, default);
                transportFailed = false;
                plan = CydaTro.Core.Payments.NayaxPulseReporting.Plan(
                    accepted, simulated, response.Ok, response.Duplicate, response.CreditId, response.Reason);
                // A duplicate that still carries a credit is a replayed grant.
                if (plan.Action == CydaTro.Core.Payments.NayaxReportAction.RemoteOnly
                    && !string.IsNullOrWhiteSpace(response.CreditId))
                    plan = new CydaTro.Core.Payments.NayaxReportPlan(
                        CydaTro.Core.Payments.NayaxReportAction.RemoteAndLocalApplied, "granted_replay");
            }
            catch (Exception)
            {
                // Any exception, including the 15-second timeout, is handled as a transport
                // failure with an empty response.
                response = new CydaTro.Infrastructure.Networking.NayaxPulseResponse();
                transportFailed = true;
                plan = CydaTro.Core.Payments.NayaxPulseReporting.TransportFailure();
            }
            // Transport failure maps to no_connection, a refusal maps to its reason or refused,
            // then duplicate, otherwise granted.
            if (entry.Source is "ci2" or "usb-terminal-key" && _ci2KsConfig is not null)
                NoteCi2ServerResult(transportFailed ? "no_connection" : !response.Ok ? response.Reason ?? "refused" : response.Duplicate ? "duplicate" : "granted");
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string key = entry.Key;
            // The owner is checked against the database again after the network call and before
            // anything is stored.
            await owner.VerifyAsync(NativeDatabase, active: true, _remoteCommandLifetime.Token);
            // If the config was replaced during the request, nothing is stored and the outbox
            // entry keeps its current state for a later drain.
            if (!ReferenceEquals(requestConfig, _config)) return;
            try
            {
                switch (plan.Action)
                {
                    case CydaTro.Core.Payments.NayaxReportAction.RemoteAndLocalApplied:
                        // The release expiry comes from the server's ExpiresAt, with now + 600000
                        // ms (ten minutes) passed as the fallback.
                        NayaxStore().SaveRelease(new CydaTro.Infrastructure.Storage.StoredNayaxRelease(
                            response.CreditId, key, owner.Tenant ?? string.Empty, owner.Device ?? string.Empty,
                            report.AmountCents,
                            CydaTro.Core.Payments.NayaxPulseReporting.ExpiryMs(response.ExpiresAt, now + 600_000),
                            null, entry.Source), now);
                        NayaxStore().MarkProcessed(key, now);
                        break;
                    case CydaTro.Core.Payments.NayaxReportAction.RemoteOnly:
                        NayaxStore().MarkProcessed(key, now);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A store failure returns before the outbox is updated, so the entry keeps its
                // previous state.
                Dispatcher.Invoke(() => NayaxAudit("vrijgave niet opgeslagen: " + ex.GetType().Name));
                return;
            }
            // For USB terminal keys, booth_not_ready and config_unavailable are forced to
            // Retryable, overriding Classify.
            bool terminalHardwareReason = entry.Source == "usb-terminal-key"
                && response.Reason is "booth_not_ready" or "config_unavailable";
            var disposition = terminalHardwareReason
                ? CydaTro.Core.Payments.NayaxPulseDisposition.Retryable
                : CydaTro.Core.Payments.NayaxPulseOutbox.Classify(
                    transportFailed, response.Ok, response.CreditId, response.Reason);
            // When the transport failed, the stored reason is transport_failure instead of the
            // server reason.
            if (!PulseOutbox().Apply(key, disposition, transportFailed ? "transport_failure" : response.Reason, response.CreditId, now))
                Dispatcher.Invoke(() => NayaxAudit("LET OP: pulsstatus niet duurzaam bijgewerkt"));

            Dispatcher.Invoke(() =>
            {
                // For TerminalReject, the wording depends on whether the outbox disposition keeps
                // the pulse for retry, holds it for management, or neither.
                string audit = plan.Action switch
                {
                    CydaTro.Core.Payments.NayaxReportAction.RemoteAndLocalApplied => "betaling bevestigd door server - sessie vrijgegeven",
                    CydaTro.Core.Payments.NayaxReportAction.RemoteOnly => "server kende deze betaling al - geen tweede sessie",
                    CydaTro.Core.Payments.NayaxReportAction.TerminalReject =>
                        disposition == CydaTro.Core.Payments.NayaxPulseDisposition.Retryable
                            ? "nog geen antwoord (" + plan.Reason + ") - puls bewaard, wordt opnieuw gemeld"
                            : disposition == CydaTro.Core.Payments.NayaxPulseDisposition.BlockedAtReceipt
                                ? "geen vrijgave: " + plan.Reason + " - puls bewaard voor beheer"
                                : "geen vrijgave: " + plan.Reason,
                    _ => "puls genegeerd: " + plan.Reason
                };
                NayaxAudit(audit);
                RefreshNayaxPanel();
                RefreshSessionUi();
            });
        }
        finally
        {
            // Released in finally so that every early return frees the gate.
            _nayaxSendGate.Release();
        }
    }

    private CydaTro.Infrastructure.Storage.StoredNayaxRelease? ConsumeNayaxRelease()
    {
        // Tenant and device ids are loaded once and then kept.
        RefreshNayaxIdentity();
        try
        {
            // Unknown identity is passed as empty strings.
            var release = NayaxStore().OpenRelease(_nayaxTenantId ?? string.Empty,
                                                   _nayaxDeviceId ?? string.Empty);
            if (release is null) return null;
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The check is inclusive: a release whose ExpiresAtMs equals now already counts as
            // expired.
            if (release.ExpiresAtMs <= now) { NayaxAudit("vrijgave verlopen - nieuwe betaling nodig"); return null; }
            // A false result means the release can no longer be claimed, so no capture starts.
            if (!NayaxStore().MarkConsumed(release.CreditId, now))
            {
                NayaxAudit("vrijgave niet meer claimbaar - geen opname gestart");
                return null;
            }
            NayaxAudit("vrijgave verzilverd voor deze sessie");
            return release;
        }
        catch (Exception ex) { NayaxAudit("vrijgave niet leesbaar: " + ex.GetType().Name); return null; }
    }

    // Capture failed: the payment stays valid for the next attempt instead
    // of silently expiring.
    private void RestoreNayaxRelease(CydaTro.Infrastructure.Storage.StoredNayaxRelease? release)
    {
        if (release is null) return;
        // Failures are written to the audit rather than thrown, so capture-failure handling
        // continues.
        try { NayaxStore().RestoreAfterCaptureFailure(release.CreditId); NayaxAudit("opname mislukt - betaling blijft geldig"); }
        catch (Exception ex) { NayaxAudit("vrijgave niet hersteld: " + ex.GetType().Name); }
    }

    private CydaTro.Core.Payments.NayaxBridgeConfig NayaxConfig()
    {
        var port = _config.Experience?.Payment.BridgePort;
        var defaults = new CydaTro.Core.Payments.NayaxBridgeConfig();
        // Only Port is overridden, and only when it is configured and not blank; the
        // with-expression keeps every other default.
        return string.IsNullOrWhiteSpace(port) ? defaults : defaults with { Port = port };
    }

    private string NayaxTerminalLabel()
        => string.IsNullOrWhiteSpace(_config.Experience?.Payment.TerminalSerial)
            ? "niet gekoppeld"
            : _config.Experience.Payment.TerminalSerial;

    private CydaTro.Infrastructure.Storage.NayaxReleaseStore NayaxStore()
        => _nayaxStore ??= new CydaTro.Infrastructure.Storage.NayaxReleaseStore();

    private void NayaxAudit(string line)
    {
        // Newest line first; the list is trimmed to 12 entries.
        _nayaxAudit.Insert(0, $"{System.DateTime.Now:HH:mm:ss}  {line}");
        if (_nayaxAudit.Count > 12) _nayaxAudit.RemoveRange(12, _nayaxAudit.Count - 12);
        ServiceNayaxAuditText.Text = string.Join(System.Environment.NewLine, _nayaxAudit);
    }

    private void RefreshNayaxIdentity()
    {
        // Device identity is fixed after enrollment.
        if (_nayaxDeviceId is not null) return;
        // LoadAsync is waited on synchronously. Errors are swallowed and leave the ids null, so
        // the next call tries again.
        try
        {
            var state = new CydaTro.Infrastructure.Networking.EnrollmentStateStore(new CydaTro.Infrastructure.Storage.LocalDatabase())
                .LoadAsync().GetAwaiter().GetResult();
            _nayaxTenantId = state?.TenantId;
            _nayaxDeviceId = state?.DeviceId;
        }
        catch { }
    }

    private (string Name, bool Ready, string Detail, string? LastEvent)? ActiveProtocolController()
    {
        // CASH-Interface2 takes precedence over Payter. An enabled Payter with no controller
        // instance is reported as not ready with state Off.
        if (_ci2 is not null)
            return ("CASH-Interface2", _ci2.ReadyToRelease, _ci2.State.ToString(), _ci2.LastError ?? _ci2Error);
        if (_payterConfig is { Enabled: true })
            return ("Payter PSP", _payter?.ReadyToRelease ?? false, _payter?.State.ToString() ?? "Off", _payterError);
        return null;
    }

    // While a protocol controller owns payment input, no bridge port is opened.
    private bool RefuseBridgeForProtocol(string action)
    {
        // When a protocol controller is active, the action is refused and audited, and the caller
        // gets true.
        if (ActiveProtocolController() is not { } controller) return false;
        NayaxAudit($"{action} niet uitgevoerd: betaalinvoer loopt via {controller.Name} ({controller.Detail}); geen tweede poort geopend");
        RefreshNayaxPanel();
        return true;
    }
}
