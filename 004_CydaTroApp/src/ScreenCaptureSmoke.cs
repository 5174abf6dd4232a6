/*
 * Runs a smoke test that renders a fixed 2×2 grid of red, green, blue and yellow quadrants in a
 * borderless WebView2 window and captures it through RemoteScreenCapture with a
 * ScreenCaptureOwner. It decodes the JPEG, checks the pixel size against the control's DPI-scaled
 * size, and samples each quadrant. Then it swaps the page for solid magenta and captures again, to
 * show the capture reflects current content and that the owner was released. Last, it checks three
 * ScreenCapturePolicy refusals. Each check is appended to a step list, and the JSON report and the
 * application exit code both depend on whether any step failed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using CydaTro.Core.Screenshots;

namespace CydaTro.App;

/// <summary>WPF smoke: deterministic four-colour WebView2 capture and three owner refusals.</summary>
internal static class ScreenCaptureSmoke
{
    private const string Html = "<!doctype html><html><head><style>\r\n" +
        "html,body{margin:0;height:100%;overflow:hidden}\r\n" +
        "#g{display:grid;grid-template-columns:1fr 1fr;grid-template-rows:1fr 1fr;height:100vh}\r\n" +
        "</style></head><body><div id=\"g\">\r\n" +
        "<div style=\"background:#ff0000\"></div><div style=\"background:#00ff00\"></div>\r\n" +
        "<div style=\"background:#0000ff\"></div><div style=\"background:#ffff00\"></div>\r\n" +
        "</div></body></html>";

    internal static async void Run(Application app, string reportPath)
    {
        var steps = new List<object>();
        string? failure = null;
        // Records every check but never throws, so later checks still run. Only the name of the
        // first failing step is kept in failure.
        void Step(string name, bool ok, object? detail = null)
        {
            steps.Add(new { Name = name, Ok = ok, Detail = detail });
            if (!ok && failure is null) failure = name;
        }

        var window = new Window { Width = 640, Height = 400, WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize, Left = 40, Top = 40, Title = "TORRINIA screen capture smoke" };
        var grid = new Grid();
        var web = new WebView2();
        grid.Children.Add(web);
        window.Content = grid;

        try
        {
            window.Show();
            // The user data folder is named after the process id, so runs in separate processes
            // get separate WebView2 profiles.
            var environment = await CoreWebView2Environment.CreateAsync(null!, Path.Combine(
                Path.GetTempPath(), "torrinia-capture-smoke-" + Environment.ProcessId), null!);
            await web.EnsureCoreWebView2Async(environment);
            var loaded = new TaskCompletionSource<bool>();
            // The handler is attached before NavigateToString so the completion cannot be missed.
            // TrySetResult ignores any later completion.
            web.CoreWebView2.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            web.CoreWebView2.NavigateToString(Html);
            // Caps the wait at 20 seconds. If the delay wins, the step fails but the run
            // continues. Result is read only when the load task won, so it never blocks.
            var completed = await Task.WhenAny(loaded.Task, Task.Delay(20000));
            Step("webview_rendered", completed == loaded.Task && loaded.Task.Result);
            // A fixed 800 ms pause before capturing the freshly rendered page.
            await Task.Delay(800);

            var owner = new ScreenCaptureOwner();
            var (first, firstError) = await RemoteScreenCapture.CaptureAsync(owner, web.CoreWebView2,
                TimeSpan.FromSeconds(10));
            Step("first_capture_ok", first is not null, new { error = firstError });
            if (first is not null)
            {
                // The expected bitmap size is the control's DIP size times the DPI scale, rounded.
                // For example, 640 DIP at scale 1.25 gives 800 px, and the capture may differ by
                // up to 2 px.
                var dpi = VisualTreeHelper.GetDpi(web);
                var expectedWidth = (int)Math.Round(web.ActualWidth * dpi.DpiScaleX);
                var expectedHeight = (int)Math.Round(web.ActualHeight * dpi.DpiScaleY);
                var bitmap = Decode(first.Jpeg);
                Step("decoded_dimensions_match",
                    bitmap.PixelWidth == first.Width && bitmap.PixelHeight == first.Height
                    && Math.Abs(first.Width - expectedWidth) <= 2
                    && Math.Abs(first.Height - expectedHeight) <= 2,
                    new { first.Width, first.Height, expectedWidth, expectedHeight, first.Jpeg.Length });
                // Sampling at the quarter points hits the centre of each quadrant, well away from
                // the colour borders where JPEG blurring occurs.
                foreach (var (name, rgb, expected) in new[]
                {
                    ("top_left_red", Sample(bitmap, .25, .25), (255, 0, 0)),
                    ("top_right_green", Sample(bitmap, .75, .25), (0, 255, 0)),
                    ("bottom_left_blue", Sample(bitmap, .25, .75), (0, 0, 255)),
                    ("bottom_right_yellow", Sample(bitmap, .75, .75), (255, 255, 0)),
                })
                    Step(name, Near(rgb, expected), new { got = new[] { rgb.R, rgb.G, rgb.B } });
            }

            // Replacing innerHTML does not navigate, so the page changes without another
            // NavigationCompleted to wait for.
            await web.CoreWebView2.ExecuteScriptAsync("document.body.innerHTML='<div style=\"background:#ff00ff;height:100vh\"></div>'");
            await Task.Delay(800);
            var (second, secondError) = await RemoteScreenCapture.CaptureAsync(owner, web.CoreWebView2,
                TimeSpan.FromSeconds(10));
            // The owner must not still report busy once the first capture has returned.
            Step("owner_released_after_capture", !owner.IsBusy);
            Step("second_capture_ok", second is not null, new { error = secondError });
            if (second is not null)
            {
                var bitmap = Decode(second.Jpeg);
                // The inset point sat in the red quadrant before. If it reads magenta, the second
                // capture shows the new page and not a stale frame.
                var center = Sample(bitmap, .5, .5);
                var inset = Sample(bitmap, .25, .25);
                Step("current_content_not_stale_magenta",
                    Near(center, (255, 0, 255)) && Near(inset, (255, 0, 255)),
                    new { got = new[] { center.R, center.G, center.B } });
            }

            // Both of these states are expected to give the same refusal code.
            var busy = new ScreenCaptureState(true, true, false, false, true);
            Step("service_view_refused",
                ScreenCapturePolicy.Refusal(busy) == "native_service_view_open");
            var pin = new ScreenCaptureState(true, false, true, false, true);
            Step("pin_prompt_refused",
                ScreenCapturePolicy.Refusal(pin) == "native_service_view_open");
            // Hides the control and pauses 200 ms, then passes the live IsVisible value into the
            // state, so the refusal follows the control's actual visibility.
            web.Visibility = Visibility.Hidden;
            await Task.Delay(200);
            var hidden = new ScreenCaptureState(true, false, false, false, web.IsVisible);
            Step("hidden_target_refused", ScreenCapturePolicy.Refusal(hidden) == "target_hidden");
        }
        catch (Exception exception)
        {
            // An exception becomes a failing step. If nothing failed earlier, failure reads
            // "exception".
            Step("exception", false, new { exception.GetType().Name, exception.Message });
        }
        File.WriteAllText(reportPath, System.Text.Json.JsonSerializer.Serialize(
            new { failure, steps }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // A failed Close is ignored so Shutdown still runs. The exit code is 0 only when no step
        // failed.
        try { window.Close(); } catch { }
        app.Shutdown(failure is null ? 0 : 1);
    }

    /// <summary>
    /// OnLoad copies the pixels during decoding, so the frame stays usable after the stream is
    /// disposed. Converting to Bgra32 gives Sample a fixed byte order.
    /// </summary>
    private static BitmapSource Decode(byte[] jpeg)
    {
        using var stream = new MemoryStream(jpeg);
        var frame = new JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames[0];
        return frame.Format == PixelFormats.Bgra32 ? frame : new FormatConvertedBitmap(
            frame, PixelFormats.Bgra32, null, 0);
    }

    /// <summary>
    /// The fractions are truncated to a pixel, for example 800 × 0.75 = 600. A single pixel is read
    /// in BGRA order, so index 2 is red.
    /// </summary>
    private static (byte R, byte G, byte B) Sample(BitmapSource bitmap, double fx, double fy)
    {
        var x = (int)(bitmap.PixelWidth * fx);
        var y = (int)(bitmap.PixelHeight * fy);
        var bgra = new byte[4];
        bitmap.CopyPixels(new Int32Rect(x, y, 1, 1), bgra, 4, 0);
        return (bgra[2], bgra[1], bgra[0]);
    }

    /// <summary>
    /// Each channel may differ by up to 40 inclusive. For example, (230, 12, 8) still matches (255,
    /// 0, 0).
    /// </summary>
    private static bool Near((byte R, byte G, byte B) got, (int R, int G, int B) want) =>
        Math.Abs(got.R - want.R) <= 40 && Math.Abs(got.G - want.G) <= 40
        && Math.Abs(got.B - want.B) <= 40;
}
