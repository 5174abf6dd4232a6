using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CydaTro.Core.Motion;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

/// <summary>Capture helpers of the native session: paths, countdown, stills with retries and motion frames.</summary>
public partial class BoothWindow
{
    /// <summary>Motion frames are kept at most this wide; the GIF renderer scales from there.</summary>
    private const int MotionMaxWidth = 1080;

    /// <summary>A fresh, unique JPEG path in the captures folder.</summary>
    private static string CreateCapturePath()
    {
        Directory.CreateDirectory(AppPaths.CapturesDirectory);
        return Path.Combine(AppPaths.CapturesDirectory,
            $"capture-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.jpg");
    }

    /// <summary>The configured countdown in whole seconds (3 without experience settings, never negative).</summary>
    private int GetCountdownSeconds() => Math.Max(0, _config.Experience?.Session.CountdownSeconds ?? 3);

    /// <summary>
    /// Takes one still into <paramref name="path"/>, retrying up to three times while the camera
    /// has no usable frame yet. Returns the path of the written file; the last refusal is thrown.
    /// </summary>
    private async Task<string> CaptureWhenReadyWithRetriesAsync(string path, bool mirror, int rotation, CancellationToken ct)
    {
        if (_nativeSmokeCamera is { } smokeCamera) return await smokeCamera(path, ct);
        string? reason = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            var result = await CaptureSessionPhotoAsync(path, attempt, ct, null, true);
            if (result.Success && result.FilePath is { } written) return written;
            reason = result.Message;
            await Task.Delay(TimeSpan.FromMilliseconds(400 * attempt), ct);
        }
        throw new IOException(reason ?? "capture_failed");
    }

    /// <summary>
    /// Records raw webcam frames for a motion take. A zero interval records in the measured
    /// slow-motion mode; otherwise one frame is kept every <paramref name="intervalMs"/>. Mirroring
    /// and rotation are left to the GIF renderer.
    /// </summary>
    private async Task<MotionRecording> CaptureMotionFramesAsync(int frames, double intervalMs, double seconds, CancellationToken ct)
    {
        if (_nativeSmokeMotion is { } smokeMotion) return await smokeMotion(frames, (int)Math.Round(seconds), ct);
        var owner = _nativeSession;
        var config = _config;
        bool OwnerCurrent() => ReferenceEquals(owner, _nativeSession) && ReferenceEquals(config, _config);
        // The take may run a few seconds over its nominal length before it ends with what arrived.
        var timeout = TimeSpan.FromSeconds(seconds + 5);
        if (intervalMs <= 0)
            return await _cameraService.RecordSlomoAsync(frames, MotionMaxWidth, 0, false, timeout, OwnerCurrent, ct);
        var (width, height) = _cameraService.VideoSize(MotionMaxWidth, 0);
        if (width <= 0 || height <= 0) throw new InvalidOperationException("camera_no_frame");
        var list = new List<MotionFrame>();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var interval = TimeSpan.FromMilliseconds(intervalMs);
        var next = TimeSpan.Zero;
        long sequence = 0;
        var clock = Stopwatch.StartNew();
        using (_cameraService.StartVideoTap(width, height, 0, false, clock, (bgra, ticks) =>
               {
                   var at = TimeSpan.FromTicks(ticks);
                   lock (list)
                   {
                       if (list.Count >= frames || at < next) return;
                       list.Add(new MotionFrame(++sequence, at, bgra, width, height));
                       next = at + interval;
                       if (list.Count >= frames) done.TrySetResult();
                   }
               }))
        {
            try { await done.Task.WaitAsync(timeout, ct); }
            catch (TimeoutException) { }
        }
        if (!OwnerCurrent()) throw new InvalidOperationException("camera_owner_changed");
        MotionFrame[] taken;
        lock (list) taken = list.ToArray();
        double? fps = taken.Length >= 2 && taken[^1].Timestamp > taken[0].Timestamp
            ? (taken.Length - 1) / (taken[^1].Timestamp - taken[0].Timestamp).TotalSeconds : null;
        return new MotionRecording(taken, fps, width, height, "uvc");
    }

    /// <summary>Renders the whole window into a PNG at <paramref name="path"/> and returns its BGRA pixels.</summary>
    private async Task<SmokePixels> Render(string path)
    {
        UpdateLayout();
        // Yielding at Render priority lets pending layout and drawing finish first.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        var width = (int)Math.Max(1, BoothRoot.ActualWidth);
        var height = (int)Math.Max(1, BoothRoot.ActualHeight);
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(BoothRoot);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using (var stream = File.Create(path)) png.Save(stream);
        var pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        return new SmokePixels(pixels, width, height);
    }
}
