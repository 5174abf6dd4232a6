/*
 * Renders the guest-facing stage of the booth window from the current guest phase and the active
 * design set. It maps the phase to a design role, then sizes and layers the live image, review
 * video, result image, design canvas, countdown corner, progress line and content by z-index. The
 * design canvas and countdown backdrop are rebuilt only when the design key or role changes,
 * tracked in _stagePhaseKey and _countdownBackdropKey, while digit styling and animation run once
 * per new _guestCount via _animatedCountdown. A backdrop image loads asynchronously and is applied
 * only if its design generation is still current, and a separate routine adds a self-removing
 * confetti or sparkle layer to a host grid.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using CydaTro.Core.Screens;
using CydaTro.Core.Runtime;
using System.Windows.Threading;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    // --- Die geteilte Bühne (Kundenseite) -------------------------------------
    // Eine einzige Stelle, die den Aufnahmezustand als geführte Bühne zeigt. Live-Bild,
    // Aftelmoment, Kaderring, Fortschrittszeile und Statusmeldungen leben in ihren eigenen
    // Ebenen (_stagePhase/_stageCountdown/_stageContent).
    private void RenderStage(GuestDesignSet set, double width, double height)
    {
        // render is one percent of the shorter stage side, so all sizes scale like vmin units; a
        // 1920x1080 stage gives 10.8, making a 6-unit margin 64.8 pixels.
        double render = Math.Min(width, height) / 100;
        var welcome = set.Welcome;

        // Phase → Entwurfsrolle.
        string role = _guestPhase switch
        {
            GuestPhase.Choose => "choose",
            GuestPhase.Preparing => "preparing",
            GuestPhase.Countdown or GuestPhase.Capture or GuestPhase.Recording => "countdown",
            GuestPhase.Preview or GuestPhase.Review => "review",
            GuestPhase.Processing or GuestPhase.Result => "result",
            _ => ""
        };
        // Role may return null, checked below; then the welcome design supplies text colour and
        // font and the stage background falls back to black. A phase not in the switch maps to the
        // empty role.
        var rolled = set.Role(role);
        var surface = rolled ?? welcome;
        // The key combines design and role, so Countdown, Capture and Recording share one canvas,
        // while a change of design or role forces a rebuild below.
        string phaseKey = _designKey + "|" + role;

        // In these phases the live picture fills the whole stage with no margin and sits at
        // z-index 0 beneath the design layer; in other phases it is inset and raised to 2, above
        // the design.
        bool liveKaderAktiv = _guestPhase is GuestPhase.Preparing or GuestPhase.Countdown
                                          or GuestPhase.Capture or GuestPhase.Recording;
        var textBrush = WelcomeBrush(surface.TextColor) ?? Brushes.White;
        var themeFont = NativeStripRenderer.ResolveFont(surface.FontStack) ?? NativeStripRenderer.DesignFont;
        _stageLive.Stretch = Stretch.Uniform;
        // Narrow stages reserve a deeper bottom margin; width 600 and height 800 give render 6 and
        // a bottom margin of 6 * 38 = 228 pixels.
        int bottom = width < 690 ? 38 : 26;
        _stageLive.Margin = liveKaderAktiv
            ? new Thickness(0)
            : new Thickness(render * 6, render * 6, render * 6, render * bottom);
        // Both sizes are held at 1 or more, so margins larger than the stage never produce a zero
        // or negative size.
        _stageLive.Width = Math.Max(1, width - _stageLive.Margin.Left - _stageLive.Margin.Right);
        _stageLive.Height = Math.Max(1, height - _stageLive.Margin.Top - _stageLive.Margin.Bottom);
        // The live image is hidden while the native start config refreshes or the guest lacks
        // access, and otherwise shows in live phases and in Preview or Review.
        _stageLive.Visibility = !_nativeStartConfigRefreshing && NativeGuestHasAccess &&
                                (liveKaderAktiv || _guestPhase is GuestPhase.Preview or GuestPhase.Review)
            ? Visibility.Visible : Visibility.Collapsed;
        _stageLayer.Background = WelcomeBrush(rolled?.BackgroundColor) ?? Brushes.Black;
        Panel.SetZIndex(_stageLive, liveKaderAktiv ? 0 : 2);
        // The review video copies the live margin so it covers exactly the same area, and appears
        // only in Review when a review video path is set.
        if (_stageVideo != null)
        {
            _stageVideo.Margin = _stageLive.Margin;
            _stageVideo.Visibility = NativeGuestHasAccess && _reviewVideoPath != null &&
                                     _guestPhase == GuestPhase.Review
                ? Visibility.Visible : Visibility.Collapsed;
            Panel.SetZIndex(_stageVideo, liveKaderAktiv ? 1 : 3);
        }

        // The result image shows only in the Result phase and only once it has a Source.
        if (_resultGifImage != null)
        {
            Panel.SetZIndex(_resultGifImage, 2);
            _resultGifImage.Visibility = _guestPhase == GuestPhase.Result && _resultGifImage.Source != null
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // Ebenenfolge: Entwurf unten, darüber Aftelmoment, Fortschrittszeile und Statusmeldungen.
        Panel.SetZIndex(_stagePhase, 1);
        // Countdown at 3 sits above the live image and video in every phase; content and result
        // share 5, so their order follows their position among the panel's children.
        Panel.SetZIndex(_stageCountdown, 3);
        Panel.SetZIndex(_stageProgress, 4);
        Panel.SetZIndex(_stageContent, 5);
        Panel.SetZIndex(_stageResult, 5);

        // Entwurfsebene: nur bei einer neuen Entwurfsphase neu aufbauen.
        if (phaseKey != _stagePhaseKey)
        {
            // The key is stored before building, so a later render in the same design phase skips
            // the rebuild.
            _stagePhaseKey = phaseKey;
            // The old canvas is cleared even when the new role has no design, so no stale design
            // remains visible.
            _stagePhase.Children.Clear();
            if (rolled != null)
                BuildDesignCanvas(_stagePhase, rolled, width, height, false, _welcomeGeneration);
        }

        _stagePhase.Visibility = rolled == null ? Visibility.Collapsed : Visibility.Visible;

        // Aftelmoment-Eckstein.
        var countdown = set.Countdown;
        // Preparing is excluded here, so during preparation the live image already fills the stage
        // while the countdown corner stays hidden.
        bool zifferAktiv = _guestPhase is GuestPhase.Countdown or GuestPhase.Capture or GuestPhase.Recording;
        _stageCountdown.Visibility = zifferAktiv ? Visibility.Visible : Visibility.Collapsed;

        if (zifferAktiv)
        {
            // Schlusswort aus dem Entwurf; ohne Entwurf im Stil „spectacular" „Lach!" als Rückfall.
            string finalWord = countdown.FinalWord.Length > 0
                ? countdown.FinalWord
                : (_config.Experience?.Session.CountdownStyle ?? "spectacular") == "spectacular" ? "Lach!" : "";
            // The end card appears only at Capture with a final word; its font is 45 percent of
            // the design size, so SizeVmin 40 gives Math.Round(18) = 18 units.
            bool endCard = _guestPhase == GuestPhase.Capture && finalWord.Length > 0;
            double fontSize = (endCard ? Math.Round(countdown.SizeVmin * 0.45) : countdown.SizeVmin) * render;
            var countBrush = WelcomeBrush(countdown.TextColor) ?? textBrush;
            // Capture shows the final word or nothing, Recording shows a dot and the seconds, and
            // Countdown shows the bare number; invariant culture keeps the digits
            // locale-independent.
            _stageCountdownText.Text = endCard
                ? finalWord
                : _guestPhase == GuestPhase.Capture ? ""
                : _guestPhase == GuestPhase.Recording ? $"● {_guestCount.ToString(CultureInfo.InvariantCulture)}s"
                : _guestCount.ToString(CultureInfo.InvariantCulture);
            // Recording overrides the size chosen above with the same reduced size as the end
            // card.
            if (_guestPhase == GuestPhase.Recording) fontSize = Math.Round(countdown.SizeVmin * 0.45) * render;
            _stageCountdownText.FontSize = Math.Max(1, fontSize);
            _stageCountdownText.FontFamily = themeFont;
            _stageCountdownText.FontWeight = FontWeights.SemiBold;
            _stageCountdownText.Foreground = countBrush;

            // Without an experience config the style defaults to spectacular, the same default
            // used for the final word.
            string style = _config.Experience?.Session.CountdownStyle ?? "spectacular";
            // Kaderring um die Aftelzahl, nur im Aftelmoment.
            _stageRing.Visibility = countdown.Ring && _guestPhase == GuestPhase.Countdown
                ? Visibility.Visible : Visibility.Collapsed;
            // The ring diameter is 1.5 times the digit size; SizeVmin 40 at render 10.8 gives 648
            // pixels.
            _stageRing.Width = _stageRing.Height = countdown.SizeVmin * 1.5 * render;
            _stageRing.Stroke = countBrush;

            // Meldung des Aftelentwurfs; während der Videoaufnahme ein fester Hinweis.
            _stageCountdownMessage.Text = _guestPhase == GuestPhase.Recording
                ? "Opname loopt"
                : countdown.Message;
            _stageCountdownMessage.FontSize = 4 * render;
            _stageCountdownMessage.FontFamily = themeFont;
            _stageCountdownMessage.Foreground = countBrush;
            // The message sits 12 percent of the stage height from the top, independent of the
            // render unit.
            _stageCountdownMessage.Margin = new Thickness(render * 6, height * 0.12, render * 6, 0);
            _stageCountdownMessage.Visibility = _stageCountdownMessage.Text.Length > 0
                ? Visibility.Visible : Visibility.Collapsed;

            // Aftelhintergrund einmal pro Entwurfsphase setzen.
            if (_countdownBackdropKey != _stagePhaseKey)
            {
                // The key is recorded before the image load starts, so further renders in the same
                // phase neither restart the load nor reset the colour; the solid colour shows
                // until the image arrives.
                _countdownBackdropKey = _stagePhaseKey;
                _stageCountdownBackdrop.Background = WelcomeBrush(countdown.BackgroundColor);
                if (countdown.BackgroundImage is { } stageBackdropSource)
                    _ = ApplyCountdownBackdropAsync(stageBackdropSource, _welcomeGeneration);
            }
            _stageCountdownBackdrop.Opacity = 1;
            // Dim is read as a percentage clamped to 0..100; a value of 35 gives an overlay
            // opacity of 0.35.
            _stageCountdownDim.Opacity = Math.Clamp(countdown.Dim, 0, 100) / 100.0;

            // „countdownCard" (radial gradient).
            bool karteAktiv = style == "spectacular" && _guestPhase == GuestPhase.Countdown;
            // The round card appears only in the spectacular style and only while counting, not at
            // Capture or Recording.
            _stageCountCard.Visibility = karteAktiv ? Visibility.Visible : Visibility.Collapsed;
            // The card side is 1.75 times the digit size, capped at 68 percent of the shorter
            // side; at 1080 pixels and SizeVmin 40, 756 exceeds the cap and 734.4 is used.
            _stageCountCard.Width = _stageCountCard.Height =
                Math.Min(Math.Min(width, height) * 0.68, countdown.SizeVmin * 1.75 * render);
            // A corner radius of half the side turns the square card into a circle.
            _stageCountCard.CornerRadius = new CornerRadius(_stageCountCard.Width / 2);
            _stageCountCard.Background = new RadialGradientBrush(
                Color.FromArgb(0xbd, 0x15, 0x19, 0x25), Color.FromArgb(0x26, 0x15, 0x19, 0x25));

            // Stileffekt und Einblend-Animation einmal pro Ziffer, nur im Aftelmoment.
            if (_guestPhase == GuestPhase.Countdown && _animatedCountdown != _guestCount)
            {
                // Recording the digit before styling means repeated renders for the same number do
                // not restart its animation; leaving Countdown removes the drop shadow instead.
                _animatedCountdown = _guestCount;
                ApplyCountdownStyle(style, countBrush, countdown.Animation);
            }
            else if (_guestPhase != GuestPhase.Countdown)
            {
                _stageCountdownText.Effect = null;
            }
        }

        // Fortschrittszeile.
        _stageProgress.Text = _guestProgress;
        _stageProgress.FontFamily = themeFont;
        _stageProgress.Foreground = textBrush;
        _stageProgress.FontSize = 2.6 * render;
        _stageProgress.Margin = new Thickness(0, 0, 0, render * 5);
        // The progress line is shown only alongside the countdown corner and only when its text is
        // not empty.
        _stageProgress.Visibility = zifferAktiv && _guestProgress.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;

        BuildStageContent(welcome, themeFont, textBrush, render, zifferAktiv);

        // The paid celebration starts only while no paid overlay exists, so repeated renders in
        // the Paid phase do not stack it.
        if (_guestPhase == GuestPhase.Paid && _paidOverlay == null)
            ShowPaidCelebration(themeFont, width, height);

        if (_guestPhase == GuestPhase.Result)
        {
            // In Result, the live image and the last Image found among the result's descendants
            // have their Source bindings re-read from their bindings.
            _stageLive.GetBindingExpression(Image.SourceProperty)?.UpdateTarget();
            var receivedImage = _stageResult == null
                ? null
                : Descendants(_stageResult)
                    .OfType<Image>()
                    .LastOrDefault();
            receivedImage?.GetBindingExpression(Image.SourceProperty)?.UpdateTarget();
            // With no image in the result area there is nothing left to refresh.
            if (receivedImage == null) return;
            receivedImage.GetBindingExpression(Image.VisibilityProperty)?.UpdateTarget();
        }

    }

    // Lädt das Hintergrundbild des Aftelmoments, solange die Entwurfsgeneration aktuell ist.
    private async Task ApplyCountdownBackdropAsync(string source, int generation)
    {
        try
        {
            // The booth's lifetime token cancels the lookup; cancellation is excluded from the
            // catch below and is not logged.
            var path = await ResolvePreparedDesignAssetAsync(source, _remoteCommandLifetime.Token);
            // The checks run after the await because the design may have changed meanwhile; a
            // stale generation or missing file leaves the solid background colour in place.
            if (path == null || !File.Exists(path) || !DesignCurrent(generation) ||
                _stageCountdownBackdrop == null) return;
            _stageCountdownBackdrop.Background = new ImageBrush(LoadBitmapFromFile(path))
            {
                Stretch = Stretch.UniformToFill
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the exception type name is logged, not its message.
            AppendRuntimeLog("Aftelachtergrond niet geladen: " + exception.GetType().Name);
        }
    }

    // Einblend-Animation der Aftelzahl.
    internal static void AnimateCount(TextBlock text, string animation)
    {
        // Passing null removes any running opacity animation, so the base value 1 set next takes
        // effect again.
        text.BeginAnimation(UIElement.OpacityProperty, null);
        text.Opacity = 1;
        // Each call installs new transforms, which drops scale and offset animations left over
        // from the previous digit.
        var scale = new ScaleTransform(1, 1);
        var translate = new TranslateTransform();
        var group = new TransformGroup();
        group.Children.Add(scale);
        group.Children.Add(translate);
        text.RenderTransform = group;
        text.RenderTransformOrigin = new Point(0.5, 0.5);
        // Slide and bounce offsets scale with font size; a 400-pixel digit slides in from 140
        // pixels below.
        double numberSize = Math.Max(1, text.FontSize);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        DoubleAnimation Lin(double a, double e, int ms) => new(a, e, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
        // Key frames are given as pairs of a fraction of the duration and a value.
        DoubleAnimationUsingKeyFrames Kf(int ms, params (double At, double Value)[] frames) => EasedKeyFrames(ms, frames);
        // One timeline drives both axes, so scaling stays uniform.
        void Scale(AnimationTimeline a)
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, a);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, a);
        }
        switch (animation)
        {
            case "fade": text.BeginAnimation(UIElement.OpacityProperty, Lin(0, 1, 350)); break;
            case "zoom": Scale(Lin(2.2, 1, 450)); text.BeginAnimation(UIElement.OpacityProperty, Lin(0, 1, 450)); break;
            case "flip":
                // Flip grows only the vertical scale from 0, unfolding the digit top to bottom.
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, Lin(0, 1, 450));
                text.BeginAnimation(UIElement.OpacityProperty, Lin(0, 1, 450));
                break;
            case "slide":
                translate.BeginAnimation(TranslateTransform.YProperty, Lin(0.35 * numberSize, 0, 400));
                text.BeginAnimation(UIElement.OpacityProperty, Lin(0, 1, 400));
                break;
            case "bounce":
                // Bounce drops from 40 percent of the size above, overshoots 8 percent below at 55
                // percent of 600 ms, then settles.
                translate.BeginAnimation(TranslateTransform.YProperty, Kf(600, (0, -0.4 * numberSize), (0.55, 0.08 * numberSize), (0.75, -0.04 * numberSize), (1, 0)));
                Scale(Kf(600, (0, 0.8), (0.55, 1.08), (0.75, 0.98), (1, 1)));
                text.BeginAnimation(UIElement.OpacityProperty, Kf(600, (0, 0), (0.55, 1), (1, 1)));
                break;
            case "beat":
                // Beat swells to 1.18 at a quarter of the time, dips to 0.96 and returns to 1,
                // while opacity rises from 0.2.
                Scale(Kf(600, (0, 1), (0.25, 1.18), (0.6, 0.96), (1, 1)));
                text.BeginAnimation(UIElement.OpacityProperty, Kf(600, (0, 0.2), (0.25, 1), (1, 1)));
                break;
            // None leaves the digit fully opaque with identity transforms.
            case "none": break;
            default:
                // Any other name, including an empty one, gets a pop from 1.35 down to 1 with a
                // slight overshoot and no opacity change.
                var back = new DoubleAnimation(1.35, 1, TimeSpan.FromMilliseconds(420)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 } };
                Scale(back);
                break;
        }
    }

    // Stileffekt der Aftelzahl und Puls des Kaderrings.
    private void ApplyCountdownStyle(string style, Brush color, string animation)
    {
        var text = _stageCountdownText;
        var ring = _stageRing;
        // The ring's opacity animation and transform are reset for every digit before the style
        // decides whether to pulse it again.
        ring.BeginAnimation(UIElement.OpacityProperty, null);
        ring.Opacity = 1;
        ring.RenderTransform = Transform.Identity;
        // The system sound plays only when both effect and countdown sounds are enabled; any
        // playback exception is swallowed.
        if (_config.Experience?.Session is { EffectSound: true, CountdownSound: true })
        {
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
        }
        switch (style)
        {
            // Minimal and classic leave the ring's dash pattern and thickness as they are and add
            // no shadow or pulse.
            case "minimal":
                text.Effect = null;
                AnimateCount(text, animation);
                return;
            case "classic":
                text.Effect = null;
                AnimateCount(text, animation);
                return;
        }
        // A non-solid brush cannot give a single colour, so the ring then falls back to white.
        var c = color is SolidColorBrush sb ? sb.Color : Colors.White;
        text.Effect = new DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = 18,
            ShadowDepth = 2,
            Opacity = 0.7
        };
        AnimateCount(text, animation);
        ring.StrokeDashArray = null;
        // Ring thickness is 2.5 percent of the font size, clamped to 2..8; a 432-pixel digit gives
        // 10.8 and is clamped to 8.
        ring.StrokeThickness = Math.Clamp(text.FontSize * 0.025, 2, 8);
        ring.Stroke = new SolidColorBrush(c);
        var pulse = new ScaleTransform(1, 1);
        ring.RenderTransformOrigin = new Point(0.5, 0.5);
        ring.RenderTransform = pulse;
        // The pulse grows from 0.92 to 1.06 once over 850 ms, with no repeat, while the opacity
        // below fades from 0.92 to 0.48.
        var pulseAnim = new DoubleAnimation(0.92, 1.06, TimeSpan.FromMilliseconds(850))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        pulse.BeginAnimation(ScaleTransform.ScaleXProperty, pulseAnim);
        pulse.BeginAnimation(ScaleTransform.ScaleYProperty, pulseAnim);
        ring.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0.92, 0.48, TimeSpan.FromMilliseconds(850)));
    }

    // Konfetti- bzw. Funkeleffekt über dem Ergebnis; die Ebene räumt sich nach kurzer Zeit selbst ab.
    private void CelebrateResult(Grid host, double width, double height,
                                 string? effect = null, bool quick = false)
    {
        // An explicit effect overrides the configured one, with confetti as the default; none adds
        // nothing.
        string name = effect ?? _config.Experience?.Session.ResultCelebration ?? "confetti";
        if (name == "none") return;
        // The layer ignores hit testing, so input reaches the controls below, and clipping keeps
        // shapes from drawing outside the host.
        var layer = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        var random = new Random();
        var colors = new[]
        {
            Color.FromRgb(0xe6, 0x53, 0x2d), Colors.White,
            Color.FromRgb(0xff, 0xc8, 0x57), Color.FromRgb(0x6f, 0xd3, 0xc7),
            Color.FromRgb(0xf2, 0x8c, 0xb1)
        };
        // Quick mode always uses 48 shapes; otherwise sparkle uses 40 and confetti 70.
        int count = quick ? 48 : name == "sparkle" ? 40 : 70;
        for (int i = 0; i < count; i++)
        {
            // Sparkles are circles of 4 to 12 pixels; confetti pieces are 8 to 18 pixels wide and
            // 45 percent as tall.
            double size = name == "sparkle" ? 4 + random.NextDouble() * 8 : 8 + random.NextDouble() * 10;
            Shape shape = name == "sparkle"
                ? new Ellipse { Width = size, Height = size }
                : new Rectangle { Width = size, Height = size * 0.45, RadiusX = 1, RadiusY = 1 };
            shape.Fill = new SolidColorBrush(colors[random.Next(colors.Length)]);
            double x = random.NextDouble() * width;
            Canvas.SetLeft(shape, x);
            // Start times are staggered up to 600 ms, or 180 ms in quick mode, so shapes do not
            // all move together.
            TimeSpan begin = TimeSpan.FromMilliseconds(random.Next(0, quick ? 180 : 600));
            TimeSpan duration = TimeSpan.FromMilliseconds(quick ? random.Next(550, 1050) : random.Next(1800, 3200));
            if (name == "sparkle")
            {
                // Funken: kurz aufleuchten und wieder verblassen.
                Canvas.SetTop(shape, random.NextDouble() * height);
                // Each spark starts invisible, peaks at 30 percent of its duration, then fades
                // out.
                shape.Opacity = 0;
                shape.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimationUsingKeyFrames
                {
                    BeginTime = begin,
                    Duration = duration,
                    KeyFrames =
                    {
                        new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.3)),
                        new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1))
                    }
                });
            }
            else
            {
                // Konfetti fällt beschleunigt nach unten und dreht sich dabei.
                var rotate = new RotateTransform(random.Next(360));
                shape.RenderTransform = rotate;
                shape.RenderTransformOrigin = new Point(0.5, 0.5);
                // Falling from -30 to height + 30 makes each piece enter and leave fully outside
                // the visible area; ease-in makes it speed up.
                shape.BeginAnimation(Canvas.TopProperty,
                    new DoubleAnimation(-30, height + 30, duration)
                    {
                        BeginTime = begin,
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    });
                // Each piece spins 540 degrees from its random starting angle over its fall.
                rotate.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(rotate.Angle, rotate.Angle + 540, duration)
                    {
                        BeginTime = begin
                    });
            }
            layer.Children.Add(shape);
        }
        // The layer spans every row and column, with at least one of each, so it covers the whole
        // host.
        Grid.SetRowSpan(layer, Math.Max(1, host.RowDefinitions.Count));
        Grid.SetColumnSpan(layer, Math.Max(1, host.ColumnDefinitions.Count));
        // A z-index of -1 places the layer behind host children left at the default 0.
        Panel.SetZIndex(layer, -1);
        host.Children.Add(layer);
        // Cleanup follows the longest animation: 600 + 3200 ms stays under 4 s, and quick mode's
        // 180 + 1050 ms stays under 1.25 s.
        var cleanup = new DispatcherTimer { Interval = TimeSpan.FromSeconds(quick ? 1.25 : 4) };
        cleanup.Tick += (_, _) =>
        {
            // Stopping the timer first makes the layer's removal a one-time action.
            cleanup.Stop();
            host.Children.Remove(layer);
        };
        cleanup.Start();
    }
}
