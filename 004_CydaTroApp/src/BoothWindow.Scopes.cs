/*
 * Small helper objects that carry state for the booth window's callbacks, async jobs and generated
 * layout, each holding a reference back to the window and reading or writing its fields directly.
 * Some restart a session and serve native output paths; others launch and watch an elevated helper
 * process for virtual-display maintenance. The layout helpers build scaled text and buttons and
 * wire guest input to welcome, mode, retake and dismiss actions. The remaining helpers load design
 * art, decide whether a native capture is still current, and build handoff file paths.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Media = System.Windows.Media;
using SD = System.Drawing;
using CydaTro.Core.Looks;
using CydaTro.Core.Operator;
using CydaTro.Core.Runtime;
using CydaTro.Core.Screens;
using CydaTro.Core.Sessions;
using CydaTro.Core.Tools;
using CydaTro.Hardware.Camera;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using QRCoder;

namespace CydaTro.App;

public partial class BoothWindow : IRemoteCommandExecutor
{
    private sealed partial class SessionRestartScope
    {
        /// <summary>
        /// Resets the session, then runs the start-button handler directly. It then polls the
        /// starting flag every 20 ms, so it returns only once that flag is false.
        /// </summary>
        internal async Task RestartSessionAsync()
        {
            owner._session.Reset();
            owner.StartSession_Click(owner, new RoutedEventArgs());
            while (owner._nativeStarting)
                await Task.Delay(20);
        }
    }

    private sealed class NativeOutputScope
    {
        public Dictionary<string, string> urls;
        public int exposures;
        public string source;
        public DeviceExperienceTemplate design;
        public int chooserOptions;
        public int pixelWidth;
        public SessionRestartScope restart;

        /// <summary>
        /// Looks the URL up in the map and yields the stored path, or null when the URL has no
        /// entry; nothing is rendered.
        /// </summary>
        internal Task<string?> CreateNativeOutputAsync(string url, CancellationToken ct)
            => Task.FromResult(urls.TryGetValue(url, out var path) ? path : null);

        internal Task<string> ExposeNativeHandoffAsync(string path, CancellationToken ct)
        {
            // Counts each call, makes sure the target folder exists and overwrites it with a copy
            // of the source file. The folder falls back to the restart scope's root when
            // GetDirectoryName returns null, as it does for a drive root.
            exposures++; Directory.CreateDirectory(Path.GetDirectoryName(path) ?? restart.root); File.Copy(source, path, overwrite: true); return Task.FromResult(path);
        }

        /// <summary>
        /// Renders with the stored design, a fixed 0.97 factor and no cancellation; the watermarked
        /// print variant below makes exactly the same call.
        /// </summary>
        internal Task<string> RenderNativeStripAsync(IReadOnlyList<string> photos)
            => NativeStripRenderer.RenderAsync(design, photos, 0.97, CancellationToken.None);

        /// <summary>
        /// Records how many children of the chooser overlay carry the option tag (0 when no overlay
        /// exists), then returns a fixed value whatever options are passed.
        /// </summary>
        internal string BackgroundSelectionScope(IReadOnlyList<VirtualBackgroundOption> options)
        {
            chooserOptions = restart.owner._vbChooserOverlay == null ? 0 : CountTagged(restart.owner._vbChooserOverlay, "vb-option:");
            return "orange";
        }
        /// <summary>
        /// Byte offset in a 4-bytes-per-pixel, row-major buffer; with pixelWidth 100, pixel (3, 2)
        /// gives (2*100 + 3) * 4 = 812.
        /// </summary>
        internal int PixelOffset(int x, int y) => ((y * pixelWidth) + x) * 4;

        internal Task<string> RenderWatermarkedPrintStripAsync(IReadOnlyList<string> photos)
            => NativeStripRenderer.RenderAsync(design, photos, 0.97, CancellationToken.None);
    }

    private sealed class ToolReportScope
    {
        public BoothWindow owner;
        public CydaTro.Core.Tools.ToolRegistryReport report;
        public CydaTro.Core.Tools.ToolStatus virtualDisplay;

        /// <summary>
        /// Starts from an empty status when there is no previous snapshot; the with-expression
        /// yields a copy whose Tools is the stored report.
        /// </summary>
        internal BoothOperatorSnapshot WithTools(BoothOperatorSnapshot? previous)
            => (previous ?? BoothOperatorStatus.Empty()) with { Tools = report };

        internal void RenderVirtualDisplay() => owner.RenderVirtualDisplayStatus(virtualDisplay);
    }

    private sealed class VirtualDisplayMaintenance
    {
        public BoothWindow owner;
        public ServiceOperationFence fence;
        public CydaTro.Core.Tools.MaintenanceTicket ticket;
        public string pipeName;
        public Process helper;
        public CancellationTokenSource cts;

        /// <summary>
        /// Tells whether the service fence captured at start still matches the window's current
        /// device operation.
        /// </summary>
        internal bool IsCurrentOperation() => owner.IsCurrentServiceDeviceOperation(fence, false);

        /// <summary>
        /// Leaves maintenance mode, then clears the tool lock. The display buttons are re-enabled
        /// only if this fence is still the current operation, so a stale run cannot unlock a newer
        /// one. Status is then written and the tool registry is force-refreshed.
        /// </summary>
        internal void ExitMaintenance()
        {
            owner._activity.ExitMaintenance();
            owner._toolMaintenanceLock = false;
            if (owner.IsCurrentServiceDeviceOperation(fence, false))
                owner.SetVirtualDisplayButtons(true);
            owner.WriteAppStatus();
            owner.RefreshToolRegistry(force: true);
        }
    }

    private sealed class HelperLaunch
    {
        public string word;
        public VirtualDisplayMaintenance maintenance;

        internal async Task<int> RunAsync()
        {
            // Checks the fence on the UI thread; a superseded operation returns -1 without
            // starting anything.
            if (!await maintenance.owner.Dispatcher.InvokeAsync<bool>(maintenance.IsCurrentOperation))
                return -1;
            // Relaunches this executable with the action word, ticket id, pipe name and this
            // process id. Verb "runas" requests elevation and only works with UseShellExecute set.
            var startInfo = new ProcessStartInfo(Environment.ProcessPath!, $"--virtual-display {word} {maintenance.ticket.Id} {maintenance.pipeName} {Environment.ProcessId}")
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            var process = Process.Start(startInfo);
            // Process.Start can return null when no new process was started, which is reported as
            // -1.
            if (process == null)
                return -1;
            maintenance.helper = process;
            // Ties the ticket to the helper's process id before waiting.
            maintenance.owner._ticketBroker.Bind(maintenance.ticket.Id, process.Id);
            // Cancelling the token ends the wait with an OperationCanceledException instead of an
            // exit code.
            await process.WaitForExitAsync(maintenance.cts.Token);
            return process.ExitCode;
        }
    }

    private sealed class HelperExitWatch
    {
        public Process pending;
        public VirtualDisplayMaintenance maintenance;

        internal async Task WatchAsync()
        {
            // The finally block runs whether the wait completes or throws. The process is always
            // disposed and maintenance is always ended on the UI thread.
            try
            {
                await pending.WaitForExitAsync();
            }
            finally
            {
                pending.Dispose();
                await maintenance.owner.Dispatcher.InvokeAsync(maintenance.ExitMaintenance);
            }
        }
    }

    private sealed class OverlayCleanup
    {
        public DispatcherTimer cleanup;
        public Grid host;
        public Canvas layer;

        internal void OnCleanupTick(object? sender, EventArgs e)
        {
            // Stopping first makes the timer act once; the layer is then taken off the host.
            cleanup.Stop();
            host.Children.Remove(layer);
        }
    }

    private sealed class WelcomeLayout
    {
        public Media.FontFamily font;
        public double unit;
        public Media.Brush ink;
        public BoothWindow owner;
        public WelcomeDesign welcome;

        /// <summary>
        /// Builds a caption whose size and top margin scale with unit and whose Text is bound to
        /// the source block. Changes to the source's text show up here without further code.
        /// </summary>
        internal TextBlock MirrorText(TextBlock source, double size, FontWeight weight, double opacity)
        {
            var text = new TextBlock { FontFamily = font, FontSize = size * unit, FontWeight = weight, Foreground = ink };
            text.Opacity = opacity;
            text.TextAlignment = TextAlignment.Center;
            text.TextWrapping = TextWrapping.Wrap;
            text.Margin = new Thickness(0, unit * 0.6, 0, 0);
            text.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = source });
            return text;
        }

        internal bool IsSelectedFilter(GuestFilter filter) => filter.Id == owner.SelectedPhotoFilter;

        /// <summary>
        /// Sizes scale with unit; with unit 10 the font is 24 and horizontal padding 30, while
        /// MinHeight 44 and MinWidth 120 set a floor. Secondary buttons get white at alpha 51 of
        /// 255.
        /// </summary>
        internal Button CreateButton(string label, Button? mirror, RoutedEventHandler click, bool primary)
        {
            var button = new Button
            {
                Content = label,
                FontFamily = font,
                FontSize = 2.4 * unit,
                FontWeight = FontWeights.SemiBold,
                MinHeight = 44,
                MinWidth = 120,
                Padding = new Thickness(unit * 3, unit * 1.2, unit * 3, unit * 1.2),
                Margin = new Thickness(unit * 0.8, 0, unit * 0.8, unit * 0.8),
                Background = primary ? WelcomeBrush(welcome.ButtonBackground) : new Media.SolidColorBrush(Media.Color.FromArgb(51, 255, 255, 255)),
                Foreground = primary ? WelcomeBrush(welcome.ButtonForeground) : ink,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            // With a mirror, the new button follows that control's visibility and enabled state
            // through bindings.
            if (mirror != null)
            {
                button.SetBinding(UIElement.VisibilityProperty, new Binding("Visibility") { Source = mirror });
                button.SetBinding(UIElement.IsEnabledProperty, new Binding("IsEnabled") { Source = mirror });
            }
            button.Click += click;
            return button;
        }

        internal async void OnRetakeClick(object sender, RoutedEventArgs e)
        {
            // Only a successful retake returns the guest phase to Idle and restarts from the
            // welcome design.
            if (await owner.RetakePhotoAsync())
            {
                owner._guestPhase = GuestPhase.Idle;
                owner.StartFromWelcomeDesign();
            }
        }
    }

    private sealed class ResultLayout
    {
        public Media.FontFamily font;
        public Media.Brush ink;
        public double gap;
        public BoothWindow owner;

        internal TextBlock CreateText(string text, double size) => new TextBlock
        {
            Text = text,
            FontFamily = font,
            FontSize = size,
            Foreground = ink,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(gap, 0, gap, gap)
        };

        internal void OnDismissClick(object sender, RoutedEventArgs e)
        {
            // Clicks count only in the result phase after the native result is committed;
            // otherwise they are ignored.
            if (owner._guestPhase == GuestPhase.Result && owner._nativeCommitted)
                owner._resultDismissed = true;
        }
    }

    private sealed class WelcomeScreenLayout
    {
        public Media.FontFamily font;
        public double unit;
        public bool interactive;
        public BoothWindow owner;
        public double width;

        internal TextBlock CreateText(string text, double size, FontWeight weight, Media.Brush color, TextAlignment align, double opacity = 1d, bool upper = false)
        {
            // Upper-casing follows nl-NL culture rules. Font size is size * unit clamped to at
            // least 1, so size 0.05 with unit 10 gives 0.5, raised to 1.
            var block = new TextBlock
            {
                Text = upper ? text.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("nl-NL")) : text,
                FontFamily = font,
                FontSize = Math.Max(1d, size * unit),
                FontWeight = weight,
                Foreground = color
            };
            block.Opacity = opacity;
            block.TextAlignment = align;
            block.TextWrapping = TextWrapping.Wrap;
            block.HorizontalAlignment = HorizontalAlignment.Stretch;
            block.VerticalAlignment = VerticalAlignment.Center;
            return block;
        }

        internal void MakeInteractive(UIElement element)
        {
            // Non-interactive screens get no start handlers at all.
            if (!interactive)
                return;
            element.MouseLeftButtonUp += OnStartMouseUp;
            element.TouchUp += OnStartTouchUp;
        }

        internal void OnStartMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it bubbling further before the welcome flow starts;
            // the touch handler does the same.
            e.Handled = true;
            owner.StartFromWelcomeDesign();
        }

        internal void OnStartTouchUp(object? sender, TouchEventArgs e)
        {
            e.Handled = true;
            owner.StartFromWelcomeDesign();
        }

        internal void StopWelcomeClock(object? sender, EventArgs e) => owner._welcomeClock.Stop();
    }

    private sealed class StartButtonCentering
    {
        public Border start;
        public WelcomeScreenLayout layout;

        /// <summary>
        /// Centres horizontally from ActualWidth, which WPF sets only after layout, so this runs as
        /// an event handler. With width 1080 and a 300-wide button, left becomes 390.
        /// </summary>
        internal void CenterStart(object sender, RoutedEventArgs e)
            => Canvas.SetLeft(start, (layout.width - start.ActualWidth) / 2d);
    }

    private sealed class ModeChoice
    {
        public string mode;
        public BoothWindow owner;

        internal void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Handled on button-down so parent elements do not also react; the touch path below
            // matches.
            e.Handled = true;
            owner.ChooseMode(mode);
        }

        internal void OnTouchDown(object? sender, TouchEventArgs e)
        {
            e.Handled = true;
            owner.ChooseMode(mode);
        }
    }

    private sealed class DesignArtLoad
    {
        public BoothWindow owner;
        public string art;
        public int generation;

        internal async Task LoadAsync()
        {
            string? path = null;
            try
            {
                // Uses the remote-command lifetime token, so shutdown cancels the lookup.
                path = await owner.ResolvePreparedDesignAssetAsync(art, owner._remoteCommandLifetime.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves all window state untouched.
                return;
            }
            catch (Exception ex)
            {
                // Other failures are only logged with the exception type name. The path stays null
                // and the load goes on to be marked failed below.
                owner.AppendRuntimeLog("Startachtergrond niet voorbereid: " + ex.GetType().Name);
            }
            // A newer load (different generation) or a closed design makes this result stale, so
            // it is dropped.
            if (generation != owner._bgArtGeneration || owner._designClosed)
                return;
            owner._bgArtPath = path;
            owner._bgArtResolved = true;
            if (path == null)
                owner._designImageFailed = true;
            // Presentation is refreshed later at Background priority rather than inline.
            owner.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ApplyPresentation));
        }

        internal void ApplyPresentation()
        {
            owner.ApplyExperiencePresentation();
            owner.UpdateGuestStage();
        }
    }

    private sealed class NativeCaptureScope
    {
        public BoothWindow owner;
        public LocalDeviceConfig startConfig;
        public long startEpoch;
        public NativeSessionToken recoverOwner;
        public NativeSessionToken captureToken;

        /// <summary>
        /// Each check must hold: the same session token and config object by reference, an
        /// unchanged unpair epoch, no pending server unpair, no open service menu, and a session
        /// that may start. A replaced config counts as changed even if its content matches.
        /// </summary>
        internal bool IsStillCurrent()
            => ReferenceEquals(captureToken, owner._nativeSession)
               && ReferenceEquals(startConfig, owner._config)
               && startEpoch == EnrollmentStateStore.CurrentUnpairEpoch
               && !owner.ServerUnpairPending
               && !owner.ServiceMenuOpenAnywhere
               && owner.CanStartSession;
    }

    private sealed class HandoffPaths
    {
        public MediaHandoffStore handoff;
        public NativeCaptureScope capture;

        /// <summary>
        /// Paths are keyed on the recovery owner's session id, not the capture token, plus the
        /// item's role, index and content type.
        /// </summary>
        internal string PathFor(HandoffItemRef item)
            => handoff.PathFor(capture.recoverOwner.SessionId, item.Role, item.Index, item.ContentType);
    }

    private sealed partial class DisplayCaptureScope
    {
        public int displayNumber;
        public NativeCaptureScope capture;
    }
}
