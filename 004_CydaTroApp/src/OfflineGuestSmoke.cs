/*
 * Runs an end-to-end check of the guest view in a borderless window. A WebView2 first navigates to
 * an unreachable online address, then loads a local HTML fixture through a virtual host mapping
 * and waits for the fixture's ready message. A GuestViewController decides phases and visibility,
 * and the local Sync function copies its WebViewVisible flag onto the WebView and the native
 * notice panel after each transition. Every check goes through Step into a list, which is written
 * as indented JSON to the report path before the app shuts down with exit code 1 if any step
 * failed.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CydaTro.Core.Offline;
using CydaTro.Core.Screenshots;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace CydaTro.App;

internal static class OfflineGuestSmoke
{
    /// <summary>
    /// After 300 ms the fixture script measures the data-booth-root element. It posts
    /// localGuestReady with version and contentId when the height exceeds 10 px, otherwise
    /// localGuestFailure with code dom_not_visible. The background #E6532D is (230, 83, 45), the
    /// colour the pixel checks look for.
    /// </summary>
    private const string FixtureHtml = "<!doctype html><html><head><meta charset=\"utf-8\"><style>\r\nhtml,body{margin:0;height:100%;background:#E6532D;overflow:hidden}\r\n#r{height:100vh;display:flex;align-items:center;justify-content:center;font:40px sans-serif;color:#1A1714}\r\n</style></head><body><div id=\"r\" data-booth-root>CydaTro</div><script>\r\n// Zelfde voorwaarde als de echte bundel: root heeft afmeting (ook terwijl native de WebView verbergt).\r\nsetTimeout(function(){\r\n  var h = document.querySelector('[data-booth-root]').getBoundingClientRect().height;\r\n  window.chrome.webview.postMessage({ id: 'ready-' + Date.now(), method: h > 10 ? 'localGuestReady' : 'localGuestFailure',\r\n    params: h > 10 ? { version: 'smoke', contentId: 'smoke-content' } : { code: 'dom_not_visible' } });\r\n}, 300);\r\n</script></body></html>";

    /// <summary>
    /// As async void, the method returns at its first await and no caller observes its completion,
    /// so results leave only through the report file and the exit code.
    /// </summary>
    internal static async void Run(System.Windows.Application app, string reportPath)
    {
        var steps = new List<object>();
        string? failure = null;
        // A per-process temp folder holds the fixture under snapshot and the WebView2 user data
        // under wv2.
        var root = Path.Combine(Path.GetTempPath(), "torrinia-offline-smoke-" + Environment.ProcessId);
        var fixtureDir = Path.Combine(root, "snapshot");
        Directory.CreateDirectory(fixtureDir);
        File.WriteAllText(Path.Combine(fixtureDir, "index.html"), FixtureHtml);

        var window = new Window
        {
            Width = 640,
            Height = 400,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Left = 40,
            Top = 40,
            Title = "TORRINIA offline guest smoke"
        };
        var grid = new Grid
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 23, 20))
        };
        var web = new WebView2();
        var panel = new TextBlock
        {
            Text = GuestNoticeText.For(GuestNotice.Loading, "nl"),
            Foreground = System.Windows.Media.Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(web);
        grid.Children.Add(panel);
        window.Content = grid;
        var controller = new GuestViewController();
        var visibleWhileNotReady = new List<string>();

        // Only the first failing step's name is kept in failure; later failures still appear in
        // steps.
        void Step(string name, bool ok, object? detail = null)
        {
            steps.Add(new { name, ok, detail });
            if (!ok && failure is null)
            {
                failure = name;
            }
        }

        // Hidden keeps the WebView in layout while the panel shows. Any reason logged in
        // visibleWhileNotReady makes the error_page_never_visible step fail.
        void Sync(string why)
        {
            web.Visibility = controller.WebViewVisible ? Visibility.Visible : Visibility.Hidden;
            panel.Visibility = controller.WebViewVisible ? Visibility.Collapsed : Visibility.Visible;
            if (web.Visibility == Visibility.Visible && !controller.WebViewVisible)
            {
                visibleWhileNotReady.Add(why);
            }
        }

        try
        {
            window.Show();
            controller.ShowLoading();
            Sync("start");
            Step("webview_hidden_before_navigation", web.Visibility != Visibility.Visible);

            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "wv2"), null);
            await web.EnsureCoreWebView2Async(environment);
            var core = web.CoreWebView2;
            var errorPageWhileVisible = false;
            var onlineDone = new TaskCompletionSource<(bool Success, string Status)>();
            var localReady = new TaskCompletionSource<bool>();
            List<string> trace = new();

            // Flags an error page that starts loading while the WebView is visible. A real page
            // starting to load while the controller is Ready in local mode (the Reload further
            // down) sends the controller back through BeginLocal, so a new handshake must earn
            // visibility again.
            core.ContentLoading += (_, e) =>
            {
                if (e.IsErrorPage && web.Visibility == Visibility.Visible)
                {
                    errorPageWhileVisible = true;
                }

                if (!e.IsErrorPage && controller.LocalMode && controller.Phase == GuestViewPhase.Ready)
                {
                    controller.BeginLocal();
                    Sync("reload");
                }
            };
            // onlineDone is settled only outside local mode, and only once because TrySetResult
            // ignores later results. Its status is ok or the WebErrorStatus name.
            core.NavigationCompleted += (_, e) =>
            {
                if (!controller.LocalMode)
                {
                    onlineDone.TrySetResult((e.IsSuccess, e.IsSuccess ? "ok" : e.WebErrorStatus.ToString()));
                }

                if (!e.IsSuccess && web.Visibility == Visibility.Visible)
                {
                    errorPageWhileVisible = true;
                }
            };
            // Ready counts only when the method is localGuestReady, the source is the local guest
            // origin and the controller accepts it. A localGuestFailure message completes the wait
            // with false.
            core.WebMessageReceived += (_, e) =>
            {
                using var document = JsonDocument.Parse(e.WebMessageAsJson);
                var method = document.RootElement.GetProperty("method").GetString();
                if (method == "localGuestReady" && LocalGuestOrigin.IsLocalGuest(e.Source) && controller.OnLocalGuestReady())
                {
                    Sync("local_ready");
                    localReady.TrySetResult(true);
                    return;
                }

                if (method == "localGuestFailure")
                {
                    localReady.TrySetResult(false);
                }
            };

            controller.BeginOnline(false);
            Sync("online_navigation");
            // The reserved .invalid top-level domain does not resolve, so this navigation is
            // expected to fail.
            core.Navigate("https://torrinia-offline-smoke.invalid/booth");
            // With no completion within 30 seconds, the result is recorded as Success true with
            // status timeout, so the next step records a failure.
            var online = await Task.WhenAny(onlineDone.Task, Task.Delay(30000)) == onlineDone.Task
                ? onlineDone.Task.Result
                : (Success: true, Status: "timeout");
            Step("online_navigation_failed", !online.Success, new { status = online.Status });
            var fallback = controller.OnOnlineNavigationCompleted(online.Success, online.Status);
            Sync("online_completed");
            // The policy key is navigation_ plus the status, e.g. navigation_HostNameNotResolved,
            // and its delay must be zero.
            Step(
                "hard_network_error_falls_back_immediately",
                fallback == GuestFallback.Immediate && GuestViewPolicy.FallbackDelay("navigation_" + online.Status) == TimeSpan.Zero,
                new { fallback = fallback.ToString(), status = online.Status });
            Step("online_error_never_ready", !controller.KioskReady && web.Visibility != Visibility.Visible);

            // Navigating to LocalGuestOrigin.EntryUri reaches these fixture files only if that URI
            // uses this host name.
            core.SetVirtualHostNameToFolderMapping("guest.cydatro-local.example", fixtureDir, CoreWebView2HostResourceAccessKind.DenyCors);
            controller.BeginLocal();
            Sync("local_navigation");
            core.Navigate(LocalGuestOrigin.EntryUri.AbsoluteUri);
            // Waits for the ready policy timeout plus 5 seconds; a timeout and a localGuestFailure
            // both give false.
            var ready = await Task.WhenAny(localReady.Task, Task.Delay(LocalGuestReadyPolicy.Timeout + TimeSpan.FromSeconds(5))) == localReady.Task
                && localReady.Task.Result;
            Step("local_guest_ready_while_hidden", ready, new { phase = controller.Phase.ToString() });
            Step("webview_visible_after_ready", web.Visibility == Visibility.Visible && controller.KioskReady);

            await Task.Delay(800);
            var (shot, captureError) = await RemoteScreenCapture.CaptureAsync(new ScreenCaptureOwner(), core, TimeSpan.FromSeconds(10), null);
            Step("capture_ok", shot is not null, new { error = captureError });
            if (shot is not null)
            {
                var bitmap = Decode(shot.Jpeg);
                // Samples at 15% and 85% of each dimension, e.g. pixels (96, 60) and (544, 340) in
                // a 640 by 400 capture.
                var topLeft = Sample(bitmap, 0.15, 0.15);
                var bottomRight = Sample(bitmap, 0.85, 0.85);
                Step(
                    "not_white_and_local_booth_pixels",
                    Near(topLeft, (230, 83, 45)) && Near(bottomRight, (230, 83, 45)) && !Near(topLeft, (255, 255, 255)),
                    new
                    {
                        topLeft = new[] { topLeft.Item1, topLeft.Item2, topLeft.Item3 },
                        bottomRight = new[] { bottomRight.Item1, bottomRight.Item2, bottomRight.Item3 }
                    });
            }

            // The previous source has already completed, so the handshake triggered by the reload
            // needs a fresh one.
            localReady = new TaskCompletionSource<bool>();
            core.Reload();
            var readyAgain = await Task.WhenAny(localReady.Task, Task.Delay(LocalGuestReadyPolicy.Timeout + TimeSpan.FromSeconds(5))) == localReady.Task
                && localReady.Task.Result;
            Step("reload_handshake_ready_again", readyAgain && web.Visibility == Visibility.Visible);

            controller.ShowRecovery();
            Sync("recovery");
            Step("recovery_hides_webview", web.Visibility != Visibility.Visible && panel.Visibility == Visibility.Visible);

            // A separate controller checks policy without a browser. A successful online
            // navigation alone must not make it ready or visible, and a ready timeout for its
            // generation must fall back immediately.
            var probe = new GuestViewController();
            var generation = probe.BeginOnline(false);
            probe.OnOnlineNavigationCompleted(true, null);
            Step("online_success_without_handshake_not_ready", !probe.KioskReady && !probe.WebViewVisible);
            Step("online_ready_timeout_goes_local", probe.OnOnlineReadyTimeout(generation) == GuestFallback.Immediate);
            Step("error_page_never_visible", !errorPageWhileVisible && visibleWhileNotReady.Count == 0, new { visibleWhileNotReady });

            trace = controller.Trace.ToList();
            // IndexOf gives -1 for a missing entry. The chain starts from a non-negative index and
            // each later index must be greater, so every prefix must be present and in this order;
            // a missing online_completed makes online_navigation < -1 false.
            int IndexOf(string prefix) => trace.FindIndex(t => t.StartsWith(prefix, StringComparison.Ordinal));
            Step(
                "sequence_native_loading_local_ready_visible",
                IndexOf("native_loading") >= 0
                    && IndexOf("native_loading") < IndexOf("online_navigation")
                    && IndexOf("online_navigation") < IndexOf("online_completed")
                    && IndexOf("online_completed") < IndexOf("local_navigation")
                    && IndexOf("local_navigation") < IndexOf("local_ready")
                    && IndexOf("local_ready") < IndexOf("webview_visible"),
                new { trace });
            Step(
                "guest_text_has_no_error_codes",
                GuestNoticeText.All().All(t => !t.Contains("ERR_", StringComparison.Ordinal)
                    && !t.Contains("Edge", StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception ex)
        {
            Step("exception", false, new { type = ex.GetType().Name, message = ex.Message });
        }

        // The report is written after the try, so it exists even when an exception ended the
        // checks early.
        File.WriteAllText(reportPath, JsonSerializer.Serialize(new { failure, steps }, new JsonSerializerOptions { WriteIndented = true }));
        // Errors while closing are ignored so shutdown still runs with the right exit code.
        try
        {
            window.Close();
        }
        catch
        {
        }

        app.Shutdown(failure is not null ? 1 : 0);
    }

    /// <summary>
    /// Converts to Bgra32 when needed so Sample can rely on four bytes per pixel.
    /// </summary>
    private static BitmapSource Decode(byte[] jpeg)
    {
        using var stream = new MemoryStream(jpeg);
        BitmapSource frame = new JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        return frame.Format == PixelFormats.Bgra32
            ? frame
            : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
    }

    /// <summary>
    /// Copies one pixel with stride 4 and reorders its B, G, R bytes into an (R, G, B) tuple. The
    /// coordinates are truncated to whole pixels.
    /// </summary>
    private static (byte, byte, byte) Sample(BitmapSource bmp, double fx, double fy)
    {
        var pixel = new byte[4];
        bmp.CopyPixels(new Int32Rect((int)(bmp.PixelWidth * fx), (int)(bmp.PixelHeight * fy), 1, 1), pixel, 4, 0);
        return (pixel[2], pixel[1], pixel[0]);
    }

    /// <summary>
    /// Tolerates 40 per channel because JPEG is lossy; e.g. (225, 90, 50) is near (230, 83, 45).
    /// </summary>
    private static bool Near((byte, byte, byte) got, (int, int, int) want)
        => Math.Abs(got.Item1 - want.Item1) <= 40
            && Math.Abs(got.Item2 - want.Item2) <= 40
            && Math.Abs(got.Item3 - want.Item3) <= 40;
}
