/*
 * Runs a synthetic green-screen check and builds the touch UI that guests use to make choices.
 * RunGreenscreenSmokeAsync sets up a fresh local database and a chroma-key config, and stubs the
 * camera to produce a generated green frame. It then starts sessions with a missing, a corrupt and
 * a valid background, and samples pixels in the rendered strip and the handoff files.
 * PickGuestAsync builds an overlay through GuestChoiceSurface and fills it with ChoiceButton
 * options. It waits on _guestChoices and returns the pick only if the config and unpair epoch have
 * not changed, and CloseGuestSurface always tears the overlay down. The remaining helpers build a
 * placeholder preview image, decode a PNG data URL and provide an on-screen keyboard.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Core.Sync;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>Synthetic green-screen check: missing and corrupt backgrounds are refused, a valid one is keyed into the strip and handed off.</summary>
    private async Task RunGreenscreenSmokeAsync(string root, DeviceConfigResponse baseResponse, Action<string, bool, object?> check)
    {
        // The override is switched on for the whole run and reset to null in the finally, so it
        // does not outlive the check even when a step throws.
        GreenscreenInstallChoice.TestOverride = true;
        try
        {
            // Clears the native token, the commit flag and the booth session so the run starts
            // with no leftover session.
            _nativeSession = null; _nativeCommitted = false; _session.Reset();
            _nativeDatabase = new LocalDatabase(Path.Combine(root, "greenscreen.db")); _nativeSessions = null;
            // The database is initialized before anything is written to it, and a synthetic
            // enrolled state is stored first.
            await NativeDatabase.InitializeAsync(); await new EnrollmentStateStore(NativeDatabase).SaveAsync(new LocalEnrollmentState("enrolled", "synthetic-enrollment", null, null, "synthetic-booth", "synthetic-tenant", DateTimeOffset.UtcNow));
            // Key colour pure green, tolerance 32, softness 18, despill 60. The single
            // background's URL is the only one the valid-background resolver below answers.
            var looks = new DeviceExperienceLooks { BackgroundEnabled = true, BackgroundMode = "chroma", BackgroundPick = "vast", ChromaColor = "#00ff00", ChromaTolerance = 32, ChromaSoftness = 18, ChromaDespill = 60, Backgrounds = [new DeviceExperienceLookBackground { Id = "bg", Url = "https://synthetic.invalid/looks/bg.png" }] };
            // Payment unpaid, print and QR off and CashInterface2 null; the first check expects
            // native guest ownership without the Cash2 route.
            var enabled = baseResponse with { CashInterface2 = null, Experience = baseResponse.Experience with { Looks = looks, Payment = new() { Paid = false }, Outputs = new() { PrintActive = false, QrActive = false } } };
            await new DeviceConfigStore(NativeDatabase).SaveAsync(enabled);
            // The config is read back from the store instead of using `enabled` directly, so the
            // checks run against what was persisted; a null load throws.
            _config = await new DeviceConfigStore(NativeDatabase).LoadAsync() ?? throw new Exception("greenscreen_config_missing");
            check("greenscreen_routes_native_guest", NativeGuestOwned && !Cash2NativeGuest, null);
            // Clears earlier photos and strip paths so later checks can only see output from this
            // run.
            _cameraReady = true; _currentSessionPhotos.Clear(); _lastStripPath = _lastCapturePath = null;
            var outbox = new OutboxStore(NativeDatabase); await outbox.InitializeAsync();
            _nativeSmokeHandoff = new MediaHandoffStore(outbox, Path.Combine(root, "greenscreen-handoff"));
            _nativeController = new NativeSessionController(NativeSessions!, _nativeSmokeHandoff, new SmokeSessionApi { Lose = false });
            var source = Path.Combine(root, "green.jpg");
            // 320x240 green frame; the subject covers columns 110-209 and rows 70-169.
            var dark = new byte[320 * 240 * 3];
            // Builds an RGB24 buffer, 3 bytes per pixel. Example: p = 22510 gives x 110, y 70,
            // inside the subject, so it becomes (210,20,20) red; p = 0 stays (0,255,0) green.
            for (var p = 0; p < 320 * 240; p++)
            {
                var x = p % 320; var y = p / 320;
                var subject = x is >= 110 and < 210 && y is >= 70 and < 170;
                dark[p * 3] = subject ? (byte)210 : (byte)0;
                dark[p * 3 + 1] = subject ? (byte)20 : (byte)255;
                dark[p * 3 + 2] = subject ? (byte)20 : (byte)0;
            }
            // JPEG is lossy, so the pixel checks below use thresholds rather than exact values.
            var jpeg = new JpegBitmapEncoder { QualityLevel = 95 };
            jpeg.Frames.Add(BitmapFrame.Create(BitmapSource.Create(320, 240, 96, 96, PixelFormats.Rgb24, null, dark, 320 * 3)));
            using (var stream = File.Create(source)) jpeg.Save(stream);
            // These bytes are compared later to prove the handed-off original is byte-identical to
            // the camera file.
            var originalBytes = File.ReadAllBytes(source);
            var exposures = 0;
            // The camera stub counts exposures and copies the green frame to the requested path.
            // File.Copy without overwrite throws if that path already exists.
            _nativeSmokeCamera = (path, _) => { exposures++; Directory.CreateDirectory(Path.GetDirectoryName(path) ?? root); File.Copy(source, path); return Task.FromResult(path); };
            var design = new DeviceExperienceTemplate { Id = "synthetic-greenscreen", Width = 800, Height = 600, Background = "#ffffff", Slots = [new() { X = 0, Y = 0, Width = 100, Height = 100, Photo = 7 }] };
            // The render hook renders every capture into the one-slot 800x600 white template
            // defined above.
            _nativeSmokeRender = photos => NativeStripRenderer.RenderAsync(design, photos, 0.97, CancellationToken.None, null, null, null, null);
            // A missing background must refuse preparation before any token or exposure.
            _greenscreenSmokeBackground = (_, _) => Task.FromResult<string?>(null);
            // Calls the start handler directly, then polls every 20 ms until _nativeStarting
            // clears.
            StartSession_Click(this, new()); while (_nativeStarting) await Task.Delay(20);
            check("greenscreen_missing_background_refused_before_admission", _nativeSession is null && exposures == 0 && _greenscreenStatus.BlocksAdmission, _greenscreenStatus.Reason);
            // Five arbitrary bytes are not a decodable image, so this background is expected to
            // block admission just like a missing one.
            var corrupt = Path.Combine(root, "corrupt.png"); File.WriteAllBytes(corrupt, [1, 2, 3, 4, 5]);
            _greenscreenSmokeBackground = (_, _) => Task.FromResult<string?>(corrupt);
            // Resets the booth session before each retry so the refused attempt leaves no state
            // behind.
            _session.Reset(); StartSession_Click(this, new()); while (_nativeStarting) await Task.Delay(20);
            check("greenscreen_corrupt_background_refused", _nativeSession is null && exposures == 0 && _greenscreenStatus.BlocksAdmission, _greenscreenStatus.Reason);
            // The background is solid (10,40,220), which is why replaced pixels are expected with
            // blue above 180, green below 90 and red below 60.
            var bg = Path.Combine(root, "bg.png"); var bgBytes = new byte[200 * 200 * 3]; for (var i = 0; i < 200 * 200; i++) { bgBytes[i * 3] = 10; bgBytes[i * 3 + 1] = 40; bgBytes[i * 3 + 2] = 220; }
            var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(BitmapSource.Create(200, 200, 96, 96, PixelFormats.Rgb24, null, bgBytes, 200 * 3)));
            using (var stream = File.Create(bg)) png.Save(stream);
            // The resolver returns the file only for the configured URL; any other URL gets null,
            // so passing also shows the look's URL was the one requested.
            _greenscreenSmokeBackground = (url, _) => Task.FromResult(url == "https://synthetic.invalid/looks/bg.png" ? bg : null);
            _session.Reset(); StartSession_Click(this, new()); while (_nativeStarting) await Task.Delay(20);
            // The valid background must lead to exactly one exposure and leave the session in
            // Review.
            check("greenscreen_ready_capture_review", _greenscreenStatus.Active && exposures == 1 && _session.State == BoothSessionState.Review, _greenscreenStatus.Reason);
            var strip = _lastStripPath ?? throw new Exception("greenscreen_strip_missing");
            // (20,20) is near the strip's corner, where the background should show; (400,300) is
            // the centre of the 800x600 strip, where the red subject (210) should survive as red
            // above 170.
            var (red, green, blue) = Pixel(strip, 20, 20);
            var (samR, samG, samB) = Pixel(strip, 400, 300);
            check("greenscreen_background_replaced", blue > 180 && green < 90 && red < 60, new { red, green, blue });
            check("greenscreen_subject_intact", samR > 170 && samG < 70 && samB < 70, new { samR, samG, samB });
            // Media is committed before the token and handoff paths are read.
            await CommitNativeMediaAsync();
            var token = _nativeSession ?? throw new Exception("greenscreen_token_missing");
            // The original, at index 0 as JPEG, must equal the camera bytes, showing that keying
            // touched only the strip.
            check("greenscreen_original_bytes_unchanged", File.ReadAllBytes(_nativeSmokeHandoff!.PathFor(token.SessionId, MediaRole.Original, 0, "image/jpeg")).SequenceEqual(originalBytes), null);
            // The handed-off strip may be JPEG or PNG. The PNG path is used when the JPEG path is
            // null or has no file.
            var derivative = _nativeSmokeHandoff.PathFor(token.SessionId, MediaRole.Strip, null, "image/jpeg") is { } derivativeJpeg && File.Exists(derivativeJpeg)
                ? derivativeJpeg
                : _nativeSmokeHandoff.PathFor(token.SessionId, MediaRole.Strip, null, "image/png")!;
            var (dr, dg, db) = Pixel(derivative, 20, 20);
            // A blue corner in the handed-off strip shows the keyed strip was the one handed off,
            // not the raw frame.
            check("greenscreen_derivative_is_handoff_strip", _nativeCommitted && db > 180 && dg < 90, new { dr, dg, db });
            // Copies the strip beside root with overwrite. For example, root ".../run" gives
            // ".../run-greenscreen-strip.jpg".
            File.Copy(strip, Path.Combine(root, "..", Path.GetFileName(root) + "-greenscreen-strip.jpg"), true);
        }
        finally { GreenscreenInstallChoice.TestOverride = null; _greenscreenSmokeBackground = null; }
    }

    /// <summary>Reads one decoded pixel as BGRA and returns it as red, green, blue.</summary>
    private static (int R, int G, int B) Pixel(string path, int x, int y)
    {
        // Converting to Bgra32 fixes the byte order whatever the source format; the stride of 4
        // covers the single-pixel row.
        var bitmap = new FormatConvertedBitmap(LoadBitmapFromFile(path, 0), PixelFormats.Bgra32, null, 0);
        var pixel = new byte[4];
        bitmap.CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
        // In BGRA, index 2 is red and index 0 is blue.
        return (pixel[2], pixel[1], pixel[0]);
    }

    /// <summary>The guest plan's template, else the template of the reviewed or current config.</summary>
    private DeviceExperienceTemplate? NativeChosenTemplate =>
        _nativeGuestPlan is { } plan
            ? System.Text.Json.JsonSerializer.Deserialize<DeviceExperienceTemplate>(plan.Template, NativeGuestCatalog.Json)
            : (_nativeAiReview?.Config ?? _config).Experience?.Template;

    /// <summary>
    /// FindResource throws when the key is missing, and the cast fails if the resource is not a
    /// Brush.
    /// </summary>
    private Brush ChoiceBrush(string key) => (Brush)FindResource(key);

    /// <summary>A 409 whose error is native_choice_config_changed marks a stale guest preparation.</summary>
    private static bool IsStaleGuestPreparation(DeviceApiException error)
    {
        // Only 409 responses are parsed at all.
        if (error.StatusCode != 409) return false;
        try
        {
            // A body that is not JSON ends in false. Only the exact string matches:
            // {"error":"native_choice_config_changed"} is true, while an object-valued "error" is
            // false.
            using var document = JsonDocument.Parse(error.ResponseBody);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var fact)
                && fact.ValueKind == JsonValueKind.String
                && fact.GetString() == "native_choice_config_changed";
        }
        catch (JsonException) { return false; }
    }

    private async Task<string?> PickGuestAsync(
        string title, (string Value, string Label, string? Image)[] options, CancellationToken ct,
        string? description = null, bool filterChoices = false)
    {
        // With filterChoices set, PickFilterLiveAsync handles the whole choice and nothing below
        // runs.
        if (filterChoices) return await PickFilterLiveAsync(title, options, ct);
        // The question is opened and the config and unpair epoch are captured before any UI
        // exists, so a result can be refused if either changes while the guest is choosing.
        var question = _guestChoices.Begin();
        var config = _config;
        var epoch = EnrollmentStateStore.CurrentUnpairEpoch;
        var (overlay, panel) = GuestChoiceSurface(title, description, question);
        // Portrait roots get two columns; landscape or square roots get three.
        var grid = new UniformGrid
        {
            Columns = BoothRoot.ActualHeight > BoothRoot.ActualWidth ? 2 : 3
        };
        panel.Children.Add(grid);
        var livePreview = filterChoices && ReferenceEquals(_latestGuestCameraConfig, _config)
            && _latestGuestCameraGeneration == _cameraService.FrameGeneration
            ? Volatile.Read(ref _latestGuestCameraJpeg) : null;
        var filterSource = livePreview is null ? null : LoadBitmapFromBytes(livePreview);
        // The try starts only once the overlay is on screen, so every exit, including a throw,
        // passes through CloseGuestSurface.
        try
        {
        // Options arrive as (id, label, photo); only the id is returned.
        foreach (var option in options)
        {
            var content = new StackPanel();
            if (filterChoices && filterSource is not null)
                content.Children.Add(new Image
                {
                    Source = FilterBitmap(filterSource, option.Value), Height = 180,
                    Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 0, 10)
                });
            var photo = option.Image;
            if (photo is not null)
            {
                string? path;
                // A cached preview path is used first, otherwise the asset is resolved. A null
                // path throws, and the finally still removes the overlay.
                if (!_guestTemplatePreviews.TryGetValue(photo, out path)) path = await ResolvePreparedDesignAssetAsync(photo, ct);
                if (path is null) throw new InvalidOperationException("Keuzeafbeelding ontbreekt.");
                content.Children.Add(new Image
                {
                    Source = LoadBitmapFromFile(path, 0), Height = 160, Stretch = Stretch.Uniform
                });
            }
            content.Children.Add(ChoiceText(option.Label, 22));
            var button = ChoiceButton(content);
            // The tag carries the option's value so each button can be told apart in the tree.
            button.Tag = "guest-option:" + option.Value;
            if (filterChoices)
            {
                button.BorderBrush = ChoiceBrush("TorriniaBorderBrush");
                button.Padding = new Thickness(12);
            }
            // Click and TouchUp both pick the same value through the same currency check. TouchUp is
            // marked handled so it does not route further.
            button.Click += GuestChoiceClickHandler(config, epoch, question, option!, options!);
            grid.Children.Add(button);
            button.TouchUp += GuestChoiceTouchHandler(config, epoch, question, option!, options!);
        }
        // Asset resolution awaited inside the loop, so the config may already have been replaced;
        // in that case the choice is cancelled before waiting.
        if (!ReferenceEquals(config, _config))
            throw new OperationCanceledException("choice_config_changed");
        var selected = await _guestChoices.WaitAsync(question, ct);
        // After the wait, a changed config, a new unpair epoch or a pending server unpair turns
        // the pick into a cancellation instead of a value.
        if (!ReferenceEquals(config, _config) || epoch != EnrollmentStateStore.CurrentUnpairEpoch || ServerUnpairPending)
            throw new OperationCanceledException("choice_owner_changed");
        return selected;
        }
        finally { CloseGuestSurface(overlay, question); }
    }

    /// <summary>Centred, wrapping guest text in the theme's text brush.</summary>
    private TextBlock ChoiceText(string text, double size) =>
        new()
        {
            Text = text, FontSize = size, Foreground = ChoiceBrush("TorriniaTextBrush"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8), TextAlignment = TextAlignment.Center
        };

    /// <summary>
    /// Brushes are resolved once, when the button is created, from the theme resources.
    /// </summary>
    private Button ChoiceButton(object content) => new()
    {
        Content = content,
        MinHeight = 52, MinWidth = 44, Margin = new Thickness(6), Padding = new Thickness(10),
        Background = ChoiceBrush("TorriniaSurfaceBrush"), Foreground = ChoiceBrush("TorriniaTextBrush"),
        BorderBrush = ChoiceBrush("TorriniaActionBrush"), BorderThickness = new Thickness(2)
    };

    /// <summary>Builds the full-screen guest choice overlay: a scrolling heading and optional
    /// description above a back pill, placed on top of the booth root.</summary>
    private (Grid Overlay, StackPanel Panel) GuestChoiceSurface(
        string title, string? description, NativeChoiceQuestion question)
    {
        var overlay = new Grid
        {
            Background = ChoiceBrush("TorriniaAppBrush"),
            Tag = "native-guest-choices"
        };
        // Z-index 950 places the overlay above booth-root children that have a lower z-index.
        Panel.SetZIndex(overlay, 950);
        // The star row holds the scrolling content and the auto row holds the back pill, so the
        // pill stays visible while the content scrolls.
        overlay.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        overlay.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var panel = new StackPanel
        {
            MaxWidth = Math.Max(280, BoothRoot.ActualWidth * 0.92),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(16, 32, 16, 16)
        };
        var heading = ChoiceText(title, 32);
        heading.FontWeight = FontWeights.SemiBold;
        heading.Margin = new Thickness(8, 24, 8, 24);
        panel.Children.Add(heading);
        if (!string.IsNullOrEmpty(description)) panel.Children.Add(ChoiceText(description, 18));
        overlay.Children.Add(new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly
        });
        var back = GuestBackPill(question);
        back.HorizontalAlignment = HorizontalAlignment.Center;
        back.Margin = new Thickness(0, 8, 0, 24);
        Grid.SetRow(back, 1);
        overlay.Children.Add(back);
        BoothRoot.Children.Add(overlay);
        // Recording the overlay lets CloseGuestSurface remove only the overlay it created.
        _guestChoiceOverlay = overlay;
        // Called once the overlay is in the tree.
        ApplyCash2GuestLock();
        return (overlay, panel);
    }

    /// <summary>Removes the overlay if it is still the current one and closes the question.</summary>
    private void CloseGuestSurface(Grid overlay, NativeChoiceQuestion question)
    {
        // If a newer overlay has taken its place, that one is left alone; the question is closed
        // either way.
        if (ReferenceEquals(_guestChoiceOverlay, overlay))
        {
            BoothRoot.Children.Remove(overlay);
            _guestChoiceOverlay = null;
        }
        _guestChoices.Close(question);
    }

    /// <summary>
    /// Creates a 300x300 opaque grey (210) PNG once in the data directory and returns the existing
    /// file on later calls.
    /// </summary>
    private static string NativeTemplatePreviewPhoto()
    {
        var path = Path.Combine(AppPaths.DataDirectory, "template-preview-placeholder.png");
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(AppPaths.DataDirectory);
        var bytes = new byte[300 * 300 * 4];
        for (var i = 0; i < bytes.Length; i += 4) { bytes[i] = bytes[i + 1] = bytes[i + 2] = 210; bytes[i + 3] = 0xff; }
        // Stride 1200 is 300 pixels times 4 bytes.
        var bitmap = BitmapSource.Create(300, 300, 96, 96, PixelFormats.Bgra32, null, bytes, 1200);
        var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) }};
        using (var stream = File.Create(path)) encoder.Save(stream);
        return path;
    }

    /// <summary>Decodes a PNG data URL into a frozen bitmap.</summary>
    private static BitmapImage DecodeSignature(string signature)
    {
        const string prefix = "data:image/png;base64,";
        // The prefix must match exactly and ordinally. Invalid base64 after it makes
        // Convert.FromBase64String throw FormatException.
        if (!signature.StartsWith(prefix, StringComparison.Ordinal))
            throw new InvalidOperationException("signature_invalid");
        using var stream = new MemoryStream(Convert.FromBase64String(signature[prefix.Length..]));
        var image = new BitmapImage();
        // OnLoad reads the whole stream during EndInit, so disposing the stream on return is fine.
        // Freeze lets the image be used from other threads.
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
    }

    /// <summary>An on-screen keyboard of fixed keys plus backspace and shift that types into the given text box.</summary>
    private UIElement GuestTextKeyboard(TextBox input)
    {
        // 58 characters plus backspace and shift make 60 keys, exactly six rows of ten.
        const string keyboardKeys =
            "1234567890qwertyuiopasdfghjklzxcvbnm@.-_ +,/:!?'()éëèàöüïç";
        var keys = new UniformGrid { Columns = 10 };
        for (var i = 0; i < keyboardKeys.Length; i++)
        {
            var key = keyboardKeys[i];
            // The space key is labelled "Spatie" rather than showing a blank.
            var button = ChoiceButton(key == ' ' ? "Spatie" : key.ToString());
            button.Padding = new Thickness(2); button.Margin = new Thickness(2);
            button.Tag = "guest-key:" + key;
            // A key replaces selected text in place; without a selection it appends at the end,
            // whatever the caret position. The caret ends after the new character.
            void Type()
            {
                // Example: "abc" with no selection becomes "abcX" with the caret at 4; "abc" with
                // "b" selected becomes "aXc" with the caret at 2.
                var length = input.SelectionLength;
                var at = length > 0 ? input.SelectionStart : input.Text.Length;
                input.Text = input.Text.Remove(at, length).Insert(at, key.ToString());
                input.CaretIndex = at + 1;
            }
            button.Click += (_, _) => Type();
            button.TouchUp += (_, e) => { Type(); e.Handled = true; };
            keys.Children.Add(button);
        }
        var back = ChoiceButton("⌫");
        // Backspace always drops the last character, ignoring the caret and any selection.
        back.Click += (_, _) => { if (input.Text.Length > 0) input.Text = input.Text[..^1]; };
        keys.Children.Add(back);
        var shift = ChoiceButton("⇧");
        shift.Click += (_, _) =>
        {
            // Shift toggles its label between ⇧ and ⇪ and recases the existing text. "abc" becomes
            // "ABC", and pressing again gives "abc"; keys typed afterwards still insert as listed.
            var upper = shift.Content is not string text || text != "⇪";
            shift.Content = upper ? "⇪" : "⇧";
            input.Text = new string([.. input.Text.Select(c => upper ? char.ToUpper(c) : char.ToLower(c))]);
        };
        keys.Children.Add(shift);
        return keys;
    }
}
