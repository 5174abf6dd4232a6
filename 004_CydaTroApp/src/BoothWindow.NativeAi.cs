/*
 * Runs optional AI restyling of photo-booth captures. It copies inputs and template assets into
 * content-hashed files beside the native database, saves a review record, lets the guest pick a
 * style in a timed overlay, and runs one cloud job per capture through a cached recovery object
 * with bounded polling. Successful results then replace the matching strip inputs. A throttled
 * background pass resumes pending jobs and updates operator counts, and a refresh method
 * re-renders a pending strip from recovered results. Snapshots of session, retake counter and
 * config reference, plus a chooser generation counter, abort work when any of these changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Net.Http;
using CydaTro.Core.Printing;
using CydaTro.Core.Sessions;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;
using System.Security.Cryptography;
using System.IO;

namespace CydaTro.App;

public partial class BoothWindow
{
    #pragma warning disable CS1998
    /// <summary>
    /// Snapshot of finished results as (capture index, result path), sorted by capture index so
    /// callers see captures in shooting order.
    /// </summary>
    private IReadOnlyList<(int Capture, string ResultPath)> NativeAiDerivatives() =>
        _nativeAiResults.OrderBy(p => p.Key).Select(p => (p.Key, p.Value)).ToArray();

    /// <summary>
    /// Lazily built real client; the smoke-test API, when set, bypasses this cache entirely.
    /// </summary>
    private INativeAiJobApi? _nativeAiApi;

    private INativeAiJobApi NativeAiApi()
    {
        // A smoke API always wins and is never stored, so clearing it falls back to the cached or
        // newly built real client.
        if (AiSmokeApi is not null)
            return AiSmokeApi;

        if (_nativeAiApi is not null)
            return _nativeAiApi;

        var database = NativeDatabase;
        var identity = new DeviceIdentityService(database, AppPaths.DevicePrivateKeyPath);
        var credentials = new DeviceCredentialService(database, identity);

        // The assignment caches the client on first use. Timeout.InfiniteTimeSpan turns off
        // HttpClient's own timeout, so request lifetime is governed by the cancellation tokens
        // passed in. The device key is fetched through credentials on each call of the delegate,
        // and the signer reads the key from the device private key path.
        return _nativeAiApi = new NativeAiJobClient(
            new HttpClient { BaseAddress = CloudApiBase.Resolve(), Timeout = Timeout.InfiniteTimeSpan },
            async cancellationToken => (await credentials.GetOrCreateAsync(cancellationToken)).DeviceKey,
            new DeviceRequestSigner(AppPaths.DevicePrivateKeyPath));
    }

    // Geslaagde stijlstrip vervangt de proef. Ontbrekende of mislukte AI laat
    // de originele proef onaangeroerd.
    private async Task<(IReadOnlyList<string> Inputs, string? AiNotice)> NativeAiStripInputsAsync(
        IReadOnlyList<string> inputs, IReadOnlyList<string> originals, CancellationToken cancellationToken)
    {
        // Results are cleared before any early return so results from a previous capture can never
        // leak into this strip.
        _nativeAiResults.Clear();
        var ai = _config.Experience?.NativeAi;
        // Session, retake counter and config reference are snapshotted here and compared after
        // each AI job to detect that the guest or config moved on.
        var token = _nativeSession;
        var capture = _nativeRetakes;
        var owner = _config;
        // Without a session, outside photo mode or with no originals, the inputs are returned
        // unchanged and no review is saved.
        if (token is null || _activeMode != "photo" || originals.Count == 0)
            return (inputs, null);

        var existing = await NativeSessions.AiRecordsAsync(token, cancellationToken, false);
        // A style already recorded for this session (the query with true) is reused so a resumed
        // session does not ask the guest again; only otherwise, and only with AI enabled and at
        // least one style, is the chooser shown.
        var existingStyle = (await NativeSessions.AiRecordsAsync(token, cancellationToken, true)).FirstOrDefault()?.StyleId;
        var styleId = existingStyle ?? (ai is { Enabled: true, Styles.Length: > 0 } ? await ChooseAiStyleAsync(ai, cancellationToken) : null);
        // The id must still match a style in the current enabled config; a null choice ("no
        // style") or an unknown id leaves style null and takes the plain path below.
        var style = ai is { Enabled: true } ? ai.Styles.FirstOrDefault(s => s.Id == styleId) : null;
        var assets = new Dictionary<string, string>();
        var keys = DeviceExperienceTemplateAssets.PreparedSources(NativeChosenTemplate);
        foreach (var key in keys)
        {
            // Each prepared template source is used directly when it is an existing file,
            // otherwise resolved; any unresolvable source aborts with ai_review_asset_missing
            // before the review is saved.
            var path = File.Exists(key) ? key : await ResolvePreparedDesignAssetAsync(key, cancellationToken);
            if (path is null)
                throw new IOException("ai_review_asset_missing");
            var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
            // Content-addressed copy: <database dir>/native-ai/<session id>/asset-<sha256
            // hex><original extension>, so identical bytes always map to the same retained file.
            var retained = Path.Combine(Path.GetDirectoryName(NativeDatabase.DatabasePath)
                ?? throw new IOException(), "native-ai", token.SessionId, $"asset-{Sha(bytes)}{Path.GetExtension(path)}");
            await NativeAiRecovery.ImmutableWrite(retained, bytes, cancellationToken);
            // Keyed by the original source key so the strip renderer's asset lookup during
            // recovery can map each URL to its retained copy.
            assets[key] = retained;
        }
        var retainedInputs = new List<string>();
        foreach (var source in inputs)
        {
            var bytes = await File.ReadAllBytesAsync(source, cancellationToken);
            // Inputs are retained the same way with an input- prefix, so the review refers to
            // files that outlive the capture folder.
            var retained = Path.Combine(Path.GetDirectoryName(NativeDatabase.DatabasePath)
                ?? throw new IOException(), "native-ai", token.SessionId, $"input-{Sha(bytes)}{Path.GetExtension(source)}");
            await NativeAiRecovery.ImmutableWrite(retained, bytes, cancellationToken);
            retainedInputs.Add(retained);
        }
        // Style id "" and strip use "original" stand for no style. The review is saved before any
        // AI job runs, so the plain photos and print context are durable even if every job fails.
        _nativeAiReview = new NativeAiReview(owner, capture, style?.Id ?? "", style?.StripUse ?? "original", originals.ToArray(), retainedInputs.ToArray(), null, assets);
        await NativeSessions.SaveAiReviewAsync(token, _nativeAiReview, cancellationToken);

        if (style is null || ai is null)
        {
            AppendRuntimeLog("Gewone fotoreview en afdrukcontext duurzaam bewaard.");
            return (inputs, null);
        }
        // The number of AI jobs comes from NativeAiPlan.Count given the original count and the
        // per-session maximum; jobs run for capture indexes 0 to count-1.
        var count = NativeAiPlan.Count(originals.Count, ai.MaxPhotosPerSession);
        string? notice = null;
        for (var index = 0; index < count; index++)
        {
            // De gast-AI is een proces, geen event zonder voortgang. Gewone
            // foto's blijven altijd bewaard; AI-herstel/accept volgt daarna.
            SetGuestPhase(GuestPhase.Processing, 0,
                count > 1 ? $"AI-foto {index + 1} van {count}" : "AI-foto maken");
            SessionTitleText.Text = "Je AI-foto wordt gemaakt";
            RuntimeDescriptionText.Text = $"Stijl: {style.Label}. Dit duurt meestal een halve minuut.";
            // The stored record for this capture index, if any, is handed over so recovery can
            // continue an earlier job instead of starting a new one.
            var result = await RunAiJobAsync(token, index, originals[index], style.Id,
                existing.FirstOrDefault(r => r.CaptureIndex == index), cancellationToken);
            // A changed session, a retake, a new config object or a committed session after the
            // await means this result belongs to a stale capture, so the whole run is cancelled.
            if (_nativeSession?.SessionId != token.SessionId || capture != _nativeRetakes || !ReferenceEquals(owner, _config)
                || _nativeCommitted)
                throw new OperationCanceledException("ai_capture_changed");
            if (result.Path is not null) _nativeAiResults[index] = result.Path;
            else notice ??= NativeAiPlan.Notice(result.Reason);
            // These reasons make further jobs pointless for now, so the loop stops and the
            // remaining captures keep their plain inputs.
            if (result.Reason is "daily_limit" or "session_limit" or "offline" or "timeout"
                or "pending" or "session_registration_required" or "result_reconciliation_required")
                break;
        }
        if (notice is not null)
        {
            RuntimeDescriptionText.Text = notice;
            AppendRuntimeLog("AI-foto: " + notice);
        }
        // Only the first originals.Count inputs are candidates for replacement; any extra inputs
        // are appended unchanged. With 4 inputs and 3 originals, inputs 0–2 pass through
        // StripInputs and input 3 is appended.
        var effective = NativeAiPlan.StripInputs(inputs.Take(originals.Count).ToList(), _nativeAiResults, style.StripUse);
        return (effective.Concat(inputs.Skip(originals.Count)).ToArray(), notice);
    }
    #pragma warning restore CS1998

    /// <summary>
    /// Preloads style previews, shows the chooser and waits for the guest's pick or the timeout;
    /// returns the chosen style id or null for no style.
    /// </summary>
    private async Task<string?> ChooseAiStyleAsync(DeviceExperienceNativeAi ai,
        CancellationToken cancellationToken)
    {
        // Bumping the generation invalidates any earlier call still awaiting previews; that call
        // sees the mismatch and throws config_owner_changed.
        var choiceGeneration = ++_aiChoiceRequestGeneration;
        CloseAiChooser();
        _aiPreparedThumbnails.Clear();
        var owner = _config;
        foreach (var style in ai.Styles)
        {
            // Styles without a preview URL are skipped; their cards show only label and hint.
            if (string.IsNullOrWhiteSpace(style.PreviewUrl)) continue;
            var previewPath = await ResolveLookBackgroundAsync(style.PreviewUrl, cancellationToken);
            if (choiceGeneration != _aiChoiceRequestGeneration || !ReferenceEquals(owner, _config))
                throw new OperationCanceledException("config_owner_changed");
            // A preview URL that resolves to nothing aborts the chooser with an
            // InvalidOperationException.
            if (previewPath is null)
                throw new InvalidOperationException("AI-stijlvoorbeeld ontbreekt in de voorbereide instellingen.");
            // Decoding runs on the thread pool; the generation and owner are checked again after
            // the await because a newer call or config may have arrived meanwhile.
            var preview = await Task.Run(() => LoadBitmapFromFile(previewPath), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (choiceGeneration != _aiChoiceRequestGeneration || !ReferenceEquals(owner, _config))
                throw new OperationCanceledException("config_owner_changed");
            // Thumbnails are keyed by style id so the cards built in BuildAiChooser can find them.
            _aiPreparedThumbnails[style.Id] = preview;
        }
        cancellationToken.ThrowIfCancellationRequested();
        if (choiceGeneration != _aiChoiceRequestGeneration || !ReferenceEquals(owner, _config))
            throw new OperationCanceledException("config_owner_changed");
        // Any chooser opened meanwhile is closed before the new question begins, so only one
        // overlay exists at a time.
        CloseAiChooser();
        var question = _aiChoices.Begin();
        _aiQuestion = question;
        try
        {
            BuildAiChooser(ai, question);
            SetGuestPhase(GuestPhase.Choose, 0);
            // The smoke-test hook answers the question immediately with its own pick.
            if (AiSmokeGuestPick is { } pick)
                _aiChoices.Choose(question, pick(ai.Styles));
            var selected = await question.WaitAsync(
                TimeSpan.FromMilliseconds(Math.Clamp(ai.ChoiceMs, 3000, 60000)), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!_aiChoices.IsCurrent(question) || !ReferenceEquals(owner, _config))
                throw new OperationCanceledException("choice_owner_changed");
            return selected;
        }
        finally
        {
            // Passing this question means a late finally from an older call cannot close a newer
            // chooser.
            CloseAiChooser(question);
        }
    }

    /// <summary>
    /// Builds a full-screen overlay with one card per style plus a no-style card, all scaled to the
    /// booth size.
    /// </summary>
    private void BuildAiChooser(DeviceExperienceNativeAi ai, NativeChoiceQuestion question)
    {
        var accent = new SolidColorBrush(Color.FromRgb(230, 83, 45));
        var w = Math.Max(1, BoothRoot.ActualWidth);
        var h = Math.Max(1, BoothRoot.ActualHeight);
        // Sizes scale with 1% of the smaller root dimension. On 1080×1920 the unit is 10.8, so the
        // title is 54 px and previews are about 194 px high.
        var unit = Math.Min(w, h) / 100.0;
        var overlay = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(238, 16, 16, 18)),
            Tag = "ai-style-chooser"
        };
        // Z-index 900 keeps the chooser above the booth's other children.
        Panel.SetZIndex(overlay, 900);
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = w * 0.9 };
        panel.Children.Add(new TextBlock { Text = "Kies een AI-stijl", FontSize = 5 * unit,
            FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
            TextAlignment = TextAlignment.Center });
        panel.Children.Add(new TextBlock { Text = "Je gewone foto blijft altijd bewaard.",
            FontSize = 2.4 * unit, Foreground = Brushes.White, Opacity = .8,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(0, unit, 0, 3 * unit) });
        // Two columns in portrait, three in landscape or square.
        var grid = new UniformGrid { Columns = h > w ? 2 : 3,
            HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var style in ai.Styles)
            grid.Children.Add(Option(style.Label, style.Hint, "ai-option:" + style.Id, style.Id));
        // The no-style card passes a null id, which ChooseAiStyleAsync returns as "no style".
        grid.Children.Add(Option("Zonder stijl", "Alleen je gewone foto's", "ai-option:none", null));
        panel.Children.Add(grid);
        overlay.Children.Add(new ScrollViewer { Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly, Margin = new Thickness(unit * 2) });
        BoothRoot.Children.Add(overlay);
        // The reference lets CloseAiChooser remove exactly this overlay.
        _aiChooserOverlay = overlay;

        // One style card: the prepared preview (when there is one), the label and the hint. A tap
        // answers the open question with the style id; null means no style.
        Button Option(string label, string hint, string tag, string? id)
        {
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            if (id is not null && _aiPreparedThumbnails.TryGetValue(id, out var preview))
                content.Children.Add(new Image { Source = preview, Height = 18 * unit, Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 0, unit) });
            content.Children.Add(new TextBlock { Text = label, FontSize = 2.8 * unit, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
            if (hint.Length > 0)
                content.Children.Add(new TextBlock { Text = hint, FontSize = 2 * unit, Foreground = Brushes.White, Opacity = .75,
                    TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
            var button = new Button { Content = content, Tag = tag, Margin = new Thickness(unit), Padding = new Thickness(1.5 * unit),
                MinWidth = 24 * unit, Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                BorderBrush = accent, BorderThickness = new Thickness(2), Foreground = Brushes.White, Cursor = Cursors.Hand };
            // Each card answers the question it was built for, not whatever question is current
            // when it is tapped.
            button.Click += (_, _) => _aiChoices.Choose(question, id);
            return button;
        }
    }

    /// <summary>
    /// Without an argument, closes the current question; with one, closes only if that question is
    /// still current, otherwise does nothing.
    /// </summary>
    private void CloseAiChooser(NativeChoiceQuestion? expected = null)
    {
        var target = expected ?? _aiQuestion;
        if (target is null || !ReferenceEquals(target, _aiQuestion))
            return;
        if (_aiChooserOverlay is not null)
        {
            BoothRoot.Children.Remove(_aiChooserOverlay);
            _aiChooserOverlay = null;
        }
        _aiChoices.Close(target);
        _aiQuestion = null;
    }

    private NativeAiRecovery AiRecovery()
    {
        var api = NativeAiApi();
        // The recovery object is rebuilt whenever the API instance changes, for example when the
        // smoke API is set or cleared.
        if (_aiRecovery is null || !ReferenceEquals(_aiRecoveryApi, api))
        {
            _aiRecovery = new NativeAiRecovery(NativeSessions, api);
            _aiRecoveryApi = api;
        }
        return _aiRecovery;
    }

    private async Task VerifyAiOwnerAsync(NativeSessionToken token, CancellationToken ct)
    {
        // Reads the owner currently stored in the database; tenant, device and enrollment must
        // match the session token's scope, and no server unpair may be pending.
        var owner = await ConfigRequestOwner.CaptureAsync(NativeDatabase, ct);
        if (owner.Tenant != token.Scope.TenantId || owner.Device != token.Scope.DeviceId
            || owner.Enrollment != token.Scope.EnrollmentId || ServerUnpairPending)
            throw new InvalidOperationException("native_ai_owner_changed");
        // Both the session owner and the stored config owner are then verified (active: false);
        // either call can throw and stop the AI work.
        await NativeSessions.VerifyOwnerAsync(token, ct);
        await owner.VerifyAsync(NativeDatabase, active: false, ct);
    }

    private async Task EnsureAiFreeRightAsync(NativeSessionToken token, CancellationToken ct)
    {
        // Only free sessions (no credit id) outside smoke mode need this registration.
        if (token.CreditId is not null || AiSmokeApi is not null) return;
        await VerifyAiOwnerAsync(token, ct);
        await NativeControllerAsync();
        // Without a controller API the free session cannot be registered, so the caller maps this
        // to session_registration_required.
        if (_nativeApi is null) throw new InvalidOperationException("session_registration_required");
        var record = await NativeSessions.AiRegistrationAsync(token, null, ct);
        await _nativeApi.RegisterFreeAsync(token, record.PhotoCount, record.TemplateId,
            record.TemplateName, record.Mode, ct, record.Plan);
        // Ownership is checked again after the network call because the device may have been
        // re-paired while it ran.
        await VerifyAiOwnerAsync(token, ct);
    }

    private async Task<(string? Path, string? Reason)> RunAiJobAsync(NativeSessionToken token, int index,
        string original, string styleId, NativeAiRecord? prior, CancellationToken ct)
    {
        // For free sessions, the registration details are stored first; EnsureAiFreeRightAsync
        // later calls the same method with null and sends the returned record's photo count,
        // template and mode to the server.
        if (token.CreditId is null)
        {
            await NativeSessions.AiRegistrationAsync(token,
                new NativeAiRegistration(_currentSessionPhotos.Count, NativeChosenTemplate?.Id,
                    NativeChosenTemplate?.Name, "photo", _nativeGuestPlan), ct);
        }
        // Up to four polls with delays of 2, 3, 4 and 5 seconds (14 s total); a job still running
        // after that is reported as pending.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            NativeAiRecord snapshot;
            try
            {
                await EnsureAiFreeRightAsync(token, ct);
                snapshot = await AiRecovery().RunAsync(token, index, original, styleId,
                    () => VerifyAiOwnerAsync(token, ct), ct);
            }
            catch (DeviceApiException)
            {
                return (null, "session_registration_required");
            }
            catch (InvalidOperationException e) when (e.Message == "session_registration_required")
            {
                return (null, "session_registration_required");
            }
            catch (HttpRequestException)
            {
                return (null, "offline");
            }
            if (snapshot.State == "succeeded")
                return (snapshot.ResultPath, null);
            // failed and uncertain are final; their reason, or the state itself when no reason is
            // given, is returned.
            if (snapshot.State is "failed" or "uncertain")
                return (null, snapshot.Reason ?? snapshot.State);
            // These reasons will not clear within this loop, so it stops without waiting.
            if (snapshot.Reason is "offline" or "timeout" or "result_reconciliation_required")
                return (null, snapshot.Reason);
            await Task.Delay(TimeSpan.FromSeconds(2 + attempt), ct);
        }
        return (null, "pending");
    }

    private async Task RefreshRecoveredAiStripAsync()
    {
        // Only a pending strip of the current, uncommitted session is refreshed.
        if (!_aiStripPending || _nativeCommitted || _nativeSession is not { } token) return;
        var records = await NativeSessions.AiRecordsAsync(token, _remoteCommandLifetime.Token, false);
        var review = await NativeSessions.AiReviewAsync(token, _remoteCommandLifetime.Token)
            ?? throw new IOException("ai_review_missing");
        // Once the plain-photo fallback has been accepted, the strip is left as it is.
        if (await NativeSessions.AiFallbackAcceptedAsync(token, _remoteCommandLifetime.Token))
        {
            _aiStripPending = false;
            return;
        }
        // While any job is not yet final, the plain photos are accepted as a fallback instead of
        // waiting; with no records at all the strip is rendered below.
        if (records.Any(r => r.State is not ("succeeded" or "failed" or "uncertain")))
        {
            await NativeSessions.AcceptAiFallbackAsync(token, _remoteCommandLifetime.Token);
            _aiStripPending = false;
            RuntimeDescriptionText.Text = "AI nog niet bevestigd. Je gewone foto's worden bewaard; de AI-bron blijft voor controle bewaard.";
            return;
        }
        _nativeAiResults.Clear();
        foreach (var record in records.Where(r => r.State == "succeeded"))
        {
            // A succeeded result is used only when the file's SHA-256 matches the recorded hash;
            // without a match that capture keeps its original input.
            if (record.ResultPath is { } matchedPath
                && record.ResultSha256 == Sha(await File.ReadAllBytesAsync(matchedPath, _remoteCommandLifetime.Token)))
                _nativeAiResults[record.CaptureIndex] = matchedPath;
        }
        var inputs = NativeAiPlan.StripInputs(review.Inputs, _nativeAiResults, review.StripUse);
        // Rendering uses the review's retained inputs and config. Asset URLs are looked up in the
        // review's asset map, so no network is needed; JPEG quality defaults to 0.97 and the time
        // zone to Europe/Amsterdam.
        var stripPath = await NativeStripRenderer.RenderAsync(NativeChosenTemplate, inputs,
            PrintSourceQuality.JpegQuality(review.Config.Experience?.Outputs.PrintActive == true,
                review.Config.Experience?.Session.JpegQuality ?? .97),
            _remoteCommandLifetime.Token, (url, ct) => Task.FromResult(
                review.Assets.TryGetValue(url, out var path) ? path : null),
            _nativeCaptureTimes,
            review.Config.Experience?.Session.CaptureTimeZone ?? "Europe/Amsterdam");
        // The re-rendered strip becomes both the last strip and the last capture and is shown in
        // the preview.
        _lastStripPath = stripPath;
        _lastCapturePath = _lastStripPath;
        CameraPreviewImage.Source = LoadBitmapFromFile(_lastStripPath);
        _aiStripPending = false;
    }

    private async Task ResumeNativeAiAsync()
    {
        // Skips the pass while another recovery, session start or finalize is running, when the
        // guest session is not owned, while any service menu, config change or unpair is pending,
        // or before the throttle time.
        if (_aiRecovering || _nativeStarting || _nativeFinalizing || !NativeGuestOwned || ServiceMenuOpenAnywhere
            || ConfigFence.Pending || ServerUnpairPending || DateTimeOffset.UtcNow < _aiNextRecovery)
            return;
        _aiRecovering = true;
        // The next allowed time is set before any work, so a pass that fails still waits 30
        // seconds before the next one.
        _aiNextRecovery = DateTimeOffset.UtcNow.AddSeconds(30);
        try
        {
            var ct = _remoteCommandLifetime.Token;
            var scope = await NativePaymentScopeAsync(_config, ct);
            if (scope is null) return;
            var counts = await NativeSessions.AiStatesAsync(scope, ct);
            // Operator status gets the AI state counts and check time, starting from an empty
            // status when none exists yet.
            CydaTro.Core.Operator.BoothOperatorStatus.Update(prev => (prev
                ?? CydaTro.Core.Operator.BoothOperatorStatus.Empty()) with
            {
                AiStates = counts,
                AiCheckedAt = DateTimeOffset.UtcNow
            });
            var pending = await NativeSessions.PendingAiAsync(scope, ct);
            // Pending jobs run one after another, each with its own free-session check and owner
            // verification.
            foreach (var item in pending)
            {
                await EnsureAiFreeRightAsync(item.Token, ct);
                var snapshot = await AiRecovery().RunAsync(item.Token, item.Index, item.Source, item.Style,
                    () => VerifyAiOwnerAsync(item.Token, ct), ct);
                // A status line is shown only for a job belonging to the guest's current,
                // uncommitted session.
                if (_nativeSession?.SessionId == item.Token.SessionId && !_nativeCommitted)
                    RuntimeDescriptionText.Text = NativeAiPlan.Notice(
                        snapshot.State == "succeeded" ? "ready" : snapshot.Reason ?? snapshot.State);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            // Cleared in finally so a failed or cancelled pass does not block later passes.
            _aiRecovering = false;
        }
    }

    // SHA-256 als volledige lowercase-hex.
    private static string Sha(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
