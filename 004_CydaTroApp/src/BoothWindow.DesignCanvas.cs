/*
 * Builds the guest welcome screen on a Canvas from a WelcomeDesign, working in percentages of the
 * layer size and in a unit equal to 1% of the shorter side. BuildDesignCanvas clears the layer and
 * reserves a start band at the bottom when a payment QR is configured but the design has no QR
 * block of its own. It then adds the backdrop, an optional dark veil, one Border per block, an
 * optional floating start button and an optional experience grid. In interactive builds, taps
 * start a session and clock blocks are refreshed by a shared one-second DispatcherTimer; preview
 * builds stay inert and show a static time. The generation number is passed to image loads, and
 * DesignCurrent tests it against _welcomeGeneration and _designClosed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// Coalesces repeated stage-update requests into one UpdateGuestStage call at Background
    /// priority; while a call is already posted, further requests return at once and rely on that
    /// single pass.
    /// </summary>
    private void QueueGuestStageUpdateKeepDesign()
    {
        if (_stageUpdateQueued)
        {
            return;
        }
        _stageUpdateQueued = true;
        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            // The flag is cleared before UpdateGuestStage runs, so a request made during the
            // update posts a fresh pass instead of being lost.
            _stageUpdateQueued = false;
            // Never clear the welcome design — it is the welcome.
            UpdateGuestStage();
        }));
    }

    /// <summary>
    /// A generation counts as current only while it equals _welcomeGeneration and the design is
    /// open; for example, generation 3 is stale once _welcomeGeneration has moved on to 4.
    /// </summary>
    private bool DesignCurrent(int generation) => generation == _welcomeGeneration && !_designClosed;

    /// <summary>
    /// Rebuilds the whole layer on every call; interactive selects the live screen (tap handlers,
    /// clock timer, floating start), while false gives an inert preview of the same layout.
    /// </summary>
    private void BuildDesignCanvas(Canvas layer, Core.Screens.WelcomeDesign design,
        double width, double height, bool interactive, int generation)
    {
        // Clearing first makes a rebuild replace the previous children instead of stacking on
        // them.
        layer.Children.Clear();
        // The start band is reserved space below the design, not part of it. It is only
        // reserved when the design has no payment QR block of its own.
        var qrBandFraction = interactive && QrPaymentConfigured
            && !design.Blocks.Any(block => block.Type == "paymentQr" && block.W > 0 && block.H > 0)
                ? Core.Screens.WelcomePaymentDock.HeightFraction(
                    Core.Screens.WelcomeDesignParser.FormatFor(width, height))
                : 0;
        layer.Width = width;
        // The layer is shortened by the band fraction; for example, height 1000 with a fraction of
        // 0.2 gives a layer 800 high, leaving the band below it uncovered.
        layer.Height = height * (1 - qrBandFraction);
        // For a 1920×1080 screen the unit is 10.8, so a block size of 5 gives a 54-pixel font.
        var unit = Math.Min(width, height) / 100;
        var font = NativeStripRenderer.ResolveFont(design.FontStack) ?? NativeStripRenderer.DesignFont;
        var text = WelcomeBrush(design.TextColor) ?? Brushes.White;
        // Only interactive builds reset the clock list, so building a preview does not drop the
        // live screen's clocks.
        if (interactive) { _welcomeClocks.Clear(); }

        // Full-size backdrop only for role designs, and not when the role renders
        // live camera behind it.
        var roleBackdropOwnsCamera = design.Role != "welcome"
            && Core.Screens.WelcomeDesignParser.CameraBehind(design.Role);

        // The role check uses only design.Role; welcome designs and camera-backed roles get no
        // full-size backdrop.
        if (design.Role != "welcome" && !roleBackdropOwnsCamera)
        {
            var backdrop = new Border
            {
                Width = width,
                Height = height,
                Background = WelcomeBrush(design.BackgroundColor),
                IsHitTestVisible = false
            };
            layer.Children.Add(backdrop);
            if (design.BackgroundImage is { } wsBg)
            {
                // The background image loads asynchronously with this build's generation, while
                // the backdrop colour shows at once.
                LoadBrushAsync(backdrop, wsBg, design.BackgroundFit, generation);
            }
        }

        // Overlay veil: a dark layer between background and blocks.
        if (design.ShowOverlay && design.OverlayOpacity > 0)
        {
            // OverlayOpacity is a percentage: 40 gives 0.4, and values above 100 or below 0 are
            // clamped to 1 or 0.
            layer.Children.Add(new Border
            {
                Width = width,
                Height = height,
                Background = Brushes.Black,
                Opacity = Math.Clamp(design.OverlayOpacity / 100, 0, 1),
                IsHitTestVisible = false
            });
        }

        foreach (var block in design.Blocks)
        {
            // Width is a percentage of the full width, at least 1 pixel, and Opacity is scaled
            // from 0–100. A block is hit-testable only on the live screen and only if it starts a
            // session, so other blocks let taps pass through.
            var item = new Border
            {
                Width = Math.Max(1, width * block.W / 100),
                ClipToBounds = block.Type is "image" or "logo",
                Opacity = block.Opacity / 100,
                Padding = new Thickness(block.Padding * unit),
                CornerRadius = new CornerRadius(block.Radius * unit),
                Background = WelcomeBrush(block.Background),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = block.Rotation != 0
                    ? new RotateTransform(block.Rotation)
                    : Transform.Identity,
                IsHitTestVisible = interactive && block.StartsSession
            };
            // Blocks without FixedHeight get no Height and size to their content.
            if (block.FixedHeight)
            {
                item.Height = Math.Max(1, height * block.H / 100);
            }
            Canvas.SetLeft(item, width * block.X / 100);
            // Clamp to stay above the reserved start band.
            var usable = qrBandFraction > 0 ? (1 - qrBandFraction) * 100 - 2 : 100;
            var clampedHeight = Math.Min(block.H, usable);
            if (block.FixedHeight && clampedHeight < block.H)
            {
                item.Height = Math.Max(1, height * clampedHeight / 100);
            }
            // The top is clamped so the block ends inside the usable area. For example, Y 90, H 10
            // and usable 78 give min(90, 68) = 68%, i.e. 680 pixels at height 1000.
            Canvas.SetTop(item, height * Math.Min(block.Y, Math.Max(0, usable - clampedHeight)) / 100);
            var color = WelcomeBrush(block.Color) ?? text;
            // Any Align value other than "left" or "right" centres both the text and the element.
            var align = block.Align switch { "left" => System.Windows.TextAlignment.Left, "right" => System.Windows.TextAlignment.Right, _ => System.Windows.TextAlignment.Center };
            var halign = block.Align switch { "left" => HorizontalAlignment.Left, "right" => HorizontalAlignment.Right, _ => HorizontalAlignment.Center };
            // Local factory for text blocks; font size is pt units, at least 1 pixel, in the block
            // colour, falling back to the design text colour or white.
            TextBlock styled(string value, double pt, FontWeight weight, double opacity)
            {
                return new TextBlock
                {
                    Text = value,
                    FontFamily = font,
                    FontSize = Math.Max(1, pt * unit),
                    FontWeight = weight,
                    Foreground = color,
                    Opacity = opacity,
                    TextAlignment = align,
                    TextWrapping = TextWrapping.Wrap
                };
            }
            // Only the live welcome screen starts a session on a tap; a preview build stays inert.
            void AddWelcomeTap(UIElement element)
            {
                if (interactive) StartOnTapFloating(element);
            }
            switch (block.Type)
            {
                case "paymentQr":
                    item.Padding = new Thickness(0);
                    item.Background = null;
                    // On the live screen the block binds Source and Visibility to the band QR
                    // image, so it follows that image as it changes. In a preview, or without
                    // _bandQr, the block stays empty.
                    if (interactive && _bandQr != null)
                    {
                        var bandImage = new Image
                        {
                            Stretch = Stretch.Uniform,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        bandImage.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("Source") { Source = _bandQr });
                        bandImage.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = _bandQr });
                        item.Child = bandImage;
                    }
                    break;
                case "hotspot":
                    // Transparent, unlike a null background, makes the whole hotspot area receive
                    // taps even though nothing is drawn.
                    item.Background = Brushes.Transparent;
                    item.Padding = new Thickness(0);
                    AddWelcomeTap(item);
                    break;
                case "startButton":
                    item.Background = null;
                    item.Padding = new Thickness(0);
                    // The colours fall back from block to design button colours; a radius of 0
                    // becomes 9999 for a pill shape. Empty text shows "Start", upper-cased with
                    // Dutch culture rules.
                    item.Child = new Border
                    {
                        Background = WelcomeBrush(block.Background) ?? WelcomeBrush(design.ButtonBackground),
                        CornerRadius = new CornerRadius(block.Radius > 0 ? block.Radius * unit : 9999),
                        Child = new TextBlock
                        {
                            Text = (block.Text.Length > 0 ? block.Text : "Start").ToUpper(CultureInfo.GetCultureInfo("nl-NL")),
                            FontFamily = font,
                            FontSize = Math.Max(1, block.Size * unit),
                            FontWeight = FontWeights.SemiBold,
                            Foreground = WelcomeBrush(block.Color) ?? WelcomeBrush(design.ButtonForeground),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        Cursor = System.Windows.Input.Cursors.Hand
                    };
                    AddWelcomeTap(item);
                    break;
                case "image":
                    // An image block with an empty Src is left as an empty box.
                    if (block.Src.Length > 0)
                    {
                        item.Child = DesignImage(block.Src, block.Fit, halign, generation);
                    }
                    break;
                case "logo":
                {
                    // The block's own Src takes precedence over the brand logo. When there is no
                    // image, the block's text is shown instead, and with neither the block stays
                    // empty.
                    var logo = block.Src.Length > 0 ? block.Src : design.BrandLogo;
                    if (logo != null)
                    {
                        // The logo gets an explicit height from H so the "contain" fit has a
                        // bounded box to scale into.
                        item.Height = Math.Max(1, height * block.H / 100);
                        item.Child = DesignImage(logo, "contain", halign, generation);
                    }
                    else if (block.Text.Length > 0)
                    {
                        item.Child = styled(block.Text, block.Size, FontWeights.Normal, 1);
                    }
                    break;
                }
                case "icon":
                    // An unknown or empty icon id falls back to the "mouse-pointer-click" icon.
                    item.Child = LucideIcon(block.Src, "mouse-pointer-click", color,
                        Math.Max(1, block.Size * unit), halign);
                    break;
                case "steps":
                    item.Child = StepsRow(design, font, color, unit, width);
                    break;
                case "filmstrip":
                    item.Padding = new Thickness(0);
                    item.ClipToBounds = true;
                    // The filmstrip's cell size comes from the block height (H percent of the full
                    // height), not from the content.
                    item.Child = FilmstripRow(design.Filmstrip, height * block.H / 100, unit);
                    break;
                case "clock":
                {
                    var clockPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    var time = styled("", block.Size, FontWeights.Medium, 1);
                    clockPanel.Children.Add(time);
                    TextBlock? date = null;
                    // ClockDate "none" omits the date line; otherwise the date is drawn at 45% of
                    // the time size and at 0.75 opacity.
                    if (block.ClockDate != "none")
                    {
                        date = styled("", Math.Max(1, block.Size * 0.45), FontWeights.Medium, 0.75);
                        date.Margin = new Thickness(0, 0.6 * unit, 0, 0);
                        clockPanel.Children.Add(date);
                    }
                    if (interactive)
                    {
                        // Live clocks start empty and are filled by WelcomeClockTick through the
                        // (time, date, block) tuples collected here.
                        _welcomeClocks.Add((time, date, block));
                    }
                    else
                    {
                        time.Text = ClockTime(block); // static preview
                        if (date != null) { date.Text = ClockDate(block); }
                    }
                    item.Child = clockPanel;
                    break;
                }
                case "eventLabel":
                    item.Child = styled(
                        block.Text.Length > 0 ? block.Text : design.EventLabel,
                        block.Size, FontWeights.Medium, 0.7);
                    break;
                case "headline":
                    item.Child = styled(
                        block.Text.Length > 0 ? block.Text : (design.Headline.Length > 0 ? design.Headline : "Klaar voor de foto?"),
                        block.Size, FontWeights.SemiBold, 1);
                    break;
                case "subline":
                    item.Child = styled(
                        block.Text.Length > 0 ? block.Text : design.Subline,
                        block.Size, FontWeights.Normal, 0.8);
                    break;
                case "instruction":
                    item.Child = styled(
                        Core.Screens.WelcomeDesignParser.InstructionText(design.StartControl),
                        block.Size, FontWeights.Normal, 0.9);
                    break;
                case "credit":
                    item.Child = styled(
                        block.Text.Length > 0 ? block.Text : "Powered by TORRINIA Tech",
                        block.Size, FontWeights.Normal, 0.5);
                    break;
                // Covers "hint" and any unknown type. A hint without text gets the default Dutch
                // prompt, and other unknown types without text render an empty line.
                default:
                    item.Child = styled(
                        block.Text.Length > 0 ? block.Text : (block.Type == "hint" ? "Druk op de knop om te beginnen" : ""),
                        block.Size, FontWeights.Normal, 0.9);
                    break;
            }
            layer.Children.Add(item);
        }

        // Floating start button, also shown as a touch fallback when no block starts a session.
        if (interactive && WelcomeTouchStartAllowed &&
            (design.FloatingStart || (GuestTouchFallback && !design.Blocks.Any(block => block.StartsSession))))
        {
            var floatingStart = new Border
            {
                Background = WelcomeBrush(design.ButtonBackground),
                CornerRadius = new CornerRadius(9999),
                Padding = new Thickness(4 * unit, 1.6 * unit, 4 * unit, 1.6 * unit),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock
                {
                    Text = "START",
                    FontFamily = font,
                    FontSize = 2.6 * unit,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = WelcomeBrush(design.ButtonForeground)
                }
            };
            // On load, keyboard focus moves to the start button unless there is no back text box
            // or focus is already inside the button.
            floatingStart.Loaded += (_, _) =>
            {
                if (_guestBackTextBox is null || floatingStart.IsKeyboardFocusWithin) { return; }
                // The back text box is made non-hit-testable while focus moves to the start
                // button. It is made hit-testable again once the focus attempt is done.
                _guestBackTextBox.IsHitTestVisible = false;
                floatingStart.Focus();
                // The field is checked again because focus-change handlers run during Focus() and
                // may change _guestBackTextBox.
                if (_guestBackTextBox is not null)
                {
                    _guestBackTextBox.IsHitTestVisible = true;
                }
            };
            // Placed 12 units above the bottom of the shortened layer, so it sits above the start
            // band; with no Left set it stays at the left edge.
            Canvas.SetTop(floatingStart, layer.Height - 12 * unit);
            StartOnTapFloating(floatingStart);
            layer.Children.Add(floatingStart);
        }

        if (design.IsExperienceGrid && design.Experiences.Count > 0)
        {
            // The start band stays clear.
            layer.Children.Add(ExperienceGrid(design, font, width, layer.Height, unit, interactive));
        }

        // The timer is created once and reused across rebuilds, and its Closed handler is attached
        // only at creation. The immediate tick fills the clocks without waiting a second.
        if (interactive && _welcomeClocks.Count > 0)
        {
            if (_welcomeClock == null)
            {
                _welcomeClock = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _welcomeClock.Tick += WelcomeClockTick;
                Closed += (_, _) => { _welcomeClock?.Stop(); };
            }
            WelcomeClockTick(null, EventArgs.Empty);
        }
        else if (interactive)
        {
            // An interactive build without clock blocks stops the timer; preview builds never
            // touch it.
            _welcomeClock?.Stop();
        }
    }

    /// <summary>
    /// Both mouse and touch release start a session, and marking the events handled stops them from
    /// reaching elements underneath.
    /// </summary>
    private void StartOnTapFloating(UIElement element)
    {
        element.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            StartFromWelcomeDesign();
        };
        element.TouchUp += (_, e) =>
        {
            e.Handled = true;
            StartFromWelcomeDesign();
        };
    }

    /// <summary>A vector Lucide icon as a single-stroke path, scaled to a dp width.</summary>
    internal static FrameworkElement LucideIcon(string id, string fallback, Brush stroke, double size,
        HorizontalAlignment align = HorizontalAlignment.Center)
    {
        // The path data is in Lucide's 24×24 coordinate space; the Viewbox scales that canvas
        // uniformly to size, so the stroke width of 2 scales with it.
        var data = Core.Screens.LucideIcons.For(id, fallback);
        var path = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(data), Stroke = stroke, StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round, Fill = null
        };
        var canvas = new Canvas { Width = 24, Height = 24, Children = { path } };
        // The icon is not hit-testable, so taps reach the block that contains it.
        return new Viewbox
        {
            Width = size, Height = size, Child = canvas, Stretch = Stretch.Uniform,
            HorizontalAlignment = align, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
    }

    /// <summary>Numbered 1-2-3 progress strip (active step accented).</summary>
    private static UIElement StepsRow(Core.Screens.WelcomeDesign design,
        FontFamily font, Brush color, double unit, double width)
    {
        // Each step is a round badge 4.2 units wide with its number, then its label, which wraps
        // at 22% of the screen width. Steps are spaced by 1.5% of the width on each side.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        foreach (var step in design.Steps)
        {
            var item = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(width * 0.015, 0, width * 0.015, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            item.Children.Add(new Border
            {
                Width = 4.2 * unit, Height = 4.2 * unit,
                CornerRadius = new CornerRadius(4.2 * unit),
                Background = step.Active ? WelcomeBrush(design.AccentColor)
                    : new SolidColorBrush(System.Windows.Media.Color.FromArgb(20, 0, 0, 0)),
                Child = new TextBlock
                {
                    Text = step.Num, FontFamily = font, FontSize = 1.9 * unit,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = step.Active ? Brushes.White : color,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            item.Children.Add(new TextBlock
            {
                Text = step.Label, FontFamily = font, FontSize = 1.9 * unit,
                FontWeight = FontWeights.Medium, Foreground = color,
                Margin = new Thickness(1.2 * unit, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = width * 0.22
            });
            row.Children.Add(item);
        }
        return row;
    }

    /// <summary>Gently angled strips and a subtle fade.</summary>
    private UIElement FilmstripRow(Core.Screens.WelcomeFilmstrip settings, double height, double unit)
    {
        // Row opacity is 75% of the configured percentage: Opacity 80 gives 0.6.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.75 * Math.Clamp(settings.Opacity / 100, 0, 1)
        };
        // Takes at most Count of the recent strips; the loop below still draws Count cells, so
        // when fewer strips exist the remaining cells stay as empty placeholders.
        var strips = _recentStrips.Take(Math.Min(settings.Count, _recentStrips.Count)).ToList();
        for (var index = 0; index < settings.Count; index++)
        {
            // Cells are 86% of the block height with a 0.68 aspect; a 200-pixel block gives cells
            // about 172 high and 117 wide. Cells alternate between -Angle and +Angle.
            var cell = new Border
            {
                Height = height * 0.86,
                Width = height * 0.86 * 0.68,
                Margin = new Thickness(unit, 0, unit, 0),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 255, 255, 255)),
                CornerRadius = new CornerRadius(unit * 0.6),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(index % 2 == 0 ? -settings.Angle : settings.Angle),
                ClipToBounds = true
            };
            if (index < strips.Count)
            {
                try
                {
                    System.Windows.Media.Imaging.BitmapSource bitmap = LoadBitmapFromFile(strips[index], 0);
                    if (settings.Grayscale)
                    {
                        // For grayscale, the image is converted to 8-bit gray before display.
                        bitmap = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                            bitmap, System.Windows.Media.PixelFormats.Gray8, null, 0);
                    }
                    cell.Child = new Image
                    {
                        Source = bitmap,
                        Stretch = Stretch.UniformToFill
                    };
                }
                catch { /* placeholder cell */ }
            }
            row.Children.Add(cell);
        }
        return row;
    }
}
