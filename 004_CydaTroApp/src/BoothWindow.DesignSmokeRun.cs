/*
 * Runs a visual smoke test of the guest design screens inside the live booth window and reports
 * each expectation through the check callback as a name, a pass flag and a detail object. It
 * writes solid-colour PNG assets and a clip into a folder under root and points
 * DesignAssetResolverForSmoke at helpers that serve them. It then drives guest phases, camera
 * flags, configs and the stage size, checking both element state and pixels of renders saved
 * beside the report path. Small helper objects (assets context, capture set, composite, layout)
 * carry shared state into the lambdas and method groups handed to the renderer and checks. The
 * outer finally restores window size, state, config, resolver and layer visibility, whatever check
 * or await failed.
 */
using System.IO;
using System.Diagnostics;
using CydaTro.Core.Runtime;
using CydaTro.Core.Screens;
using CydaTro.Core.Offline;
using CydaTro.Hardware.Camera;
using System.Windows.Media.Imaging;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Path = System.IO.Path;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfControl = System.Windows.Controls.Control;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfImage = System.Windows.Controls.Image;
using WpfPath = System.Windows.Shapes.Path;
using WpfBorder = System.Windows.Controls.Border;
using WpfTextBlock = System.Windows.Controls.TextBlock;

namespace CydaTro.App
{
    public partial class BoothWindow : System.Windows.Window, IRemoteCommandExecutor
    {
        /// <summary>
        /// The root folder receives the generated assets, report is the prefix for every rendered
        /// PNG, and check records one named result with a detail payload. The method reads and
        /// changes WPF elements and window fields throughout, so it has to run on the window's
        /// dispatcher thread. Checks only report; a failed check does not stop the run, but an
        /// exception ends it and still goes through the finally.
        /// </summary>
        private async Task RunDesignSmokeAsync(string root, string report, Action<string, bool, object> check)
        {
            // The context is shared by every later step: it keeps the owner window, the config to
            // restore at the end, the asset folder and the map the resolver answers from.
            DesignSmokeAssets context = new DesignSmokeAssets();
            context.Owner = this;
            context.savedConfig = _config;
            // Size and window state are saved because ResizeSmokeStageAsync changes them for the
            // portrait and landscape passes, and the finally puts them back.
            double savedWidth = Width;
            double savedHeight = Height;
            WindowState savedWindowState = WindowState;
            context.assets = Path.Combine(root, "design-assets");
            Directory.CreateDirectory(context.assets);
            // Each key is an asset URI as a design refers to it; the value pairs the file on disk
            // with an int that the context's resolver reads. Each ink colour is distinct, so a
            // pixel check can tell which asset actually reached the screen.
            Dictionary<string, (string, int)> dictionary = new Dictionary<string, (string, int)>();
            dictionary["asset://logo"] = (WriteSolidPng(Path.Combine(context.assets, "logo.png"), LogoInk, 64, 64), 350);
            dictionary["asset://photo"] = (WriteSolidPng(Path.Combine(context.assets, "photo.png"), PhotoInk, 64, 64), 200);
            dictionary["asset://slow"] = (WriteSolidPng(Path.Combine(context.assets, "slow.png"), StaleInk, 64, 64), 900);
            dictionary["asset://bg-a"] = (WriteSolidPng(Path.Combine(context.assets, "bg-a.png"), BgA, 64, 64), 900);
            dictionary["asset://bg-b"] = (WriteSolidPng(Path.Combine(context.assets, "bg-b.png"), BgB, 64, 64), 50);
            context.files = dictionary;
            string clip = Path.Combine(context.assets, "start.mp4");
            // The clip's local path is kept so the start-video checks can compare
            // NativeStartVideo.Source against this exact file.
            File.WriteAllBytes(clip, Convert.FromBase64String(SmokeClipBase64));
            context.files["asset://clip"] = (clip, 50);
            // From here on, design asset lookups go to context.ResolveAsset instead of the normal
            // resolver; the finally sets the hook back to null.
            DesignAssetResolverForSmoke = new Func<string, CancellationToken, Task<string>>(context.ResolveAsset);
            // Set before the try so the finally, which clears it, always pairs with it.
            _guestDesignSmoke = true;
            try
            {
                DesignSmokeCaptures captureSet = new DesignSmokeCaptures();
                captureSet.Context = context;
                // Native session state and the session object are cleared so the countdown, result
                // and payment steps start from no active guest session.
                _nativeSession = null;
                _nativeCommitted = false;
                _session.Reset();
                // The strip image is only used later as the review preview; its StripInk colour is
                // what the review and result pixel checks look for.
                string strip = WriteSolidPng(Path.Combine(captureSet.Context.assets, "strip.png"), StripInk, 800, 600);
                // Three well-separated colours, one per capture, so each slot of a composite can
                // be matched to the capture that should fill it.
                captureSet.captureColors = new WpfColor[3]
                {
                    WpfColor.FromRgb(240, 20, 20),
                    WpfColor.FromRgb(20, 240, 20),
                    WpfColor.FromRgb(20, 20, 240)
                };
                // captures[i] is the file written for captureColors[i]; the compositor checks rely
                // on that index match.
                string[] captures = captureSet.captureColors.Select(captureSet.Context.WriteCapture).ToArray();
                // The second order is a rotation of the first, so a compositor that filled slots
                // by position instead of by Photo index would fail it.
                int[][] photoSequences = new int[][]
                {
                    new int[3] { 0, 1, 2 },
                    new int[3] { 2, 0, 1 }
                };
                foreach (int[] sequence in photoSequences)
                {
                    DesignSmokeComposite composite = new DesignSmokeComposite();
                    composite.Captures = captureSet;
                    DeviceExperienceTemplate template = new DeviceExperienceTemplate();
                    template.Width = 600;
                    template.Height = 900;
                    // Slot position comes from order and content from photo: for the sequence
                    // 2,0,1 the first slot (Y 3 to 31) must show capture 2, the second (Y 35 to
                    // 63) capture 0 and the third (Y 67 to 95) capture 1.
                    template.Slots = sequence.Select((int photo, int order) => new DeviceExperienceTemplateSlot
                    {
                        X = 5.0,
                        Y = 3 + order * 32,
                        Width = 90.0,
                        Height = 28.0,
                        Photo = photo
                    }).ToArray();
                    // The render uses the remote-command lifetime token, so shutting that lifetime
                    // down cancels the render and the whole run with it.
                    string composedPath = await NativeStripRenderer.RenderAsync(template, captures, 0.97, _remoteCommandLifetime.Token, null, null, null, null);
                    // Converting to Bgra32 fixes the layout at four bytes per pixel in B, G, R, A
                    // order with a stride of width times 4, which is what the byte buffer and
                    // SmokePixels assume.
                    FormatConvertedBitmap formatConvertedBitmap = new FormatConvertedBitmap(LoadBitmapFromFile(composedPath, 0), PixelFormats.Bgra32, null, 0.0);
                    byte[] composedBytes = new byte[formatConvertedBitmap.PixelWidth * formatConvertedBitmap.PixelHeight * 4];
                    formatConvertedBitmap.CopyPixels(composedBytes, formatConvertedBitmap.PixelWidth * 4, 0);
                    composite.composed = new SmokePixels(composedBytes, formatConvertedBitmap.PixelWidth, formatConvertedBitmap.PixelHeight);
                    // The check name carries the sequence, for example
                    // design_compositor_slots_201; it passes only if SlotMatches holds for every
                    // entry of that sequence.
                    check("design_compositor_slots_" + string.Join("", sequence), sequence.Select(composite.SlotMatches).All((bool ok) => ok), sequence);
                }
                // A fourth capture in a fourth colour at a different size, so the four-slot strip
                // needs one more input than the three compositor captures.
                WpfColor actual = WpfColor.FromRgb(255, 140, 25);
                string fourthCapture = WriteSolidPng(Path.Combine(captureSet.Context.assets, "capture-4.png"), actual, 160, 90);
                // The buffer holds 64 × 192 pixels × 4 bytes = 49152: the strip's 1:3 shape, so the
                // fitted frame covers the whole strip. Only the leftmost 5 columns of each row get
                // ink; every other pixel keeps alpha 0, so the rest of the frame is fully
                // transparent.
                byte[] framePixels = new byte[49152];
                for (int y = 0; y < 192; y++)
                {
                    for (int x = 0; x < 5; x++)
                    {
                        // Row-major Bgra32 offset: for y = 1, x = 2 it is (64 + 2) × 4 = 264.
                        // Bytes 0, 2 and 3 of that pixel set blue, red and alpha to 255 while
                        // green stays 0, giving opaque magenta ink.
                        int offset = (y * 64 + x) * 4;
                        framePixels[offset] = 255;
                        framePixels[offset + 2] = 255;
                        framePixels[offset + 3] = 255;
                    }
                }
                // The stride of 256 is 64 pixels × 4 bytes per row.
                BitmapSource bitmapSource = BitmapSource.Create(64, 192, 96.0, 96.0, PixelFormats.Bgra32, null, framePixels, 256);
                PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
                pngBitmapEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                // The frame path is stored on the capture set, whose ResolveStripAsset is passed
                // to the renderer together with the template's FrameOverlay key.
                captureSet.framePath = Path.Combine(captureSet.Context.assets, "frame.png");
                using (FileStream stream = File.Create(captureSet.framePath))
                {
                    pngBitmapEncoder.Save(stream);
                }
                // The icon sits at 40,83 with size 20 × 15 in the same numbers as the slots, below
                // the last photo slot; the white colour is what the near-white pixel test in the
                // strip check looks for.
                string iconJson = "{\"type\":\"icon\",\"icon\":\"badge-check\",\"color\":\"#FFFFFF\",\"strokeWidth\":2,\"x\":40,\"y\":83,\"w\":20,\"h\":15}";
                // Clone detaches the element from the document, so the template's copy stays valid
                // after the using block disposes the JsonDocument.
                using (JsonDocument iconDocument = JsonDocument.Parse(iconJson))
                {
                    // A 600 × 1800 strip has the same 1:3 shape as the 64 × 192 frame bitmap.
                    DeviceExperienceTemplate stripTemplate = new DeviceExperienceTemplate
                    {
                        Width = 600,
                        Height = 1800,
                        FrameOverlay = "asset://strip-frame",
                        BackgroundGradient = new DeviceExperienceStripGradient(true, "#101030", "#102070", 90.0)
                    };
                    // Four slots at Y 4, 23, 42 and 61, each 16 high, ending at 77 so they leave
                    // the icon's band from 83 free; slot i takes capture i.
                    stripTemplate.Slots = Enumerable.Range(0, 4).Select((int photo) => new DeviceExperienceTemplateSlot
                    {
                        X = 4.0,
                        Y = 4 + photo * 19,
                        Width = 92.0,
                        Height = 16.0,
                        Photo = photo
                    }).ToArray();
                    stripTemplate.Elements = new JsonElement[1] { iconDocument.RootElement.Clone() };
                    // The capture list is extended with the fourth file so Photo index 3 resolves;
                    // the strip resolver is passed here, unlike the compositor renders which pass
                    // null.
                    string stripPath = await NativeStripRenderer.RenderAsync(stripTemplate, [.. captures, fourthCapture], 0.97, _remoteCommandLifetime.Token, captureSet.ResolveStripAsset, null, null, null);
                    FormatConvertedBitmap formatConvertedBitmap2 = new FormatConvertedBitmap(LoadBitmapFromFile(stripPath, 0), PixelFormats.Bgra32, null, 0.0);
                    byte[] stripBytes = new byte[formatConvertedBitmap2.PixelWidth * formatConvertedBitmap2.PixelHeight * 4];
                    formatConvertedBitmap2.CopyPixels(stripBytes, formatConvertedBitmap2.PixelWidth * 4, 0);
                    captureSet.actualStrip = new SmokePixels(stripBytes, formatConvertedBitmap2.PixelWidth, formatConvertedBitmap2.PixelHeight);
                    // Passes when all four colours are found by CaptureInStrip, a narrow band from
                    // 0.051 to 0.063 of the width matches IsInk(LogoInk) (inside the frame's inked
                    // columns, which end at 5/64 ≈ 0.078), and the icon area holds pixels with
                    // every channel above 210.
                    check("design_four_capture_strip_with_icon_and_frame", captureSet.captureColors.Append(actual).Select(captureSet.CaptureInStrip).All((bool ok) => ok) && captureSet.actualStrip.Has(0.051, 0.08, 0.012, 0.06, IsInk(LogoInk), 0.9) && captureSet.actualStrip.Has(0.4, 0.87, 0.2, 0.07, (WpfColor c) => c.R > 210 && c.G > 210 && c.B > 210, 0.035), null);
                    _config = context.Config(DesignSmokeGuest("asset://photo"), "design-smoke", null);
                    (string name, double width, double height)[] layouts = new (string name, double width, double height)[2]
                    {
                        ("portrait", 540.0, 960.0),
                        ("landscape", 960.0, 540.0)
                    };
                    // Every guest step below runs once per orientation, with the stage size
                    // measured for that pass.
                    foreach (var (name, width, height) in layouts)
                    {
                        DesignSmokeLayout layout = new DesignSmokeLayout();
                        layout.Captures = captureSet;
                        (double, double) result = await ResizeSmokeStageAsync(width, height);
                        layout.stageW = result.Item1;
                        layout.stageH = result.Item2;
                        // StageLayoutDiag returns both the verdict and a detail object through its
                        // out parameter.
                        check("design_" + name + "_layout_unclipped", StageLayoutDiag(layout.stageW, layout.stageH, out object detail), detail);
                        SetGuestPhase(GuestPhase.Idle, 0, null);
                        // Idle is entered and given time before the pending-assets flag is forced
                        // on, so the next check sees only the effect of that flag.
                        await context.Delay(700);
                        // While design assets are pending, neither the welcome nor native start
                        // may be ready, startup must read Preparing and the welcome layer must not
                        // take hits; the flag is cleared again right after.
                        _designAssetsPending = true;
                        UpdateGuestStage();
                        check("design_" + name + "_loading_blocks_guest_start", !GuestWelcomeReady && !NativeStartReady() && _guestStartupState == GuestStartupState.Preparing && _welcomeLayer != null && !_welcomeLayer.IsHitTestVisible, null);
                        _designAssetsPending = false;
                        UpdateGuestStage();
                        WelcomeDesign welcome = _designSet?.Welcome;
                        // The smoke design is expected to yield eight welcome blocks with at least
                        // as many children drawn. The service button must stay present but
                        // invisible (opacity 0, empty content), and triple tap must be required
                        // here; the camera-initializing check expects the same for argument true.
                        check("design_" + name + "_welcome_native", _welcomeLayer?.Visibility == Visibility.Visible && NativeGuestLayer.Visibility == Visibility.Collapsed && _guestStartupState == GuestStartupState.ReadyToStart && (_guestStartupOverlay == null || _guestStartupOverlay.Visibility != Visibility.Visible) && Cash2ServiceButton.Visibility == Visibility.Visible && Cash2ServiceButton.Opacity == 0.0 && Cash2ServiceButton.Content as string == "" && NativeGuestLightPolicy.ServiceEntryRequiresTripleTap(false) && welcome is not null && welcome.Blocks != null && welcome.Blocks.Count == 8 && _welcomeLayer.Children.Count >= 8, new { blocks = welcome?.Blocks?.Count, children = _welcomeLayer?.Children.Count });
                        // Steps and filmstrip blocks must exist, and at least one vector Path in
                        // the welcome layer shows that an icon was drawn.
                        check("design_" + name + "_steps_icon_filmstrip_drawn", welcome is not null && welcome.Blocks.Any((WelcomeBlock b) => b.Type == "steps") && welcome.Blocks.Any((WelcomeBlock b) => b.Type == "filmstrip") && Descendants(_welcomeLayer).OfType<WpfPath>().Any(), null);
                        check("design_" + name + "_assets_ready", _missingDesignAssets.Count == 0 && (_welcomeBand == null || _welcomeBand.Visibility != Visibility.Visible), _missingDesignAssets);
                        // Regions passed to Has are fractions of the stage: the logo test looks at
                        // x 0.03 to 0.25 and the image layer at x 0.7 to 0.97, both in the top
                        // band from 0.02 to 0.11.
                        layout.px = await Render(report + ".design-" + name + "-welcome.png");
                        check("design_" + name + "_logo_visible_after_late_load", layout.px.Has(0.03, 0.02, 0.22, 0.09, IsInk(LogoInk), 0.08), null);
                        check("design_" + name + "_image_layer_visible", layout.px.Has(0.7, 0.02, 0.27, 0.09, IsInk(PhotoInk), 0.3), null);
                        // The camera flags are saved and then forced into the initializing state;
                        // they are put back after the camera status table.
                        bool savedCameraReady = _cameraReady;
                        _cameraReady = false;
                        bool savedCameraInitializationPending = _cameraInitializationPending;
                        _cameraInitializationPending = true;
                        _cameraRefreshInProgress = false;
                        _cameraStartInProgress = false;
                        RefreshSessionUi();
                        await context.Settle();
                        // Bounds are taken in BoothRoot coordinates so they compare with the stage
                        // size; a missing startup content element gives an empty rect, which fails
                        // the later bounds checks instead of throwing.
                        WpfRect startupContent = _guestStartupContent != null
                            ? _guestStartupContent.TransformToAncestor(BoothRoot).TransformBounds(new WpfRect(0.0, 0.0, _guestStartupContent.ActualWidth, _guestStartupContent.ActualHeight))
                            : WpfRect.Empty;
                        WpfControl wordmark = _guestStartupWordmark;
                        // The mark and wordmark text are named parts of the control template; a
                        // missing part yields null, and the null-conditional reads turn that into
                        // a failed check.
                        WpfImage mark = wordmark.Template.FindName("Mark", wordmark) as WpfImage;
                        WpfTextBlock wordmarkText = wordmark.Template.FindName("Wordmark", wordmark) as WpfTextBlock;
                        WpfPoint wordmarkOrigin = wordmark.TranslatePoint(default(WpfPoint), BoothRoot);
                        // The wordmark must start within 48 px of the top-left corner but not at
                        // zero, its text must begin to the right of the mark, and its bottom must
                        // lie above the startup content.
                        check("design_" + name + "_startup_brand_top_left", mark?.Source != null && wordmarkText?.Text == "CydaTro" && wordmarkOrigin.X > 0.0 && wordmarkOrigin.X <= 48.0 && wordmarkOrigin.Y > 0.0 && wordmarkOrigin.Y <= 48.0 && wordmarkText.TranslatePoint(default(WpfPoint), wordmark).X >= mark.ActualWidth && wordmarkOrigin.Y + wordmark.ActualHeight < startupContent.Top, new { wordmark = wordmarkOrigin, content = startupContent });
                        // The overlay must cover at least 95% of each stage dimension, the content
                        // must stay inside the stage with a 1 px allowance, and the service button
                        // must keep its invisible 64 × 64 size.
                        check("design_" + name + "_camera_initializing_not_missing", SessionTitleText.Text == "Camera voorbereiden" && !StartSessionButton.IsEnabled && _welcomeLayer?.Visibility == Visibility.Visible && _guestStartupState == GuestStartupState.Preparing && _guestStartupOverlay?.Visibility == Visibility.Visible && _guestStartupOverlay.ActualWidth >= layout.stageW * 0.95 && _guestStartupOverlay.ActualHeight >= layout.stageH * 0.95 && !startupContent.IsEmpty && startupContent.Left >= 0.0 && startupContent.Top >= 0.0 && startupContent.Right <= layout.stageW + 1.0 && startupContent.Bottom <= layout.stageH + 1.0 && Cash2ServiceButton.Visibility == Visibility.Visible && Cash2ServiceButton.Opacity == 0.0 && Cash2ServiceButton.Content as string == "" && Cash2ServiceButton.Width == 64.0 && Cash2ServiceButton.Height == 64.0 && NativeGuestLightPolicy.ServiceEntryRequiresTripleTap(true) && _guestStartupDetail?.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(_guestStartupDetail.Text) && _guestStartupProgress?.Visibility == Visibility.Visible && _guestStartupProgress.IsIndeterminate && _guestStartupBackdrop?.Template != null && _guestStartupBackdrop.Visibility == Visibility.Visible && _guestStartupBrand?.Source != null && (_welcomeBand == null || _welcomeBand.Visibility != Visibility.Visible), new { title = SessionTitleText.Text, state = _guestStartupState, detail = _guestStartupDetail?.Text, content = startupContent });
                        await Render(report + ".design-" + name + "-startup.png");
                        _cameraInitializationPending = false;
                        // With initialization done and quality tuning running, the title must
                        // switch while start stays disabled and the startup state stays Preparing.
                        _cameraQualityInProgress = true;
                        _cameraStartInProgress = true;
                        RefreshSessionUi();
                        await context.Settle();
                        check("design_" + name + "_webcam_detected_quality_pending", SessionTitleText.Text == "Beeldkwaliteit instellen" && !StartSessionButton.IsEnabled && _welcomeLayer?.Visibility == Visibility.Visible && _guestStartupState == GuestStartupState.Preparing && _guestStartupProgress?.Visibility == Visibility.Visible && (_welcomeBand == null || _welcomeBand.Visibility != Visibility.Visible), SessionTitleText.Text);
                        _cameraQualityInProgress = false;
                        _cameraStartInProgress = false;
                        (bool searching, bool starting, string status, string title)[] cameraStatuses = new (bool searching, bool starting, string status, string title)[4]
                        {
                            (true, false, "Camera's zoeken...", "Camera zoeken"),
                            (false, true, "Camera wordt geopend...", "Camera starten"),
                            (false, false, "Camera reageert niet op tijd.", "Camera niet beschikbaar"),
                            (false, false, "Geen bruikbare Windows-camera gevonden.", "Camera niet beschikbaar")
                        };
                        foreach (var (searching, starting, status, title) in cameraStatuses)
                        {
                            _cameraRefreshInProgress = searching;
                            _cameraStartInProgress = starting;
                            ServiceCameraStatusText.Text = status;
                            RefreshSessionUi();
                            await context.Settle();
                            bool busy = searching | starting;
                            // The kind only names the check: searching gives search, starting
                            // gives start, and otherwise a status containing tijd marks the
                            // timeout row; the last row becomes missing.
                            string kind = searching ? "search" : starting ? "start" : status.Contains("tijd") ? "timeout" : "missing";
                            // Busy rows must read Preparing; the two idle rows must read
                            // Unavailable and show the language's GuestHelp text. In every row the
                            // guest phase must be Blocked and start disabled.
                            check("design_" + name + "_camera_status_" + kind, SessionTitleText.Text == title && !StartSessionButton.IsEnabled && _guestPhase == GuestPhase.Blocked && _welcomeLayer?.Visibility == Visibility.Visible && (_welcomeBand == null || _welcomeBand.Visibility != Visibility.Visible) && _guestStartupOverlay?.Visibility == Visibility.Visible && _guestStartupState == (busy ? GuestStartupState.Preparing : GuestStartupState.Unavailable) && (_guestStartupWordmark?.IsVisible ?? false) && _guestStartupDetail?.Visibility == Visibility.Visible && (busy || _guestStartupDetail.Text == StartupPresentation.GuestHelp(GuestLanguage)), new { title = SessionTitleText.Text, state = _guestStartupState, cameraReady = _cameraReady });
                            // Only the timeout row is rendered, giving one out-of-service
                            // screenshot per orientation.
                            if (!busy && status.Contains("tijd"))
                            {
                                await Render(report + ".design-" + name + "-out-of-service.png");
                            }
                        }
                        // The saved camera flags come back and both progress flags are cleared
                        // before the session steps.
                        _cameraReady = savedCameraReady;
                        _cameraInitializationPending = savedCameraInitializationPending;
                        _cameraRefreshInProgress = false;
                        _cameraStartInProgress = false;
                        // A fabricated token makes the following phases count as an active
                        // session; it is cleared again before returning to Idle.
                        _nativeSession = new NativeSessionToken("design-session", "design-start", new NativeSessionScope("tenant", "booth", "enrollment", "version", "config", null), "design-credit", "design-intent", "capturing", DateTimeOffset.UtcNow.ToString("O"));
                        _suppressCameraPreview = false;
                        // The first capture stands in for the live camera image during countdown.
                        CameraPreviewImage.Source = LoadBitmapFromFile(captures[0], 0);
                        SetGuestPhase(GuestPhase.Countdown, 3, "Foto 1 van 2");
                        await context.Settle();
                        // The dim layer must sit at 0.4 opacity within 0.001 and the countdown
                        // backdrop must be fully opaque.
                        check("design_" + name + "_countdown", _stageLayer?.Visibility == Visibility.Visible && _welcomeLayer?.Visibility == Visibility.Collapsed && _stageCountdownText?.Text == "3" && _stageProgress?.Text == "Foto 1 van 2" && _stageRing?.Visibility == Visibility.Visible && Math.Abs((_stageCountdownDim?.Opacity ?? 0.0) - 0.4) < 0.001 && (_stageCountdownBackdrop?.Opacity ?? 0.0) == 1.0, _stageCountdownDim?.Opacity);
                        await Render(report + ".design-" + name + "-countdown.png");
                        // The live image must use Uniform stretch and fit inside the stage, so the
                        // whole camera frame stays visible.
                        check("design_" + name + "_camera_contain", _stageLive != null && _stageLive.Stretch == Stretch.Uniform && _stageLive.Width <= layout.stageW && _stageLive.Height <= layout.stageH, null);
                        // A runtime block raised mid-session must not cover the stage with the
                        // startup overlay; the block is lifted right after.
                        _runtimeBlocked = true;
                        UpdateGuestStage();
                        check("design_" + name + "_active_session_never_covered", _stageLayer?.Visibility == Visibility.Visible && (_guestStartupOverlay == null || _guestStartupOverlay.Visibility != Visibility.Visible), null);
                        _runtimeBlocked = false;
                        UpdateGuestStage();
                        SetGuestPhase(GuestPhase.Capture, 0, null);
                        await context.Settle();
                        check("design_" + name + "_final_word", _stageCountdownText?.Text == "Cheese", _stageCountdownText?.Text);
                        // Switching to Preview right after the flash starts must not cut it:
                        // opacity must still be at least 0.9 and the flash must not take hits,
                        // then fall below 0.01 after 450 ms.
                        FlashGuestPhoto();
                        SetGuestPhase(GuestPhase.Preview, 0, null);
                        check("design_" + name + "_flash_survives_fast_preview", GuestPhotoFlash.Opacity >= 0.9 && GuestPhotoFlash.IsVisible && !GuestPhotoFlash.IsHitTestVisible, GuestPhotoFlash.Opacity);
                        await context.Delay(450);
                        check("design_" + name + "_flash_fades_after_preview", GuestPhotoFlash.Opacity < 0.01, GuestPhotoFlash.Opacity);
                        // With preview suppressed and no source, the live element must be
                        // collapsed during processing.
                        _suppressCameraPreview = true;
                        CameraPreviewImage.Source = null;
                        SetGuestPhase(GuestPhase.Processing, 0, null);
                        await context.Settle();
                        check("design_" + name + "_processing_no_camera", _stageLive?.Visibility == Visibility.Collapsed && CameraPreviewImage.Source == null, null);
                        // The review screen shows the strip image, with the title, description and
                        // retake controls set as the session screen would set them.
                        _suppressCameraPreview = true;
                        CameraPreviewImage.Source = LoadBitmapFromFile(strip, 0);
                        SessionTitleText.Text = "Tevreden?";
                        RuntimeDescriptionText.Text = "Kies Opnieuw of Bewaren.";
                        PhotoResultActionsPanel.Visibility = Visibility.Visible;
                        RetakePhotoButton.Visibility = Visibility.Visible;
                        SetGuestPhase(GuestPhase.Review, 0, null);
                        await context.Settle();
                        // Visible button labels in the stage content must include both session
                        // actions, so review mirrors the session buttons.
                        List<string> reviewButtons = _stageContent != null
                            ? Descendants(_stageContent).OfType<WpfButton>().Where((WpfButton b) => b.IsVisible).Select((WpfButton b) => b.Content?.ToString()).ToList()
                            : new List<string>();
                        check("design_" + name + "_review_mirrors_session_buttons", reviewButtons.Contains("Opnieuw") && reviewButtons.Contains("Bewaren"), reviewButtons);
                        layout.px = await Render(report + ".design-" + name + "-review.png");
                        // The strip must be found in the middle of the stage and the top-left
                        // corner must stay dark (R under 40, G under 50, B under 60).
                        check("design_" + name + "_review_strip_above_role_background", layout.px.Has(0.4, 0.3, 0.2, 0.1, IsInk(StripInk), 0.6) && layout.px.Has(0.0, 0.0, 0.03, 0.03, (WpfColor c) => c.R < 40 && c.G < 50 && c.B < 60, 0.6), null);
                        PhotoResultActionsPanel.Visibility = Visibility.Collapsed;
                        ShowNativeQr("https://app.cydatro.example/f/smoke-result");
                        // The three capture paths become the session photos the result screen
                        // draws as individual frames.
                        _currentSessionPhotos.AddRange(captures);
                        UpdateResultCountdown(10);
                        SetGuestPhase(GuestPhase.Result, 0, null);
                        await context.Settle();
                        // SingleOrDefault throws if more than one canvas holds Border children, so
                        // this also requires a single frames canvas.
                        WpfCanvas resultFrames = _stageResult?.Children.OfType<WpfCanvas>().SingleOrDefault((WpfCanvas c) => c.Children.OfType<WpfBorder>().Any());
                        check("design_" + name + "_individual_result_frames", resultFrames?.Children.Count == captures.Length, resultFrames?.Children.Count);
                        // The QR is taken as the last image in the result tree and the strip as
                        // the first; the check compares that QR against NativeQrImage.
                        WpfImage resultQr = _stageResult != null ? Descendants(_stageResult).OfType<WpfImage>().LastOrDefault() : null;
                        check("design_" + name + "_result_qr_bound", resultQr != null && resultQr.Visibility == NativeQrImage.Visibility && (object)resultQr.Source == NativeQrImage.Source, null);
                        layout.px = await Render(report + ".design-" + name + "-result.png");
                        WpfImage resultStrip = _stageResult != null ? Descendants(_stageResult).OfType<WpfImage>().FirstOrDefault() : null;
                        WpfRect stripBounds = resultStrip == null
                            ? WpfRect.Empty
                            : resultStrip.TransformToAncestor(BoothRoot).TransformBounds(new WpfRect(0.0, 0.0, resultStrip.ActualWidth, resultStrip.ActualHeight));
                        // The tested area is the middle 20% of the strip's bounds in stage
                        // fractions: with X 100, width 200 and a 540 stage, x = (100 + 80) / 540 ≈
                        // 0.333 and w = 40 / 540 ≈ 0.074.
                        check("design_" + name + "_result_strip_visible", !stripBounds.IsEmpty && layout.px.Has((stripBounds.X + stripBounds.Width * 0.4) / layout.stageW, (stripBounds.Y + stripBounds.Height * 0.4) / layout.stageH, stripBounds.Width * 0.2 / layout.stageW, stripBounds.Height * 0.2 / layout.stageH, IsInk(StripInk), 0.6), null);
                        // PhotoVisible is run for each frame Border; with no frames canvas the
                        // empty array fails the length test.
                        bool[] photosVisible = resultFrames?.Children.OfType<WpfBorder>().Select(layout.PhotoVisible).ToArray() ?? Array.Empty<bool>();
                        check("design_" + name + "_individual_result_photos_visible", photosVisible.Length == captures.Length && photosVisible.All((bool visible) => visible), photosVisible);
                        WpfRect qrBounds = resultQr?.TransformToAncestor(BoothRoot).TransformBounds(new WpfRect(0.0, 0.0, resultQr.ActualWidth, resultQr.ActualHeight)) ?? WpfRect.Empty;
                        // The QR must not overlap the strip, and the countdown text must reflect
                        // the 10 seconds set earlier.
                        check("design_" + name + "_qr_separate_countdown", !qrBounds.IsEmpty && !qrBounds.IntersectsWith(stripBounds) && _resultCountdown?.Text == "Volgende sessie over 10 s", new { strip = stripBounds, qr = qrBounds });
                        FrameworkElement[] resultElements = _stageResult != null ? Descendants(_stageResult).OfType<FrameworkElement>().ToArray() : Array.Empty<FrameworkElement>();
                        // These lookups use SingleOrDefault, so a duplicated share text or back
                        // button throws instead of passing.
                        WpfTextBlock shareText = resultElements.OfType<WpfTextBlock>().SingleOrDefault((WpfTextBlock t) => t.Text == "Scan de QR en deel");
                        WpfButton backButton = resultElements.OfType<WpfButton>().SingleOrDefault((WpfButton b) => b.Content as string == "Terug naar start");
                        // The back button only has to be in view when touch input is allowed.
                        check("design_" + name + "_result_actions_in_view", layout.InView(shareText) && layout.InView(resultQr) && layout.InView(_resultCountdown) && (!TouchInputAllowed() || layout.InView(backButton)), null);
                        UpdateGuestStage();
                        // Reference equality with the earlier QR shows that a stage refresh kept
                        // the result elements instead of rebuilding them.
                        check("design_" + name + "_result_unchanged_during_refresh", resultQr == Descendants(_stageResult).OfType<WpfImage>().LastOrDefault(), null);
                        _suppressCameraPreview = false;
                        // The offline prepare snapshot is saved before it is faked and restored in
                        // the finally through layout.RestoreOffline.
                        layout.offlineBefore = OfflinePrepareState.Current;
                        _nativeSession = null;
                        try
                        {
                            // The with-expression copies the current snapshot with a running
                            // periodic asset pass, so returning to the welcome screen is checked
                            // while offline preparation is busy.
                            OfflinePrepareState.Update((OfflinePrepareSnapshot s) => s with
                            {
                                Running = true,
                                Trigger = "periodic",
                                Stage = "assets",
                                FilesDone = 0,
                                FilesTotal = 522
                            });
                            SetGuestPhase(GuestPhase.Idle, 0, null);
                            await context.Settle();
                            check("design_" + name + "_back_to_welcome", _welcomeLayer?.Visibility == Visibility.Visible && _stageLayer?.Visibility == Visibility.Collapsed && _guestStartupState == GuestStartupState.ReadyToStart && (_guestStartupOverlay == null || _guestStartupOverlay.Visibility != Visibility.Visible), null);
                        }
                        finally
                        {
                            OfflinePrepareState.Update(layout.RestoreOffline);
                        }
                        // After Idle and clearing the photos, the result area must hold no
                        // children for the next guest.
                        _currentSessionPhotos.Clear();
                        check("design_" + name + "_result_cleared_for_next_guest", _stageResult?.Children.Count == 0, null);
                        // The frame carries the current camera generation, so it is a late frame
                        // that a generation test would accept; it must still be dropped because
                        // the phase is Idle.
                        CameraPreviewFrame lateFrame = new CameraPreviewFrame(File.ReadAllBytes(captures[0]), 160, 90, DateTimeOffset.UtcNow) { Generation = _cameraService.FrameGeneration };
                        CameraPreviewImage.Source = null;
                        HandleCameraPreviewFrame(lateFrame);
                        await context.Settle();
                        check("design_" + name + "_idle_late_camera_dropped", CameraPreviewImage.Source == null && _welcomeLayer?.Visibility == Visibility.Visible && _guestPhase == GuestPhase.Idle, null);
                        // Config, QR intent and payment amount are saved because the payment steps
                        // change them; the finally restores all three and clears the native QR.
                        LocalDeviceConfig savedConfig = _config;
                        string savedQrIntent = _nativeQrIntent;
                        var savedPaymentDisplayAmount = _nativePaymentDisplayAmount;
                        try
                        {
                            // A null Experience is replaced by a new package, and the
                            // with-expressions build a new config, leaving savedConfig unchanged.
                            DeviceExperiencePackage experience = _config.Experience ?? new DeviceExperiencePackage();
                            _config = _config with
                            {
                                Experience = experience with
                                {
                                    Payment = new DeviceExperiencePayment
                                    {
                                        Paid = true,
                                        Method = "qr"
                                    }
                                }
                            };
                            _nativeQrIntent = "smoke-payment";
                            ShowNativePaymentQr(new NativeQrIntent(true, _nativeQrIntent, null, "https://app.cydatro.example/f/smoke-checkout", false, null, null, null, false, null, null, null, 300));
                            SetGuestPhase(GuestPhase.Idle, 0, null);
                            // Polls every 50 ms while the welcome is loading, giving up after 3
                            // seconds so a stuck load fails the check instead of hanging.
                            Stopwatch welcomeWait = Stopwatch.StartNew();
                            do
                            {
                                await context.Delay(50);
                            }
                            while (GuestWelcomeLoading && welcomeWait.Elapsed < TimeSpan.FromSeconds(3));
                            // The welcome layer must end at or above the payment dock's top, with
                            // half a pixel allowed.
                            double welcomeBottom = context.TopOf(_welcomeLayer) + _welcomeLayer.ActualHeight;
                            double dockTop = context.TopOf(_paymentDock);
                            // The QR, amount and offer must appear in that order by PositionOf,
                            // the amount must contain a euro sign and a 3, and the status must
                            // mention scanning.
                            check("design_" + name + "_checkout_qr_price_instructions", _guestPhase == GuestPhase.Idle && layout.InView(_paymentDock) && layout.InView(_bandQr) && layout.InView(_bandQrAmount) && layout.InView(_bandQrOffer) && layout.InView(_bandQrStatus) && (object)_bandQr?.Source == NativeQrImage.Source && context.PositionOf(_bandQr) < context.PositionOf(_bandQrAmount) && context.PositionOf(_bandQrAmount) < context.PositionOf(_bandQrOffer) && (_bandQrAmount?.Text.Contains('€') ?? false) && _bandQrAmount.Text.Contains('3') && (_bandQrStatus?.Text.Contains("Scan") ?? false) && welcomeBottom <= dockTop + 0.5, new
                            {
                                qr = context.PositionOf(_bandQr),
                                amount = context.PositionOf(_bandQrAmount),
                                offer = context.PositionOf(_bandQrOffer),
                                welcomeBottom,
                                dockTop,
                                amountText = _bandQrAmount?.Text,
                                statusText = _bandQrStatus?.Text,
                                inView = new
                                {
                                    dock = layout.InView(_paymentDock),
                                    qr = layout.InView(_bandQr),
                                    amount = layout.InView(_bandQrAmount),
                                    offer = layout.InView(_bandQrOffer),
                                    status = layout.InView(_bandQrStatus)
                                }
                            });
                            await Render(report + ".design-" + name + "-payment.png");
                            _suppressCameraPreview = false;
                            // Showing the payment QR alone must not grant guest access or open the
                            // live camera.
                            check("design_" + name + "_payment_camera_locked", !NativeGuestHasAccess && !LiveGuestCamera && _stageLayer?.Visibility == Visibility.Collapsed, null);
                            HideNativePaymentQr();
                            // The paid token reuses the payment intent; with it the paid phase
                            // must grant access and show the celebration canvas, still without the
                            // live camera.
                            _nativeSession = new NativeSessionToken("smoke-paid", "smoke-paid-start", new NativeSessionScope("tenant", "booth", "enrollment", "version", "config", null), "paid-credit", _nativeQrIntent, "capturing", DateTimeOffset.UtcNow.ToString("O"));
                            SessionTitleText.Text = "Betaling gelukt!";
                            RuntimeDescriptionText.Text = "Kijk naar de camera. We beginnen zo.";
                            SetGuestPhase(GuestPhase.Paid, 0, null);
                            await context.Settle();
                            check("design_" + name + "_paid_celebration", NativeGuestHasAccess && (_paidOverlay?.IsVisible ?? false) && _paidOverlay.Children.OfType<WpfCanvas>().Any() && !LiveGuestCamera, null);
                            await Render(report + ".design-" + name + "-paid.png");
                            _nativeSession = null;
                            SetGuestPhase(GuestPhase.Idle, 0, null);
                        }
                        finally
                        {
                            // Runs even if a payment check throws, so no payment token, QR or
                            // config change leaks into the missing-screen step.
                            _nativeSession = null;
                            _config = savedConfig;
                            _nativeQrIntent = savedQrIntent;
                            _nativePaymentDisplayAmount = savedPaymentDisplayAmount;
                            NativeQrImage.Source = null;
                            NativeQrImage.Visibility = Visibility.Collapsed;
                            NativeQrStatusText.Text = "";
                        }
                        LocalDeviceConfig configBeforeMissing = _config;
                        // An empty config has no welcome screen, so startup must read
                        // DesignMissing with start blocked and the service button still shown.
                        _config = context.Config("{}", "missing-welcome", null);
                        _designKey = null;
                        SetGuestPhase(GuestPhase.Idle, 0, null);
                        await context.Settle();
                        check("design_" + name + "_missing_screen_blocks_start_and_keeps_service", !GuestWelcomeReady && !NativeStartReady() && _designSet?.Welcome is null && _guestStartupState == GuestStartupState.DesignMissing && NativeGuestLayer.Visibility == Visibility.Collapsed && Cash2ServiceButton.Visibility == Visibility.Visible && _guestStartupDetail?.Text == StartupPresentation.GuestHelp(GuestLanguage), null);
                        await Render(report + ".design-" + name + "-missing-screen.png");
                        // The previous config comes back and Idle is given time before the next
                        // orientation.
                        _config = configBeforeMissing;
                        _designKey = null;
                        SetGuestPhase(GuestPhase.Idle, 0, null);
                        await context.Delay(700);
                    }
                    // The remaining checks run on the portrait stage only.
                    await ResizeSmokeStageAsync(540.0, 960.0);
                    _config = context.Config(DesignSmokeGuest("asset://slow"), "design-x", null);
                    _designKey = null;
                    SetGuestPhase(GuestPhase.Idle, 0, null);
                    await context.Settle();
                    List<WpfImage> staleImages = Descendants(_welcomeLayer).OfType<WpfImage>().Where((WpfImage i) => i.Source == null).ToList();
                    _config = context.Config(DesignSmokeGuest("asset://photo"), "design-y", null);
                    SetGuestPhase(GuestPhase.Idle, 0, null);
                    await context.Delay(1200);
                    SmokePixels staleRender = await Render(report + ".design-stale-x-to-y.png");
                    // Passes when those recorded images still have no source, StaleInk covers no
                    // more than the 0.002 threshold anywhere, and the photo shows in its region.
                    check("design_stale_completion_dropped", staleImages.Count > 0 && staleImages.All((WpfImage i) => i.Source == null) && !staleRender.Has(0.0, 0.0, 1.0, 1.0, IsInk(StaleInk), 0.002) && staleRender.Has(0.7, 0.02, 0.27, 0.09, IsInk(PhotoInk), 0.3), staleImages.Count);
                    _config = context.Config(DesignSmokeGuest("asset://not-prepared"), "design-missing", null);
                    SetGuestPhase(GuestPhase.Idle, 0, null);
                    await context.Delay(800);
                    // An unprepared asset must be listed as missing, the welcome must still show,
                    // and the band text must not expose asset URIs to the guest.
                    check("design_missing_asset_visible", _missingDesignAssets.Contains("asset://not-prepared") && _welcomeBandText?.Text.Contains("asset://") != true && _welcomeLayer?.Visibility == Visibility.Visible, _missingDesignAssets);
                    _config = context.Config(DesignSmokeGuest("asset://photo"), "bg-a", new DeviceExperienceScreen
                    {
                        BackgroundImage = "asset://bg-a",
                        BackgroundColor = "#000000"
                    });
                    // The stopwatch measures only the synchronous part of
                    // ApplyExperiencePresentation; the check requires under 100 ms.
                    Stopwatch applyWatch = Stopwatch.StartNew();
                    ApplyExperiencePresentation();
                    long applyMilliseconds = applyWatch.ElapsedMilliseconds;
                    await context.Delay(100);
                    _config = context.Config(DesignSmokeGuest("asset://photo"), "bg-b", new DeviceExperienceScreen
                    {
                        BackgroundImage = "asset://bg-b",
                        BackgroundColor = "#000000"
                    });
                    ApplyExperiencePresentation();
                    SetGuestPhase(GuestPhase.Idle, 0, null);
                    await context.Delay(1400);
                    SmokePixels backgroundRender = await Render(report + ".design-background-a-to-b.png");
                    // After switching A to B, background B must fill a band at the left edge, A
                    // must cover no more than the 0.01 threshold, and the root background must be
                    // an image brush.
                    check("background_a_to_b_no_stale", applyMilliseconds < 100 && BoothRoot.Background is ImageBrush && backgroundRender.Has(0.0, 0.3, 0.03, 0.05, IsInk(BgB), 0.6) && !backgroundRender.Has(0.0, 0.0, 1.0, 1.0, IsInk(BgA), 0.01), applyMilliseconds);
                    _config = context.Config(DesignSmokeGuest("asset://photo"), "video", new DeviceExperienceScreen
                    {
                        BackgroundVideo = new DeviceExperienceVideo
                        {
                            Url = "asset://clip"
                        }
                    });
                    ApplyExperiencePresentation();
                    await context.Delay(400);
                    // The start video must play from the local clip file, stop with no source and
                    // hidden once a session captures, and return to the same file after reset.
                    bool startLocal = NativeStartVideo.Source?.LocalPath == clip;
                    _session.Start(true);
                    SetGuestPhase(GuestPhase.Capture, 0, null);
                    ApplyExperiencePresentation();
                    await context.Settle();
                    bool stopped = NativeStartVideo.Source == null && !NativeStartVideo.IsVisible;
                    _session.Reset();
                    SetGuestPhase(GuestPhase.Idle, 0, null);
                    ApplyExperiencePresentation();
                    await context.Delay(400);
                    bool restored = NativeStartVideo.Source?.LocalPath == clip;
                    // The three results are combined with non-short-circuit ands; all were
                    // computed above in any case.
                    check("start_video_local_start_stop_restore", startLocal & stopped & restored, new { start = startLocal, stopped, restored, visibility = NativeStartVideo.Visibility.ToString() });
                    StopNativeStartVideo();
                    // Late-asset case: the current resolver is kept in inner and ResolveLateAsset
                    // takes over, while prepared stays false until the assets are declared
                    // prepared.
                    captureSet.prepared = false;
                    captureSet.Context.files["asset://late-photo"] = (WriteSolidPng(Path.Combine(captureSet.Context.assets, "late-photo.png"), PhotoInk, 64, 64), 50);
                    captureSet.Context.files["asset://late-bg"] = (WriteSolidPng(Path.Combine(captureSet.Context.assets, "late-bg.png"), BgB, 64, 64), 50);
                    captureSet.Context.files["asset://late-clip"] = (clip, 50);
                    captureSet.inner = DesignAssetResolverForSmoke;
                    DesignAssetResolverForSmoke = new Func<string, CancellationToken, Task<string>>(captureSet.ResolveLateAsset);
                    _config = context.Config(DesignSmokeGuest("asset://late-photo"), "late", new DeviceExperienceScreen
                    {
                        BackgroundImage = "asset://late-bg",
                        BackgroundColor = "#000000",
                        BackgroundVideo = new DeviceExperienceVideo
                        {
                            Url = "asset://late-clip"
                        }
                    });
                    _designKey = null;
                    ApplyExperiencePresentation();
                    SetGuestPhase(GuestPhase.Idle, 0, null);
                    await context.Delay(500);
                    SmokePixels lateBefore = await Render(report + ".design-late-before.png");
                    // Before activation the photo must be absent, no start video may play and
                    // missing assets must be listed.
                    bool lateMissingBefore = !lateBefore.Has(0.7, 0.02, 0.27, 0.09, IsInk(PhotoInk), 0.3) && NativeStartVideo.Source == null && _missingDesignAssets.Count > 0;
                    LocalDeviceConfig lateConfig = _config;
                    // Prepared flips to true only now, and OnPreparedAssetsActivated is called
                    // with the same config still in place.
                    captureSet.prepared = true;
                    OnPreparedAssetsActivated();
                    await context.Delay(700);
                    SmokePixels lateAfter = await Render(report + ".design-late-after.png");
                    // ReferenceEquals shows the late assets appeared without a new config; photo,
                    // background image and clip must all be present and nothing missing.
                    check("prepared_assets_appear_without_restart", lateMissingBefore && ReferenceEquals(lateConfig, _config) && lateAfter.Has(0.7, 0.02, 0.27, 0.09, IsInk(PhotoInk), 0.3) && BoothRoot.Background is ImageBrush && NativeStartVideo.Source?.LocalPath == clip && _missingDesignAssets.Count == 0, new { missingBefore = lateMissingBefore, video = NativeStartVideo.Source?.LocalPath });
                    StopNativeStartVideo();
                    // The resolver that was kept in inner comes back, and the tap checks start
                    // from a fresh design.
                    DesignAssetResolverForSmoke = captureSet.inner;
                    _config = context.Config(DesignSmokeGuest("asset://photo"), "tap", null);
                    SetGuestPhase(GuestPhase.Idle, 0, null);
                    await context.Settle();
                    // With the camera not ready and no smoke camera, tapping start must not leave
                    // the guest in Preparing or create a session; both values are restored
                    // afterwards.
                    bool savedTapCameraReady = _cameraReady;
                    var savedSmokeCamera = _nativeSmokeCamera;
                    _cameraReady = false;
                    _nativeSmokeCamera = null;
                    StartFromWelcomeDesign();
                    await context.Settle();
                    check("design_tap_not_ready_no_stuck_preparing", _guestPhase != GuestPhase.Preparing && _nativeSession == null && !_nativeStarting, _guestPhase.ToString());
                    _cameraReady = savedTapCameraReady;
                    _nativeSmokeCamera = savedSmokeCamera;
                    // A screen with only a background colour and no blocks must still count as a
                    // welcome design and show the welcome layer, not the native guest layer.
                    _config = context.Config("{\"device\":{\"screenId\":\"b\"},\"brand\":{\"screens\":[{\"id\":\"b\",\"layout\":\"photo\",\"backgroundColor\":\"#336699\",\"blocks\":[]}]}}", "design-smoke-bg", null);
                    _designKey = null;
                    SetGuestPhase(GuestPhase.Idle, 0, null);
                    await context.Settle();
                    WelcomeDesign backgroundWelcome = _designSet?.Welcome;
                    check("design_background_only_not_card", backgroundWelcome is not null && backgroundWelcome.Blocks != null && backgroundWelcome.Blocks.Count == 0 && _welcomeLayer?.Visibility == Visibility.Visible && NativeGuestLayer.Visibility == Visibility.Collapsed, null);
                    // Fifty width changes from 500 to 549, each queueing a stage update; after one
                    // settle no update may still be queued.
                    for (int app = 0; app < 50; app++)
                    {
                        BoothRoot.Width = 500 + app;
                        QueueGuestStageUpdate();
                        RefreshSessionUi();
                    }
                    await context.Settle();
                    check("design_resize_burst_coalesced", !_stageUpdateQueued, null);
                }
            }
            finally
            {
                _guestDesignSmoke = false;
                DesignAssetResolverForSmoke = null;
                _suppressCameraPreview = false;
                // NaN returns BoothRoot to automatic sizing after the explicit widths set by the
                // resize burst.
                BoothRoot.Width = double.NaN;
                BoothRoot.Height = double.NaN;
                Width = savedWidth;
                Height = savedHeight;
                WindowState = savedWindowState;
                // The config saved at the start is restored and the design key cleared along with
                // it.
                _config = context.savedConfig;
                _designKey = null;
                _welcomeGeneration++;
                // The design layers are hidden and the native guest layer shown again, leaving the
                // window out of the design state the run put it in.
                if (_welcomeLayer != null)
                {
                    _welcomeLayer.Visibility = Visibility.Collapsed;
                }

                if (_stageLayer != null)
                {
                    _stageLayer.Visibility = Visibility.Collapsed;
                }

                if (_welcomeBand != null)
                {
                    _welcomeBand.Visibility = Visibility.Collapsed;
                }

                NativeGuestLayer.Visibility = Visibility.Visible;
            }
        }
    }
}
