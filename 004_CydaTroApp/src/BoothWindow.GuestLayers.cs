/*
 * Builds the guest-facing layers of the booth window once, in code, and slots them into BoothRoot
 * directly before NativeGuestLayer: a tappable welcome canvas, a caption band, a stage grid for
 * the live preview, countdown and result, a payment dock with a bound QR image, and a startup
 * overlay. The welcome taps, the touch-permission properties and StartFromWelcomeDesign decide
 * whether a tap may start a session, and fall back to the mode chooser when no start mode
 * resolves. HoldWelcomeForPayment moves the guest phase to Payment, and RememberStrip keeps a
 * short most-recent-first list of strip files. Window close stops the startup timer and bumps the
 * generation counters.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CydaTro.Core.Runtime;

namespace CydaTro.App;

public partial class BoothWindow
{
    void EnsureGuestLayers()
    {
        // _welcomeLayer is only assigned here, together with every other layer, so a non-null
        // value means the tree was already built and inserted; running the inserts twice would add
        // the same elements to BoothRoot again.
        if (_welcomeLayer is not null)
        {
            return;
        }

        // A Transparent background, unlike a null one, makes the empty parts of the canvas
        // hit-testable, so a tap anywhere on it raises the handlers below.
        _welcomeLayer = new Canvas
        {
            Background = Brushes.Transparent,
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed
        };
        // Mouse and touch releases both funnel into StartFromWelcomeDesign; the event is only
        // marked handled when the welcome design currently allows a touch start, otherwise it
        // keeps routing.
        _welcomeLayer.MouseLeftButtonUp += (_, e) =>
        {
            if (!WelcomeTouchStartAllowed) return;
            e.Handled = true;
            StartFromWelcomeDesign();
        };
        _welcomeLayer.TouchUp += (_, e) =>
        {
            if (!WelcomeTouchStartAllowed) return;
            e.Handled = true;
            StartFromWelcomeDesign();
        };

        _stageLayer = new Grid { Visibility = Visibility.Collapsed, ClipToBounds = true };
        _stageLive = new Image
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // The binding makes _stageLive follow whatever CameraPreviewImage.Source becomes, so the
        // stage shows the same frames without a second feed.
        _stageLive.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("Source") { Source = CameraPreviewImage });
        _stagePhase = new Canvas { IsHitTestVisible = false };
        _stageCountdownBackdrop = new Border { IsHitTestVisible = false };
        // Dash lengths scale with StrokeThickness, so [3, 1] at thickness 6 draws 18-unit dashes
        // with 6-unit gaps.
        _stageRing = new System.Windows.Shapes.Ellipse
        {
            StrokeThickness = 6,
            IsHitTestVisible = false,
            StrokeDashArray = [3, 1],
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _stageCountdownText = new TextBlock
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(.5, .5)
        };
        _stageCountdownMessage = new TextBlock
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        _stageCountdown = new Grid { IsHitTestVisible = false };
        _stageCountdownDim = new Border { Background = Brushes.Black, IsHitTestVisible = false, Opacity = 0 };
        // Grid children stack in insertion order: backdrop, dim, count card, ring, countdown
        // number, message, with each later one drawn on top.
        _stageCountdown.Children.Add(_stageCountdownBackdrop);
        _stageCountdown.Children.Add(_stageCountdownDim);
        _stageCountCard = new Border { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        _stageCountdown.Children.Add(_stageCountCard);
        _stageCountdown.Children.Add(_stageRing);
        _stageCountdown.Children.Add(_stageCountdownText);
        _stageCountdown.Children.Add(_stageCountdownMessage);
        _stageProgress = new TextBlock
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false
        };
        _stageContent = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        _stageResult = new Grid { Visibility = Visibility.Collapsed };
        _resultGifImage = new Image { Stretch = System.Windows.Media.Stretch.UniformToFill, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        // Added before the loop so the result GIF sits beneath the live preview and every other
        // stage child.
        _stageLayer.Children.Add(_resultGifImage);
        _stageVideo = CreateStageVideo();
        foreach (UIElement child in new UIElement[] { _stageLive, _stageVideo, _stagePhase, _stageCountdown, _stageProgress, _stageContent, _stageResult })
        {
            _stageLayer.Children.Add(child);
        }
        _welcomeBandText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White
        };
        _bandQr = new Image
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Hidden
        };
        // Nearest-neighbour scaling keeps the QR modules as hard-edged squares when the bound
        // bitmap is enlarged.
        RenderOptions.SetBitmapScalingMode(_bandQr, BitmapScalingMode.NearestNeighbor);
        _bandQr.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("Source") { Source = NativeQrImage });
        _bandQrAmount = new TextBlock
        {
            FontWeight = FontWeights.Bold,
            Foreground = TorriniaBrushes.Get("TorriniaTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 16, 0)
        };
        _bandQrOffer = new TextBlock
        {
            FontWeight = FontWeights.SemiBold,
            Foreground = TorriniaBrushes.Get("TorriniaTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };
        _bandQrStatus = new TextBlock
        {
            Foreground = TorriniaBrushes.TextSecondary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 0)
        };
        var bandStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0)
        };
        bandStack.Children.Add(_bandQrOffer);
        bandStack.Children.Add(_bandQrStatus);
        Grid.SetColumn(_bandQrAmount, 1);
        Grid.SetColumn(bandStack, 2);
        // Forcing LeftToRight keeps the QR, amount and text columns in this order even under a
        // right-to-left ancestor; the first two size to content and the text stack takes the rest.
        var qrDock = new Grid { FlowDirection = FlowDirection.LeftToRight };
        qrDock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        qrDock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        qrDock.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        qrDock.Children.Add(_bandQr);
        qrDock.Children.Add(_bandQrAmount);
        qrDock.Children.Add(bandStack);
        _paymentDock = new Border
        {
            Background = TorriniaBrushes.Get("TorriniaSurfaceBrush"),
            BorderBrush = TorriniaBrushes.Get("TorriniaBorderBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 12, 16, 12),
            VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed,
            Child = qrDock
        };
        // The band is not hit-testable, so although it is inserted above the welcome canvas, taps
        // on it fall through to that canvas.
        _welcomeBand = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xd9, 0x14, 0x11, 0x0f)),
            Padding = new Thickness(24, 16, 24, 16),
            VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Child = _welcomeBandText
        };
        // FindResource throws if the named template is missing, which would abort layer
        // construction partway.
        _guestStartupWordmark = new Control
        {
            Template = (ControlTemplate)FindResource("TorriniaStartupWordmark"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(32),
            IsHitTestVisible = false
        };
        _guestStartupMessage = new TextBlock
        {
            Foreground = TorriniaBrushes.Get("TorriniaSurfaceBrush"),
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        _guestStartupDetail = new TextBlock
        {
            Foreground = Brushes.WhiteSmoke,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 20, 0, 0)
        };
        _guestStartupProgress = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 8,
            Margin = new Thickness(0, 28, 0, 0),
            Foreground = TorriniaBrushes.Action,
            Background = TorriniaBrushes.TextSecondary
        };
        _guestStartupBrand = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/madatech-symbol.png")),
            Height = 28,
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        var guestBrandText = new TextBlock
        {
            Text = "vendorsite-nl.example · vendorsite-be.example · vendorsite-de.example · vendorsite-eu.example",
            Foreground = Brushes.WhiteSmoke,
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        };
        _guestStartupContent = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        foreach (UIElement child in new UIElement[] { _guestStartupMessage, _guestStartupProgress, _guestStartupDetail })
        {
            _guestStartupContent.Children.Add(child);
        }
        _guestStartupFooter = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(24),
            IsHitTestVisible = false
        };
        _guestStartupFooter.Children.Add(_guestStartupBrand);
        _guestStartupFooter.Children.Add(guestBrandText);
        // Unlike its children, the overlay itself accepts hit tests, so while visible its opaque
        // background swallows taps meant for the layers underneath.
        _guestStartupOverlay = new Grid
        {
            Background = TorriniaBrushes.Get("TorriniaCharcoalDeepBrush"),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = true
        };
        _guestStartupBackdrop = new Control
        {
            Template = (ControlTemplate)FindResource("TorriniaStartupBackdrop"),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        _guestStartupOverlay.Children.Add(_guestStartupBackdrop);
        _guestStartupOverlay.Children.Add(_guestStartupContent);
        _guestStartupOverlay.Children.Add(_guestStartupFooter);
        _guestStartupOverlay.Children.Add(_guestStartupWordmark);
        Panel.SetZIndex(_guestStartupOverlay, 15);
        // IndexOf returns -1 if NativeGuestLayer is not a direct child of BoothRoot, and Insert
        // then throws.
        var nativeGuestLayerIndex = BoothRoot.Children.IndexOf(NativeGuestLayer);
        BoothRoot.Children.Insert(nativeGuestLayerIndex, _stageLayer);
        BoothRoot.Children.Insert(nativeGuestLayerIndex, _welcomeBand);
        // With i the original index, the three inserts at i leave welcome canvas i, band i+1,
        // stage i+2 and NativeGuestLayer i+3, so the dock lands between the stage and
        // NativeGuestLayer.
        BoothRoot.Children.Insert(nativeGuestLayerIndex, _welcomeLayer);
        BoothRoot.Children.Insert(nativeGuestLayerIndex + 3, _paymentDock);
        // Inserted last at i, the overlay comes first in child order; the ZIndex of 15 set above
        // is what lifts it over the default-ZIndex siblings anyway.
        BoothRoot.Children.Insert(nativeGuestLayerIndex, _guestStartupOverlay);
        // The timer is created but not started here; whatever starts it gets a tick every 250 ms.
        _guestStartupProgressTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        // Environment.TickCount64 counts milliseconds, so once a retained checkout startup has
        // lasted at least 30 seconds each tick re-runs the full stage update instead of only
        // refreshing the progress display.
        _guestStartupProgressTimer.Tick += (_, _) => { if (_retainedCheckoutStartupSince is { } since && Environment.TickCount64 - since >= 30_000) UpdateGuestStage(); else RefreshGuestStartupProgress(); };
        BoothRoot.SizeChanged += (_, _) => QueueGuestStageUpdate();
        // Incrementing both generation counters means any value of them captured before close no
        // longer equals the current one.
        Closed += (_, _) =>
        {
            _guestStartupProgressTimer?.Stop();
            _designClosed = true;
            _welcomeGeneration++;
            _bgArtGeneration++;
        };
    }

    /// <summary>
    /// _designSet and its Welcome may be null, in which case a null start control is passed on.
    /// </summary>
    bool GuestTouchFallback =>
        StartupPresentation.NeedsTouchFallback(
            _config.Config.Input,
            _config.Config.Profile.Button,
            _designSet?.Welcome?.StartControl);

    /// <summary>
    /// A null or any non-"button" Input allows touch; Input "Button" (case ignored) blocks it
    /// unless the touch fallback applies.
    /// </summary>
    bool TouchInputAllowed() =>
        GuestTouchFallback
        || !string.Equals(_config.Config.Input, "button", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// False when no welcome design is loaded or it is an experience grid; otherwise touch input
    /// must be allowed and either the design enables touch start or the fallback forces it.
    /// </summary>
    bool WelcomeTouchStartAllowed =>
        _designSet?.Welcome is { IsExperienceGrid: false } welcome
        && TouchInputAllowed()
        && (welcome.TouchStartAllowed || GuestTouchFallback);

    void StartFromWelcomeDesign()
    {
        // A tap is ignored unless the welcome is ready, the session and native start are ready,
        // cash is not locked, a capture mode is startable, no native start is in progress, and the
        // phase is Idle, Payment or Choose.
        if (!GuestWelcomeReady || !_session.CanStart || _nativeStarting
            || !NativeStartReady() || Cash2GuestLocked || !CaptureModes.Startable
            || _guestPhase is not (GuestPhase.Idle or GuestPhase.Payment or GuestPhase.Choose))
        {
            return;
        }

        // With no resolvable start mode the guest is sent to the chooser rather than starting with
        // a guessed one.
        if (ResolveStartMode() is null)
        {
            ShowModeChooser();
            return;
        }

        StartSession_Click(this, new RoutedEventArgs());
    }

    void HoldWelcomeForPayment(bool hold)
    {
        // The flag and timestamp are recorded on release as well as on hold; releasing leaves the
        // current guest phase as it is.
        _welcomeHeldForPayment = hold;
        _welcomeHeldAtUtc = DateTime.UtcNow;
        if (hold)
        {
            SetGuestPhase(GuestPhase.Payment);
        }
    }

    void RememberStrip(string path)
    {
        // Blank paths and files that do not exist right now are dropped without touching the list
        // or _designKey.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        // Newest first; the same path can appear more than once. After the 21st entry is inserted
        // the oldest is removed, keeping at most 20.
        _recentStrips.Insert(0, path);
        if (_recentStrips.Count > 20)
        {
            _recentStrips.RemoveAt(_recentStrips.Count - 1);
        }

        // Only a path that was actually added clears _designKey.
        _designKey = null;
    }
}
