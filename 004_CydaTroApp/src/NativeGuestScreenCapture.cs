/*
 * Renders a visible WPF element to a JPEG through a shared capture owner and returns either a shot
 * or a reason code. It returns early when the element has no size or the owner is busy. The
 * drawing runs inside the owner's RunAsync with the given timeout.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CydaTro.Core.Screenshots;
using static CydaTro.App.RemoteScreenCapture;

namespace CydaTro.App;

internal static class NativeGuestScreenCapture {
    internal static async Task<(Shot? shot, string? reason)> CaptureAsync(ScreenCaptureOwner owner, FrameworkElement guest, TimeSpan timeout, Action<string> log) {
        if(!guest.IsVisible || guest.ActualWidth < 1 || guest.ActualHeight < 1)
            return (null, "target_not_ready");
        if(!owner.TryAcquire()) return (null, "capture_busy");
        var outcome = await owner.RunAsync(stream => {
            guest.UpdateLayout();
            // Caps the longer side at 1920 pixels: 3840x2160 scales by 0.5 to 1920x1080, and each
            // side is at least 1 pixel.
            var scale = Math.Min(1d, 1920d / Math.Max(guest.ActualWidth, guest.ActualHeight));
            var pixelWidth = Math.Max(1, (int)Math.Round(guest.ActualWidth * scale));
            var pixelHeight = Math.Max(1, (int)Math.Round(guest.ActualHeight * scale));
            var drawing = new DrawingVisual();
            using(var context = drawing.RenderOpen()) {
                # pragma warning disable CA1416
                // The absolute viewbox maps the element's whole area onto the pixel rectangle, so
                // the scaling happens while drawing.
                context.DrawRectangle(new VisualBrush(guest) {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, 0, guest.ActualWidth, guest.ActualHeight), Stretch = Stretch.Fill
                }, null, new Rect(0, 0, pixelWidth, pixelHeight));
                # pragma warning restore CA1416
            }
            // At 96 DPI, device-independent units equal pixels.
            var rendered = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(drawing);
            # pragma warning disable CA1416
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            # pragma warning restore CA1416
            encoder.Frames.Add(BitmapFrame.Create(rendered));
            encoder.Save(stream);
            return Task.CompletedTask;
        }, timeout, log);
        if(outcome.Bytes is null) return (null, outcome.Reason ?? "capture_failed");
        // Output over 3 MiB is rejected.
        if(outcome.Bytes.Length > 3 * 1024 * 1024) return (null, "capture_too_large");
        // The size is read back from the JPEG itself; an unreadable header gives capture_failed.
        return JpegInfo.TryReadSize(outcome.Bytes, out var width, out var height)
            ? (new Shot(outcome.Bytes, width, height), null) : (null, "capture_failed");
    }
}
