using Microsoft.Web.WebView2.Core;
using CydaTro.Core.Screenshots;

namespace CydaTro.App;

/// <summary>
/// Thin adapter between the cloud command system and the booth window.
/// WebView2 owns its preview encoder.
/// </summary>
internal static class RemoteScreenCapture
{
    /// <param name="web">CoreWebView2 of the booth WebView2. Null before the
    /// webview is ready.</param>
    internal static async Task<(Shot? Shot, string? Error)> CaptureAsync(
        ScreenCaptureOwner owner, CoreWebView2? web, TimeSpan timeout,
        Action<string>? log = null)
    {
        // Returns before acquiring the owner, so nothing needs releasing on this path.
        if (web is null) return (null, "target_not_ready");
        // A second capture is rejected at once rather than waiting.
        if (!owner.TryAcquire()) return (null, "capture_busy");
        var outcome = await owner.RunAsync(
            stream => web.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, stream),
            timeout, log);
        var output = outcome.Bytes;
        if (output is null) return (null, outcome.Reason ?? "capture_failed");
        // 3 * 1024 * 1024 = 3,145,728 bytes; larger previews are dropped rather than sent.
        if (output.Length > 3 * 1024 * 1024) return (null, "capture_too_large");
        if (!JpegInfo.TryReadSize(output, out var width, out var height)) return (null, "capture_failed");
        return (new Shot(output, width, height), null);
    }
    internal sealed record Shot(byte[] Jpeg, int Width, int Height);
}
