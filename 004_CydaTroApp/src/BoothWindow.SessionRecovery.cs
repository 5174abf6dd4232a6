/*
 * Restores a guest session held by the native session store and settles it one of three ways. A
 * prepared print is reloaded and finalized. An unfinished capture round is handed back to the
 * caller to resume. Otherwise a stored or rebuilt review is checked against its file hashes and
 * reopened for the guest. The remote-command token, config and unpair epoch are captured at entry
 * so later steps can tell that the booth was reconfigured or unpaired in the meantime. False means
 * capture should continue; true means the window state is already settled.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sync;
using CydaTro.Core.Templates;
using CydaTro.Infrastructure.Storage;
namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    private async Task<bool> RecoverNativeSessionAsync()
    {
        var remoteGeneration = _remoteCommandLifetime.Token;
        var config = _config;
        var epoch = Infrastructure.Networking.EnrollmentStateStore.CurrentUnpairEpoch;
        // Compares the entry snapshot with live state; it guards mutations that follow awaits, so
        // a stale recovery does not overwrite state belonging to a newer config or pairing.
        bool StillCurrent() => !remoteGeneration.IsCancellationRequested && ReferenceEquals(config, _config) &&
            Equals(epoch, Infrastructure.Networking.EnrollmentStateStore.CurrentUnpairEpoch);
        // A null scope means there is no native payment scope, so there is nothing to recover.
        var expectedScope = await NativePaymentScopeAsync(config, remoteGeneration);
        if (expectedScope is null) return false;
        // A token already held in memory wins; the store is only asked when none is held.
        var token = _nativeSession;
        if (token is null)
            token = await NativeSessions.RecoverAiReviewAsync(expectedScope, remoteGeneration);
        if (token is null) return false;
        // A non-null preparation means print output already exists, so this branch skips review
        // entirely and ends in finalization.
        var prep = await NativeSessions.PreparationAsync(token, remoteGeneration);
        if (prep is not null)
        {
            // Web defaults give camelCase, case-insensitive property matching.
            var np = JsonSerializer.Deserialize<NativePreparation>(prep, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ??
                throw new IOException("native_preparation_invalid");
            var h = await NativeHandoffAsync();
            _nativeSession = token;
            _nativeGuestPlan = np.Session.GuestPlan;
            _nativeAiReview = null; _aiStripPending = false;
            _currentSessionPhotos.Clear();
            // Only Original items become session photos, ordered by Index and resolved to handoff
            // paths.
            _currentSessionPhotos.AddRange(np.Items.Where(i => i.Role == MediaRole.Original).OrderBy(i => i.Index)
                .Select(i => h.PathFor(token.SessionId, i.Role, i.Index, i.ContentType)));
            _nativeCaptureTimes.Clear();
            // Missing capture times are padded with nulls up to PhotoCount, e.g. PhotoCount 4
            // yields four null entries, so the list still lines up with the photos.
            _nativeCaptureTimes.AddRange(np.Session.CaptureTimes
                ?? Enumerable.Repeat<CaptureTime?>(null, np.Session.PhotoCount));
            // Single throws unless exactly one strip item exists.
            var strip = np.Items.Single(i => i.Role == MediaRole.Strip);
            _lastStripPath = h.PathFor(token.SessionId, strip.Role, strip.Index, strip.ContentType);
            _activeMode = string.IsNullOrEmpty(np.Session.Kind) ? "photo" : np.Session.Kind;
            // Takes the first video, poster or gif in item order.
            var animation = np.Items.FirstOrDefault(i => i.Role is
                MediaRole.Video or MediaRole.VideoPoster or MediaRole.Gif);
            _lastAnimationPath = animation is null ? null :
                h.PathFor(token.SessionId, animation.Role, animation.Index, animation.ContentType);
            // Print recovery never takes another payment or opens a new capture round.
            _session.Start(CanStartSession); _session.BeginCapture();
            // Walks the session through every transition up to Complete, which
            // FinalizeCompletedSessionAsync expects.
            _session.CaptureCompleted(); _session.Complete();
            await FinalizeCompletedSessionAsync();
            return true;
        }
        var review = await NativeSessions.AiReviewAsync(token, remoteGeneration);
        // Without a stored review, reconstruct the ordinary photographs.
        review ??= await NativeSessions.ReconstructOrdinaryReviewAsync(token, remoteGeneration);
        // The round the store currently marks as active; it is compared with the review round
        // below.
        var selectedRound = await NativeSessions.CurrentCaptureRoundAsync(token, remoteGeneration);
        // No reviewable round: resume an unfinished capture round or set the
        // session aside for manual review.
        if (review is null)
        {
            // Only captures from the selected round count toward resuming.
            var capturedRound = (await NativeSessions.CapturesAsync(token, remoteGeneration))
                .Where(c => c.Round == selectedRound).ToArray();
            var guestPlan = (await NativeSessions.SessionGuestChoicesAsync(token, remoteGeneration)).Plan;
            // Expected photo count falls back from the guest plan to the stored print context
            // config, then the current config, then 1.
            var expectedPhotos = guestPlan?.PhotoCount
                ?? (await NativeSessions.PrintContextAsync(token, remoteGeneration))?.Config.Experience?.Session.PhotoCount
                ?? config.Experience?.Session.PhotoCount ?? 1;
            // A slot counts only with a hash and a positive size, e.g. 3 such slots against 4
            // expected resumes capture.
            var capturedSlots = capturedRound.Count(c => c.Sha256 is not null && c.Bytes is > 0);
            // Returns true when stale so the caller does not start capture under a changed config.
            if (!StillCurrent()) return true;
            // Only a session in the expected payment scope with slots still open is resumed.
            if (token.Scope == expectedScope && capturedSlots < expectedPhotos)
            {
                _nativeSession = token; _nativeGuestPlan = guestPlan;
                _nativeRetakes = selectedRound;
                return false;
            }
            // When the session cannot be set aside, the exception below leaves it untouched.
            var invalid = await NativeSessions.SeparateMissingReviewAsync(token, remoteGeneration);
            if (invalid)
            {
                AppendRuntimeLog($"Sessie voor handmatige controle: {token.SessionId}; historical_capture_design_manifest_missing; bronnen in {NativeDatabase.DatabasePath} en native_capture_manifest blijven bewaard.");
                if (!StillCurrent()) return true;
                StopNativeQrPoll();
                // Clears every native session field so the booth returns to idle without the old
                // payment or QR state.
                _nativeQrIntent = null; _nativeQrOwner = null; _nativeSession = null; _nativeGuestPlan = null;
                _guestPlanGeneration++; _nativeAiReview = null; _aiStripPending = false;
                _cash2StartIntent = null; _nativeTerminalIntent = null; _cash2Offer = null;
                _cash2OfferConfig = null;
                _nativeRetakes = 0; _nativeCommitted = false;
                _currentSessionPhotos.Clear(); _nativeCaptureTimes.Clear();
                NativeQrImage.Source = null; NativeQrImage.Visibility = Visibility.Collapsed;
                _nativeShare = null;
                _session.Reset(); SetGuestPhase(GuestPhase.Idle); RefreshSessionUi();
                SessionTitleText.Text = "Vorige foto's blijven bewaard";
                RuntimeDescriptionText.Text = "De beheerder kan de vorige sessie controleren. Er is geen nieuwe foto gemaakt of betaling gebruikt.";
                UpdateNativeWelcomeDesign(false);
                return true;
            }
            throw new IOException("Bewaarde historische sessie mist het geverifieerde opname-/ontwerpmanifest. Foto's en betaalrecht blijven bewaard voor handmatige controle; geen nieuwe opname of betaling.");
        }
        // A newer round than the review means the review is outdated; capture resumes in that
        // round.
        if (selectedRound > review.Round)
        {
            _nativeSession = token;
            _nativeRetakes = selectedRound;
            return false;
        }
        // Already cancelled further, or the recorded filter was abandoned.
        if (_nativeSession is not null && _nativeRetakes > review.Round) return false;
        // The owner check is repeated after the long file reads and rendering below.
        await VerifyAiOwnerAsync(token, remoteGeneration);
        var reviewed = review.Inputs.Concat(review.Assets.Values)
            .Concat(review.Strip is null ? [] : [review.Strip]);
        foreach (var file in reviewed)
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            // Text after the first hyphen is the expected hash; with no hyphen IndexOf gives -1,
            // so the whole stem is used. Only 64-character values, the hex length of SHA-256, are
            // compared.
            var expected = stem[(stem.IndexOf('-') + 1)..];
            if (expected.Length == 64 &&
                expected != Sha(await File.ReadAllBytesAsync(file, remoteGeneration)))
                throw new IOException("ai_review_asset_changed");
        }
        var dbCaptures = await NativeSessions.CapturesAsync(token, remoteGeneration);
        // Keeps the latest round per slot, e.g. slot 0 captured in rounds 0 and 2 keeps round 2.
        var current = dbCaptures.GroupBy(c => c.Slot).Select(g => g.OrderByDescending(c => c.Round).First())
            .OrderBy(c => c.Slot).ToArray();
        // Slot count and each slot's path must match the review's originals in order.
        if (current.Length != review.Originals.Length ||
            current.Where((c, slot) => c.Path != review.Originals[slot]).Any())
            throw new IOException("ai_review_capture_changed");
        foreach (var c in current)
        {
            // Missing files are skipped rather than treated as changed.
            if (!File.Exists(c.Path)) continue;
            if (c.Sha256 != Sha(await File.ReadAllBytesAsync(c.Path, remoteGeneration)))
                throw new IOException("ai_review_source_changed");
        }
        _nativeSession = token; _nativeAiReview = review;
        var choices = await NativeSessions.SessionGuestChoicesAsync(token, remoteGeneration);
        _nativeGuestPlan = choices.Plan;
        // A live preview next to a different captured JPEG came from the module.
        _nativeFilterResults.Clear();
        // Inputs and originals are paired by index; differing content marks the input as a filter
        // result for that slot.
        for (var i = 0; i < review.Originals.Length; i++)
            if (Sha(await File.ReadAllBytesAsync(review.Inputs[i], remoteGeneration)) !=
                Sha(await File.ReadAllBytesAsync(review.Originals[i], remoteGeneration)))
                _nativeFilterResults[i] = review.Inputs[i];
        _nativeRetakes = review.Round;
        _activeMode = "photo"; _currentSessionPhotos.Clear();
        _currentSessionPhotos.AddRange(review.Originals);
        _nativeCaptureTimes.Clear();
        _nativeCaptureTimes.AddRange(current.Select(c => new CaptureTime(c.CaptureId, c.CapturedAt)));
        _lastStripPath = review.Strip;
        // Stays true unless a prepared strip is found below.
        _aiStripPending = true;
        var pprep = await NativeSessions.PreparationAsync(token, remoteGeneration);
        if (pprep is not null)
        {
            var p = JsonSerializer.Deserialize<NativePreparation>(pprep, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw new IOException("ai_preparation_invalid");
            var strip = p.Items.Single(i => i.Role == MediaRole.Strip);
            var mediaHandoff = await NativeHandoffAsync();
            _lastStripPath = mediaHandoff.PathFor(token.SessionId, strip.Role, strip.Index, strip.ContentType);
            _aiStripPending = false;
        }
        // Renders a strip only when neither the review nor a preparation supplied one, resolving
        // template asset URLs through the review's asset map and defaulting JPEG quality to 0.97.
        _lastStripPath ??= await NativeStripRenderer.RenderAsync(NativeChosenTemplate, review.Inputs,
            PrintSourceQuality.JpegQuality(review.Config.Experience?.Outputs.PrintActive == true,
                review.Config.Experience?.Session.JpegQuality ?? 0.97),
            remoteGeneration, (url, ct) => Task.FromResult(review.Assets.TryGetValue(url, out var path) ? path : null), _nativeCaptureTimes,
            review.Config.Experience?.Session.CaptureTimeZone ?? "Europe/Amsterdam");
        // The strip doubles as the last capture so the preview shows it.
        _lastCapturePath = _lastStripPath;
        CameraPreviewImage.Source = LoadBitmapFromFile(_lastStripPath);
        await VerifyAiOwnerAsync(token, remoteGeneration);
        // Stops at CaptureCompleted rather than Complete, leaving the session open for the guest
        // to confirm or save.
        _session.Start(CanStartSession); _session.BeginCapture(); _session.CaptureCompleted();
        SetGuestPhase(GuestPhase.Review);
        SessionTitleText.Text = "Bewaarde foto's";
        RuntimeDescriptionText.Text = "Deze sessie is hervat. Bewaren gebruikt alleen bevestigde foto's, zonder nieuwe betaling.";
        PhotoResultActionsPanel.Visibility = Visibility.Visible;
        return true;
    }
}
