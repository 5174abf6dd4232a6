using System.IO;
using System.Management;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CydaTro.Core.Looks;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Infrastructure.Segmentation;

namespace CydaTro.App;

/// <summary>
/// The guest session's closing steps (finalize, retake, result screen), the derived photos of a
/// session (filter, virtual background) and the small guest/service helpers the flow calls.
/// </summary>
public partial class BoothWindow
{
    /// <summary>Frame rate of a testimonial recording.</summary>
    private const int TestimonialFps = 30;

    /// <summary>Longest side a testimonial video is recorded at.</summary>
    private const int TestimonialMaxWidth = 1280;

    /// <summary>Port of the privileged CydaTroBridge service; the App itself moves to 17813 while the service is installed.</summary>
    private const int BridgePort = 17812;

    /// <summary>The band text when the guest cannot start now; it asks for patience, not for action.</summary>
    private const string GuestCalmMessage = "Even geduld, de fotobooth is zo weer voor je klaar.";

    /// <summary>Set by "Bewaren" on the result screen; ends the result wait early.</summary>
    private bool _resultDismissed;

    /// <summary>
    /// Finishes a completed session: commits its media, asks the post-session questions, prints when
    /// the frozen print context says so, then shows the result until its time runs out or the guest
    /// dismisses it, and returns the booth to the welcome screen.
    /// </summary>
    private async Task FinalizeCompletedSessionAsync()
    {
        if (_nativeFinalizing) return;
        var owner = _nativeSession;
        var ct = _remoteCommandLifetime.Token;
        _nativeFinalizing = true;
        try
        {
            if (owner is null) return;
            await CommitNativeMediaAsync();
            if (_nativeGuestPlan is { Catalog.Post: { } survey } plan)
            {
                var (_, prior, complete) = await NativeSessions.SessionGuestChoicesAsync(owner, ct);
                if (!complete)
                {
                    var answers = prior;
                    await SubmitGuestSurveyAsync(survey, prior, false, saved =>
                    {
                        answers = saved;
                        return NativeSessions.SavePostAnswersAsync(owner, plan, saved, false, ct);
                    }, ct);
                    await NativeSessions.SavePostAnswersAsync(owner, plan, answers, true, ct);
                }
            }
            if (!ReferenceEquals(owner, _nativeSession)) return;
            var print = await NativeSessions.PrintContextAsync(owner, ct);
            if (print is { Active: true, Auto: true })
                RecordGuestPrintOutcome(await PrintFrozenNativeAsync());
            if (!ReferenceEquals(owner, _nativeSession)) return;

            // The committed result offers "Print" (again) only with an active print context;
            // retaking is over once the photos are committed.
            _resultDismissed = false;
            RetakePhotoButton.Visibility = Visibility.Collapsed;
            PrintPhotoButton.Visibility = print is { Active: true } ? Visibility.Visible : Visibility.Collapsed;
            PhotoResultActionsPanel.Visibility = Visibility.Visible;
            SessionTitleText.Text = "Klaar!";
            SessionStateText.Text = "Resultaat";
            SetGuestPhase(GuestPhase.Result, 0, null);
            var session = (_nativeAiReview?.Config ?? _config).Experience?.Session;
            var until = DateTimeOffset.UtcNow.AddMilliseconds(CompletionTiming.Resolve(session?.CompleteWaitMs ?? session?.CompleteMs));
            // The result stays until its time is up or the guest taps "Bewaren"; a new owner ends the wait.
            while (!_resultDismissed && DateTimeOffset.UtcNow < until && ReferenceEquals(owner, _nativeSession))
                await Task.Delay(100, ct);
            if (ReferenceEquals(owner, _nativeSession)) EndFinishedSession();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The committed photos and the payment right stay stored; the guest sees a calm error.
            AppendRuntimeLog("Sessie afronden: " + ex.GetType().Name + " · " + ex.Message);
            SessionTitleText.Text = "Een moment";
            RuntimeDescriptionText.Text = "Je foto's blijven bewaard. Vraag de host om hulp.";
            SetGuestPhase(GuestPhase.Error, 0, null);
        }
        finally
        {
            _nativeFinalizing = false;
        }
    }

    /// <summary>Clears a finished session's state and shows the welcome screen again.</summary>
    private void EndFinishedSession()
    {
        StopVideoPreview();
        _session.Reset();
        ResetMotionSession(true);
        _nativeSession = null;
        _nativeCommitted = false;
        _nativeRetakes = 0;
        _nativeGuestPlan = null;
        _nativeAiReview = null;
        _aiStripPending = false;
        _nativeAiResults.Clear();
        _nativeFilterResults.Clear();
        _nativeShare = null;
        _currentSessionPhotos.Clear();
        _nativeCaptureTimes.Clear();
        _lastStripPath = null;
        _lastAnimationPath = null;
        NativeQrImage.Source = null;
        PhotoResultActionsPanel.Visibility = Visibility.Collapsed;
        RetakePhotoButton.Visibility = Visibility.Visible;
        PrintPhotoButton.Visibility = Visibility.Visible;
        EndVirtualSession();
        SetGuestPhase(GuestPhase.Idle, 0, null);
        RefreshSessionUi();
    }

    /// <summary>
    /// "Opnieuw" in review: stores the retake decision before any new exposure and clears the
    /// reviewed round; the caller starts the capture again from the welcome start. False when the
    /// session cannot retake (committed, not in review, or no retakes left).
    /// </summary>
    private async Task<bool> RetakePhotoAsync()
    {
        if (_nativeSession is not { } owner || _nativeCommitted || _nativeFinalizing || _nativeStarting
            || _session.State != BoothSessionState.Review)
        {
            RuntimeDescriptionText.Text = "Opnieuw maken kan nu niet.";
            return false;
        }
        var maxRetakes = (_nativeAiReview?.Config ?? _config).Experience?.Session.MaxRetakes ?? 1;
        // A pending review timer gives up once the generation moves.
        _reviewTimingGeneration++;
        try
        {
            _nativeRetakes = await NativeSessions.BeginRetakeAsync(owner, _nativeRetakes, maxRetakes, _remoteCommandLifetime.Token);
        }
        catch (InvalidOperationException ex)
        {
            AppendRuntimeLog("Opnieuw geweigerd: " + ex.Message);
            RuntimeDescriptionText.Text = "Opnieuw maken kan niet meer voor deze sessie.";
            return false;
        }
        if (!ReferenceEquals(owner, _nativeSession)) return false;
        StopVideoPreview();
        ResetMotionSession(false);
        _currentSessionPhotos.Clear();
        _nativeCaptureTimes.Clear();
        _nativeFilterResults.Clear();
        _lastStripPath = null;
        _lastAnimationPath = null;
        PhotoResultActionsPanel.Visibility = Visibility.Collapsed;
        _session.Reset();
        return true;
    }

    /// <summary>Reopens a stored review or unfinished session of this booth; true when that run takes over the start.</summary>
    private Task<bool> ReopenNativeAiReviewAsync() => RecoverNativeSessionAsync();

    /// <summary>Cancels the guest's open choice; its picker ends with OperationCanceledException and removes its overlay.</summary>
    private void CancelGuestChoiceFlow()
    {
        _guestChoiceCancellation?.Cancel();
        _guestChoices.Cancel();
    }

    /// <summary>
    /// Applies the guest's photo filter to every strip input. Each filtered photo is written once
    /// beside the session's other derivatives and kept as that index's derivative for the commit.
    /// </summary>
    private async Task<IReadOnlyList<string>> NativeFilterInputsAsync(IReadOnlyList<string> inputs, CancellationToken ct)
    {
        var filter = SelectedPhotoFilter;
        if (filter == "none") return inputs;
        var directory = Path.Combine(Path.GetTempPath(), "torrinia-filter", _nativeSession?.SessionId ?? Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var quality = _config.Experience?.Session.JpegQuality ?? 0.97;
        var filtered = new List<string>(inputs.Count);
        for (var i = 0; i < inputs.Count; i++)
        {
            var source = inputs[i];
            var target = Path.Combine(directory, $"filter-{i}.jpg");
            await Task.Run(() => WriteJpeg(FilterBitmap(LoadBitmapFromFile(source), filter), target, quality), ct);
            _nativeFilterResults[i] = target;
            filtered.Add(target);
        }
        return filtered;
    }

    /// <summary>
    /// The virtual-background photo of one shot: the person cut out of the original and put on the
    /// shot's chosen background. One derivative per original for the whole session.
    /// </summary>
    private async Task<string> VirtualDerivativeAsync(int shot, string original, CancellationToken ct)
    {
        var session = _vbSession ?? throw new InvalidOperationException("Virtuele achtergrond is niet voorbereid.");
        var key = session.SessionId + ":" + shot + ":" + original;
        if (_vbDerivatives.TryGetValue(key, out var existing) && File.Exists(existing)) return existing;
        var foreground = await Task.Run(() => DecodeBgra(original), ct);
        int width = foreground.PixelWidth, height = foreground.PixelHeight;
        // The background is drawn offscreen, which needs the UI thread.
        var background = CoverBgra(VbBackgroundFor(session, shot).Image, width, height);
        var target = Path.Combine(Path.GetDirectoryName(original)!, Path.GetFileNameWithoutExtension(original) + $".vb-{shot}.jpg");
        var quality = _config.Experience?.Session.JpegQuality ?? 0.97;
        await Task.Run(() =>
        {
            var pixels = new byte[width * height * 4];
            foreground.CopyPixels(pixels, width * 4, 0);
            var mask = PersonMask.FullAlpha(session.Snapshot.Segmenter.Run(PersonMask.BuildInput(pixels, width, height, false), false),
                width, height, session.Choice.MaskAdjust, session.Choice.EdgeRefine);
            var composed = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null,
                PersonMask.Composite(pixels, background, mask, width, height), width * 4);
            composed.Freeze();
            WriteJpeg(composed, target, quality);
        }, ct);
        _vbDerivatives[key] = target;
        return target;
    }

    /// <summary>Encodes to a temporary file and moves it, so the target never holds a partial JPEG.</summary>
    private static void WriteJpeg(BitmapSource source, string target, double quality)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = (int)Math.Clamp(Math.Round(quality * 100), 50, 100) };
        encoder.Frames.Add(BitmapFrame.Create(source));
        var temporary = target + ".tmp";
        using (var stream = File.Create(temporary)) encoder.Save(stream);
        File.Move(temporary, target, overwrite: true);
    }

    /// <summary>A service request is trusted only under a grant from the PIN check.</summary>
    private bool IsServiceMenuRequestTrusted() => _serviceGrant is not null;

    /// <summary>The cameras Windows lists (Plug and Play class Camera or Image), read from WMI without opening any of them.</summary>
    private static IReadOnlyList<ListedCamera> ListPnPCamerasWithoutOpening()
    {
        var cameras = new List<ListedCamera>();
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass = 'Camera' OR PNPClass = 'Image'");
        foreach (var device in searcher.Get())
        {
            using (device)
            {
                // Error code 22 is "this device is disabled".
                var name = device["Name"] as string ?? "Onbekende camera";
                cameras.Add(new ListedCamera(name, Convert.ToUInt32(device["ConfigManagerErrorCode"] ?? 0u) != 22));
            }
        }
        return cameras;
    }

    /// <summary>The number of elements under root whose Tag starts with prefix.</summary>
    private static int CountTagged(DependencyObject root, string prefix)
        => Descendants(root).OfType<FrameworkElement>().Count(e => e.Tag is string tag && tag.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>Waits up to about two seconds for the chooser to show the card; fails when the chooser ended first.</summary>
    private static async Task<Border> WaitChoiceCardAsync(Func<Grid> overlay, string tag, Task pending)
    {
        for (var i = 0; i < 200; i++)
        {
            if (overlay() is { } shown && FindTaggedBorder(shown, tag) is { } card) return card;
            if (pending.IsCompleted) throw new InvalidOperationException("chooser_ended_before_card:" + tag);
            await Task.Delay(10);
        }
        throw new InvalidOperationException("choice_card_missing:" + tag);
    }

    /// <summary>Sizes the booth window for a layout check and returns the guest stage's laid-out size.</summary>
    private async Task<(double Width, double Height)> ResizeSmokeStageAsync(double width, double height)
    {
        WindowState = WindowState.Normal;
        Width = width;
        Height = height;
        UpdateLayout();
        // One render pass lets the stage measure at the new size.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        var stage = (FrameworkElement?)_stageLayer ?? BoothRoot;
        stage.UpdateLayout();
        return (stage.ActualWidth > 0 ? stage.ActualWidth : BoothRoot.ActualWidth,
            stage.ActualHeight > 0 ? stage.ActualHeight : BoothRoot.ActualHeight);
    }

    /// <summary>
    /// True when every visible element of the guest stage and welcome layer lies inside the stage
    /// (one pixel of slack for rounding); detail lists what sticks out.
    /// </summary>
    private bool StageLayoutDiag(double width, double height, out object detail)
    {
        var clipped = new List<object>();
        foreach (var layer in new FrameworkElement?[] { _stageLayer, _welcomeLayer })
        {
            if (layer is null || !layer.IsVisible) continue;
            foreach (var element in Descendants(layer).OfType<FrameworkElement>())
            {
                if (!element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0 || !element.IsDescendantOf(layer)) continue;
                var bounds = element.TransformToAncestor(layer).TransformBounds(new Rect(element.RenderSize));
                if (bounds.Left < -1 || bounds.Top < -1 || bounds.Right > width + 1 || bounds.Bottom > height + 1)
                    clipped.Add(new { element = element.GetType().Name, tag = element.Tag?.ToString(), bounds = bounds.ToString() });
            }
        }
        detail = new { width, height, clipped };
        return clipped.Count == 0;
    }

    /// <summary>
    /// The service status checks of the service smoke: the fixture printer and camera lines render
    /// on the panel, missing evidence never passes, and the measured booth yields the eight status
    /// lines.
    /// </summary>
    private async Task RunServiceStatusFixtureStepsAsync(Action<string, bool, object?> step)
    {
        await SmokeCheckServiceStatusLinesAsync((name, ok, detail) => step(name, ok, detail));
        var unmeasured = ServiceSmokeCheck.Evaluate(new SmokeInputs());
        step("service_status_missing_evidence_never_passes",
            unmeasured.Count == 8 && unmeasured.All(line => line.Result != SmokeResult.Pass), unmeasured);
        var config = _config;
        var queue = EffectivePrinterName();
        var inputs = await Task.Run(() => CollectSmokeInputs(queue, config.ApplyStatus == "applied",
            config.DesiredVersion, Environment.Version.ToString(), null));
        var measured = ServiceSmokeCheck.Evaluate(inputs);
        step("service_status_measured", measured.Count == 8, measured);
    }

    /// <summary>The restart scope's window and the folder its handoff copies fall back to.</summary>
    private sealed partial class SessionRestartScope
    {
        public BoothWindow owner = null!;
        public string root = "";
    }
}
