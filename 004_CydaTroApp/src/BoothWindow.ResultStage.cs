/*
 * Builds the guest stage for each guest phase and checks that the design files it needs are on
 * disk. BuildStageContent picks the layout from _guestPhase. In the Result phase it hands off to
 * BuildResultStage, which lays out the live preview, the tilted photo frames from
 * BuildResultPhotoFrames, the QR code, the status text and the countdown. Most stage controls copy
 * their image, visibility or label through bindings to existing window elements, so updates to
 * those elements show here without a rebuild. ShowPaidCelebration and FlashGuestPhoto add
 * short-lived effects on top of the stage. CheckDesignAssetsAsync stores its list of missing files
 * only if its generation is still current, then queues a stage update.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Data;
using System.Text.Json;
using System.IO;
using System.Windows.Controls;
using CydaTro.Core.Screens;
using CydaTro.Core.Runtime;
using TextBlock = System.Windows.Controls.TextBlock;

namespace CydaTro.App;
public partial class BoothWindow : Window, IRemoteCommandExecutor
    {
        /// <summary>
        /// Builds a full-stage overlay that cannot be clicked: a background photo, a dark wash and
        /// a centered card with a check badge, the session title and the description. It raises a
        /// confetti celebration on the overlay, adds it to _stageLayer and keeps it in
        /// _paidOverlay.
        /// </summary>
        private void ShowPaidCelebration(FontFamily font, double width, double height)
        {
            // All sizes scale with one percent of the shorter side. For example, 1920x1080 gives
            // unit 10.8, so the badge is about 97 px across and the title font about 65 px.
            var unit = Math.Min(width, height) / 100;
            var layer = new Grid { ClipToBounds = true, IsHitTestVisible = false, Background = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Assets/hero-photobooth.jpg"))) { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center } };
            // An alpha of 102 out of 255 darkens the photo by about 40% so the light card stands
            // out.
            layer.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(102, 35, 26, 21)) });
            var ink = new SolidColorBrush(Color.FromRgb(27, 21, 18));
            var accent = new SolidColorBrush(Color.FromRgb(192, 67, 29));
            // The title and description are copied as strings at this moment, so later changes to
            // SessionTitleText or RuntimeDescriptionText do not reach the overlay.
            var stack = new StackPanel { Children =
            {
                new Border { Width = unit * 9, Height = unit * 9, CornerRadius = new CornerRadius(unit * 4.5), Background = accent, HorizontalAlignment = HorizontalAlignment.Center, Child = new TextBlock { Text = "✓", Foreground = Brushes.White, FontSize = unit * 5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
                new TextBlock { Text = SessionTitleText.Text, FontFamily = font, FontWeight = FontWeights.Bold, Foreground = ink, FontSize = unit * 6, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, unit * 2, 0, unit) },
                new TextBlock { Text = RuntimeDescriptionText.Text, FontFamily = font, Foreground = ink, FontSize = unit * 3, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap }
            }};
            // The card is capped at 78% of the stage width. Its top accent rule is at least 3 px
            // thick, even when unit is small.
            layer.Children.Add(new Border { Child = stack, Padding = new Thickness(unit * 4), MaxWidth = width * 0.78, Background = new SolidColorBrush(Color.FromRgb(246, 241, 232)), BorderBrush = accent, BorderThickness = new Thickness(0, Math.Max(3, unit * 0.45), 0, 0), CornerRadius = new CornerRadius(unit * 0.65), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            CelebrateResult(layer, width, height, "confetti", true);
            // A Z-index of 20 places the overlay above the stage children, which keep the default
            // of 0 unless set higher.
            Panel.SetZIndex(layer, 20);
            _paidOverlay = layer;
            _stageLayer.Children.Add(layer);
        }

        /// <summary>
        /// Stops the pending end timer and removes any running opacity animation before setting
        /// Opacity to 0. A running or held animation overrides a local value, so without the null
        /// BeginAnimation the flash could stay visible.
        /// </summary>
        private void ClearGuestPhotoFlash()
        {
            _guestFlashEnd?.Stop();
            GuestPhotoFlash.BeginAnimation(UIElement.OpacityProperty, null);
            GuestPhotoFlash.Opacity = 0;
        }

        /// <summary>
        /// Flashes the guest photo overlay: it jumps to 94% opacity, holds for 120 ms, then fades
        /// to 0 over 230 ms. The 350 ms timer matches that 120 + 230 ms total and clears the
        /// animation once the fade ends.
        /// </summary>
        private void FlashGuestPhoto()
        {
            // Flits alleen tijdens de opname zelf.
            if (_guestPhase != GuestPhase.Capture ||
                _config.Experience?.Session.EffectFlash == false ||
                ServiceMenuOpenAnywhere ||
                OnlineKioskLayer.Visibility == Visibility.Visible) return;
            // Clearing first restarts the effect cleanly if a new flash arrives while the previous
            // one is still running.
            ClearGuestPhotoFlash();
            // The timer is created once, on the first flash, and reused. Its Tick handler also
            // stops it through ClearGuestPhotoFlash, so it fires only once per flash.
            if (_guestFlashEnd is null)
            {
                _guestFlashEnd = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(350) };
                _guestFlashEnd.Tick += (_, _) =>
                {
                    ClearGuestPhotoFlash();
                };
            }
            GuestPhotoFlash.Opacity = .94;
            // Because of BeginTime, the local value of .94 shows until the animation starts after
            // 120 ms.
            GuestPhotoFlash.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.94, 0, TimeSpan.FromMilliseconds(230)) { BeginTime = TimeSpan.FromMilliseconds(120) });
            _guestFlashEnd.Start();
        }

        /// <summary>
        /// Rebuilds _stageContent for the current _guestPhase. Result hands off to
        /// BuildResultStage, counting hides the stack, and Choose shows only the experience grid.
        /// Every other phase shows the title, description, QR and actions, with extra parts for
        /// Preparing and for Payment or Error.
        /// </summary>
        private void BuildStageContent(WelcomeDesign welcome, FontFamily font, Brush ink, double unit, bool counting)
        {
            // The local Text and ResultActionButton functions only forward to WelcomeLayout, so
            // every text and button here shares its font, unit and ink.
            var layout = new WelcomeLayout { font = font, unit = unit, ink = ink, owner = this, welcome = welcome };
            TextBlock Text(TextBlock source, double size, FontWeight weight, double opacity = 1d) => layout.MirrorText(source, size, weight, opacity);
            Button ResultActionButton(string label, Button? mirror, RoutedEventHandler click, bool primary) => layout.CreateButton(label, mirror, click, primary);
            var stack = _stageContent;
            stack.Children.Clear();
            // The result grid and the content stack are toggled in opposite directions, so only
            // one of them is visible in the Result phase.
            _stageResult.Visibility = _guestPhase == GuestPhase.Result ? Visibility.Visible : Visibility.Collapsed;
            if (_guestPhase == GuestPhase.Result)
            {
                stack.Visibility = Visibility.Collapsed;
                // The "result" design role is used when the design set has one; otherwise the
                // welcome design passed in is used.
                BuildResultStage(_designSet?.Role("result") ?? welcome, font, ink, unit);
                return;
            }
            // While counting, the stack is emptied and collapsed so that nothing covers the
            // countdown.
            stack.Visibility = counting ? Visibility.Collapsed : Visibility.Visible;
            if (counting) return;
            if (_guestPhase == GuestPhase.Choose)
            {
                stack.VerticalAlignment = VerticalAlignment.Center;
                stack.Margin = new Thickness(0);
                var w = BoothRoot.ActualWidth;
                var hh = BoothRoot.ActualHeight;
                var chooseWelcome = _designSet?.Role("choose") ?? welcome;
                // The grid is added only when the choose design lists at least one experience;
                // otherwise the stack stays empty.
                if (chooseWelcome.Experiences.Count > 0)
                    stack.Children.Add(ExperienceGrid(chooseWelcome, font, w, hh, unit, true));
                return;
            }
            // Every phase that is not Choose, Result or counting anchors the stack at the bottom
            // with side margins of 6 units.
            stack.VerticalAlignment = VerticalAlignment.Bottom;
            stack.Margin = new Thickness(unit * 6, 0, unit * 6, unit * 5);

            stack.Children.Add(Text(SessionTitleText, 5.5, FontWeights.SemiBold));
            stack.Children.Add(Text(RuntimeDescriptionText, 2.6, FontWeights.Normal, 0.85));

            if (_guestPhase == GuestPhase.Preparing)
            {
                stack.Children.Add(new ProgressBar
                {
                    IsIndeterminate = true, Height = 4, Width = 240,
                    Foreground = ChoiceBrush("TorriniaActionBrush"),
                    Background = ChoiceBrush("TorriniaCharcoalBrush"),
                    Margin = new Thickness(0, 18, 0, 12)
                });
                // The filter label appears only for a real filter, meaning one other than "none",
                // whose id exists in the catalog with a non-null Label.
                if (SelectedPhotoFilter != "none" &&
                    _nativeGuestPlan?.Catalog.Filters.FirstOrDefault(item => item.Id == SelectedPhotoFilter)?.Label is { } overlayName)
                    stack.Children.Add(new TextBlock { Text = overlayName, FontFamily = font, FontSize = 20, Foreground = ink, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0) });
            }

            var qr = new System.Windows.Controls.Image { Width = 26 * unit, Height = 26 * unit, Margin = new Thickness(0, unit * 1.5, 0, 0) };
            // The QR copies both Source and Visibility from NativeQrImage, so it appears and
            // changes whenever that element does.
            qr.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding("Source") { Source = NativeQrImage });
            qr.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = NativeQrImage });
            stack.Children.Add(qr);
            stack.Children.Add(Text(NativeQrStatusText, 2, FontWeights.Normal, 0.8));

            var actions = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = Math.Max(1, BoothRoot.ActualWidth - stack.Margin.Left - stack.Margin.Right),
                Margin = new Thickness(0, unit * 2, 0, 0)
            };
            // The whole row follows PhotoResultActionsPanel, so these buttons show exactly when
            // the window's own action panel does.
            actions.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = PhotoResultActionsPanel });
            actions.Children.Add(ResultActionButton("Opnieuw", RetakePhotoButton, RetakePhoto_Click, false));
            actions.Children.Add(ResultActionButton("Print", PrintPhotoButton, PrintPhoto_Click, false));
            actions.Children.Add(ResultActionButton("Annuleren", null, CancelNativeSession_Click, false));
            actions.Children.Add(ResultActionButton("Bewaren", FinishPhotoButton, FinishPhoto_Click, true));
            stack.Children.Add(actions);
            // The label passed in is empty because Content is bound next to StartSessionButton, so
            // this button always shows that button's current label.
            var finish = ResultActionButton("", StartSessionButton, StartSession_Click, true);
            finish.SetBinding(ContentProperty, new Binding("Content") { Source = StartSessionButton });
            finish.Margin = new Thickness(0, unit * 2, 0, 0);
            finish.HorizontalAlignment = HorizontalAlignment.Center;
            // The finish button is built for every phase but added only for Payment and Error.
            if (_guestPhase == GuestPhase.Payment || _guestPhase == GuestPhase.Error) stack.Children.Add(finish);
        }

        /// <summary>
        /// Stores the seconds even before _resultCountdown exists, so BuildResultStage can show the
        /// latest value once it creates the text block.
        /// </summary>
        private void UpdateResultCountdown(int seconds)
        {
            _resultSeconds = seconds;
            if (_resultCountdown is not null)
                _resultCountdown.Text = $"Volgende sessie over {seconds} s";
        }

        /// <summary>
        /// Builds the result screen in _stageResult. Portrait or square stages stack the photo over
        /// the text panel, and wider stages put them side by side in 56:44 columns.
        /// </summary>
        private void BuildResultStage(WelcomeDesign welcome, FontFamily font, Brush ink, double unit)
        {
            var root = _stageResult;
            bool touch = TouchInputAllowed();
            // The build is cached by design key, mode and touch permission. Repeated calls with
            // the same combination return at once and keep the existing controls.
            string key = $"{_designKey}|{_activeMode}|{touch}";
            if (key == _resultLayoutKey) return;
            root.Children.Clear();
            root.RowDefinitions.Clear();
            root.ColumnDefinitions.Clear();

            // Breed scherm: foto links en QR rechts; staand of vierkant scherm:
            // foto boven en QR onder.
            var rootWidth = BoothRoot.ActualWidth;
            var rootHeight = BoothRoot.ActualHeight;
            // A square stage counts as portrait because the comparison uses >=.
            var portraitResult = rootHeight >= rootWidth;
            // Clamping keeps the margin between 8 and 32 px and the gap between 5 and 14 px. With
            // unit 10.8 that gives a margin of 32 (32.4 clamped down) and a gap of 12.96.
            var frameMargin = Math.Clamp(unit * 3, 8, 32);
            var cameraGap = Math.Clamp(unit * 1.2, 5, 14);
            var layout = new ResultLayout { font = font, ink = ink, gap = cameraGap, owner = this };
            TextBlock Text(string text, double size, FontWeight? weight = null)
            {
                var block = layout.CreateText(text, size);
                if (weight is { } w) block.FontWeight = w;
                return block;
            }
            var availableWidth = Math.Max(1, rootWidth - frameMargin * 2);
            var availableHeight = Math.Max(1, rootHeight - frameMargin * 2);
            // For example, on a 1920x1080 landscape stage the available width is 1856, 44% of that
            // is 816.6, and so the panel is capped at 620. In portrait the panel may use the full
            // width, still at most 620.
            var textPanelWidth = Math.Min(620, portraitResult ? availableWidth : availableWidth * .44);
            // In portrait the photo row gets 62% of the height; in landscape it gets the full
            // height.
            var photoMaxHeight = portraitResult ? availableHeight * .62 : availableHeight;
            root.Margin = new Thickness(frameMargin);
            if (portraitResult)
            {
                root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            else
            {
                root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56, GridUnitType.Star) });
                root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44, GridUnitType.Star) });
            }

            var image = new System.Windows.Controls.Image { Stretch = Stretch.Uniform, Margin = new Thickness(cameraGap), IsHitTestVisible = false };
            var photoMaxWidth = portraitResult ? availableWidth : availableWidth * .56;
            // When session photos exist, the live preview shrinks to 54% of the photo area so the
            // tilted frames around it stay visible.
            if (_currentSessionPhotos.Count > 0)
                image.MaxWidth = photoMaxWidth * .54;
            // The image shows whatever CameraPreviewImage currently shows, through a binding
            // rather than a copy.
            image.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding("Source") { Source = CameraPreviewImage });
            root.Children.Add(image);
            // De fotostrip staat in de Z-as onder de camera-preview en tekstpanelen.
            var photoFrames = BuildResultPhotoFrames(portraitResult, availableWidth, availableHeight);
            Panel.SetZIndex(photoFrames, -1);
            root.Children.Add(photoFrames);

            var panel = new StackPanel { Width = textPanelWidth };
            panel.Children.Add(Text(_activeMode == "boomerang" ? "Je boomerang staat klaar!" : "Je staat erop!", Math.Clamp(5.2 * unit, 22, 44), FontWeights.SemiBold));

            var qrBox = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            qrBox.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = NativeQrImage });
            qrBox.Children.Add(Text("Scan de QR en deel", Math.Clamp(3.4 * unit, 16, 30), FontWeights.SemiBold));
            // The QR side is the smallest of 320, 66% of the panel width, and a share of the
            // height (24% in portrait, 42% in landscape), but at least 1. For 1920x1080 that is
            // min(320, 409.2, 426.7) = 320.
            var qrSide = Math.Max(1, Math.Min(320, Math.Min(textPanelWidth * .66, availableHeight * (portraitResult ? .24 : .42))));
            var qrImage = new System.Windows.Controls.Image { Width = qrSide, Height = qrSide, Stretch = Stretch.Uniform };
            // Nearest-neighbor scaling keeps the QR modules sharp-edged when the bitmap is
            // resized.
            RenderOptions.SetBitmapScalingMode(qrImage, BitmapScalingMode.NearestNeighbor);
            qrImage.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding("Source") { Source = NativeQrImage });
            qrBox.Children.Add(new Border { Child = qrImage, Background = Brushes.White, CornerRadius = new CornerRadius(cameraGap), Padding = new Thickness(cameraGap), Margin = new Thickness(0, 0, 0, cameraGap), HorizontalAlignment = HorizontalAlignment.Center });
            panel.Children.Add(qrBox);
            var resultStatus = Text("", Math.Clamp(2.6 * unit, 14, 22));
            resultStatus.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = NativeQrStatusText });
            // The trigger matches only the exact empty string, and then collapses the status line
            // so it leaves no blank gap.
            var hideEmptyResultStatus = new Trigger { Property = TextBlock.TextProperty, Value = "" };
            hideEmptyResultStatus.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
            resultStatus.Style = new Style(typeof(TextBlock)) { Triggers = { hideEmptyResultStatus } };
            panel.Children.Add(resultStatus);
            _resultCountdown = Text("", Math.Clamp(2.8 * unit, 14, 22));
            // This shows the most recent value stored by UpdateResultCountdown right away, instead
            // of an empty line until the next tick.
            UpdateResultCountdown(_resultSeconds);
            panel.Children.Add(_resultCountdown);
            // Capped to the stage area: the Viewbox only shrinks, so a tall
            // portrait stack stays on screen without clipping.
            if (touch)
            {
                var backButton = new Button
                {
                    Content = "Terug naar start", MinHeight = 44, FontFamily = font, FontSize = Math.Clamp(2.9 * unit, 16, 24),
                    FontWeight = FontWeights.SemiBold, Background = WelcomeBrush(welcome.ButtonBackground),
                    Foreground = WelcomeBrush(welcome.ButtonForeground), Padding = new Thickness(cameraGap * 2, cameraGap, cameraGap * 2, cameraGap),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                // The button raises FinishPhotoButton's Click event, so it runs the same handlers
                // as finishing the photo.
                backButton.Click += (_, _) => FinishPhotoButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                panel.Children.Add(backButton);
            }
            // With StretchDirection set to DownOnly, the panel is scaled down to fit
            // photoMaxHeight but never enlarged beyond its natural size.
            var fit = new Viewbox { Child = panel, MaxHeight = photoMaxHeight, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            if (portraitResult) Grid.SetRow(fit, 1); else Grid.SetColumn(fit, 1);
            root.Children.Add(fit);
            // The key is stored only after the whole layout is built, and this method has no early
            // exit after the controls are cleared.
            _resultLayoutKey = key;
            // Once per result screen.
            if (!_resultCelebrated)
            {
                // The flag is set before the call, so later rebuilds of this screen skip the
                // celebration.
                _resultCelebrated = true;
                CelebrateResult(root, availableWidth, availableHeight, null, false);
            }
        }

        // The guest's photos as tilted frames behind the result controls.
        private Canvas BuildResultPhotoFrames(bool portrait, double width, double height)
        {
            // Builds a canvas with up to four framed, rotated photos, one per pose. It cannot be
            // clicked and clips its content.
            var layer = new Canvas { ClipToBounds = true, IsHitTestVisible = false };
            double frameWidth = portrait ? width : width * .56;
            double frameHeight = portrait ? height * .62 : height;
            // Frames use the same area split as the result grid. For example, on a landscape area
            // of 1856x1016 the frame area is 1039.4 wide, giving a side of min(353.4, 447) =
            // 353.4, a height of 303.9 and a matte of 14.1.
            double frameSide = Math.Min(frameWidth * .34, frameHeight * .44);
            double frameHeightPx = frameSide * .86;
            double matte = Math.Max(1, frameSide * .04);
            // (x fraction, y fraction across the photo area, rotation in degrees)
            var poses = new (double fx, double fy, double deg)[]
            {
                (.03, .11, -9), (.97, .18, 8), (.08, .85, -5), (.92, .91, 10)
            };
            // Toegepaste AI-variant gaat voor op het filterresultaat en de ruwe capture.
            var derivatives = NativeAiDerivatives().ToDictionary(photo => photo.Capture, photo => photo.ResultPath);
            // Only the first photos get a frame, up to the number of poses. Any later session
            // photos are not shown.
            for (int i = 0; i < Math.Min(poses.Length, _currentSessionPhotos.Count); i++)
            {
                // GetValueOrDefault returns null for an index with no entry, so each missing
                // lookup falls through to the next source.
                var source = derivatives.GetValueOrDefault(i) ?? _nativeFilterResults.GetValueOrDefault(i) ?? _currentSessionPhotos[i];
                try
                {
                    var image = LoadBitmapFromFile(source, 480);
                    var frame = new Border
                    {
                        Width = frameSide, Height = frameHeightPx,
                        Padding = new Thickness(matte, matte, matte, matte * 2.8),
                        Background = Brushes.White, CornerRadius = new CornerRadius(matte * .4),
                        Opacity = .82,
                        RenderTransformOrigin = new Point(.5, .5),
                        RenderTransform = new RotateTransform(poses[i].deg)
                    };
                    frame.Child = new Border { Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill } };
                    // Each pose places the frame at a fraction of the free space. For example, .03
                    // × (1039.4 − 353.4) ≈ 20.6 px from the left.
                    Canvas.SetLeft(frame, (frameWidth - frameSide) * poses[i].fx);
                    Canvas.SetTop(frame, (frameHeight - frameHeightPx) * poses[i].fy);
                    layer.Children.Add(frame);
                }
                catch (Exception exception) when (exception is IOException or NotSupportedException or UnauthorizedAccessException or FileFormatException)
                {
                    // A photo that cannot be decoded leaves its frame empty; the QR and
                    // action stack stay usable instead of collapsing the whole result.
                    AppendRuntimeLog($"Resultaatfoto niet geladen: {exception.GetType().Name}");
                }
            }
            return layer;
        }
    /// <summary>
    /// Resolves every required design asset, plus the background for the current orientation, and
    /// collects the ones that fail. It then validates the strip design and publishes the result
    /// only if generation is still current.
    /// </summary>
    private async Task CheckDesignAssetsAsync(GuestDesignSet set, int generation)
    {
        var missing = new List<string>();
        var sources = set.RequiredAssets;
        // In portrait the portrait background is used when it is set, otherwise the general one.
        // Only a non-empty path is added.
        if (_config.Experience?.Screen is { } screen &&
            (_config.Config.Orientation == "portrait" ? screen.BackgroundImagePortrait ?? screen.BackgroundImage : screen.BackgroundImage) is { Length: > 0 } background)
            sources = sources.Append(background);
        // Ordinal comparison removes only exact duplicates, so paths that differ in case are each
        // checked.
        foreach (var source in sources.Distinct(StringComparer.Ordinal))
        {
            try
            {
                var path = await ResolvePreparedDesignAssetAsync(source, _remoteCommandLifetime.Token);
                // A null path or a path with no file on disk counts as missing, just like a
                // resolve that throws.
                if (path is null || !File.Exists(path)) missing.Add(source);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception) { missing.Add(source); }
        }
        // The strip recipe and its artwork count as one more asset.
        if (RestartsForNativeDesignUpdates && DesignCurrent(generation))
            try
            {
                // Only InvalidOperationException, IOException and JsonException mark the strip as
                // missing. Other exceptions leave this method.
                await NativeStripRenderer.ValidateGuestCatalogAsync(
                    _config.GuestJson, _config.Experience?.Template, ResolvePreparedDesignAssetAsync, _remoteCommandLifetime.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception exception) when (exception is InvalidOperationException or IOException or JsonException)
            {
                if (DesignCurrent(generation)) AppendRuntimeLog($"Fotostripontwerp niet gereed: {exception.Message}");
                missing.Add("fotostrip");
            }
        // A newer generation may have started meanwhile. Returning here stops this older check
        // from overwriting the newer result.
        if (!DesignCurrent(generation)) return;
        _missingDesignAssets = missing;
        _designAssetsPending = false;
        if (missing.Count > 0)
            AppendRuntimeLog($"Startscherm: {missing.Count} ontwerpbestand(en) niet lokaal voorbereid; booth toont dit zichtbaar.");
        // The stage is updated with the current design kept, so it can reflect the missing-file
        // state just stored.
        QueueGuestStageUpdateKeepDesign();
    }
}
