/*
 * Drives a real WindowsCameraService from its first preview frame through slomo preparation and
 * recording. After each phase it checks that photo mode comes back with its original dimensions,
 * including after a cancelled preparation and after a refused change of owner. Step throws on the
 * first failed check, so the remaining checks are skipped and the exit code stays 1. The finally
 * block always writes a JSON report with the steps, the failure text and the camera index, then
 * closes the window and shuts the application down.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CydaTro.Hardware.Camera;

namespace CydaTro.App;

/// <summary>Real-camera SlomoMode lifecycle test.</summary>
internal static class SlomoCameraSmoke
{
    internal static async Task RunAsync(App app, string report, int configuredIndex)
    {
        var status = new TextBlock { Text = "Camera wordt gecontroleerd", FontSize = 24 };
        var window = new Window { Title = "TORRINIA cameracontrole", Content = status,
            Width = 800, Height = 600 };
        app.MainWindow = window;
        window.Show();
        var steps = new List<object>();
        var exit = 1;
        string? failure = null;
        // Every awaited camera call and the first-frame wait share this 3-minute limit.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        await using var camera = new WindowsCameraService();
        try
        {
            CameraPreviewFrame? latest = null;
            // The callback keeps only the newest frame. The loop polls every 20 ms until the first
            // frame arrives.
            await camera.StartPreviewAsync(configuredIndex, f => latest = f, cts.Token);
            while (latest is null) await Task.Delay(20, cts.Token);
            // The photo mode is saved before any slomo work, as the reference every later restore
            // check compares against.
            var photo = camera.ModeSelection?.Mode ?? throw new IOException("photo_mode_unverified");
            var generation = camera.FrameGeneration;
            // The delegate is consulted while preparing. Here it always returns true, and a later
            // check flips it to false to force a refusal.
            var prepared = await camera.PrepareSlomoAsync(() => true, cts.Token);
            // The measurement must show at least 50 fps held for at least 2 seconds.
            Step("slomo_windows_fresh_stable_before_payment",
                prepared.Available && prepared.MeasuredFps >= 50 && prepared.MeasurementSeconds >= 2,
                prepared);
            Step("slomo_windows_same_camera_owner", camera.ActiveCameraIndex == configuredIndex
                && camera.FrameGeneration > generation);
            var recording = await camera.RecordSlomoAsync(
                96, 640, 0, false, TimeSpan.FromSeconds(6), () => true, cts.Token);
            // The recording passes only with distinct frames, at least 90 of them, captured at 50
            // fps or more.
            Step("slomo_windows_real_capture_50", recording.Distinct && recording.Frames.Count >= 90
                && recording.CapturedFps >= 50,
                new { recording.CapturedFps, recording.SourceWidth, recording.SourceHeight, recording.Frames.Count });
            // The still is saved beside the report, for example "r.json" becomes
            // "r.json.photo.jpg". Later captures overwrite the same file.
            var image = report + ".photo.jpg";
            var still = await camera.CaptureLatestFrameAsync(image, cts.Token);
            Step("slomo_windows_photo_mode_restored",
                still.Success && still.Width == photo.Width && still.Height == photo.Height, still);
            using (var stream = File.OpenRead(image))
            {
                var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
                    stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
                // The stride rounds bits up to whole bytes. For example, 1920 px × 24 bpp = 46080
                // bits = 5760 bytes. Reading the bottom row means the file's pixel data must be
                // readable to its last row.
                var stride = (frame.PixelWidth * frame.Format.BitsPerPixel + 7) / 8;
                frame.CopyPixels(new System.Windows.Int32Rect(0, frame.PixelHeight - 1,
                    frame.PixelWidth, 1), new byte[stride], stride, 0);
                Step("slomo_windows_restored_photo_pixels",
                    frame.PixelWidth == photo.Width && frame.PixelHeight == photo.Height);
            }
            // A 300 ms token is expected to cancel the preparation. The camera must then still
            // return photo-width stills.
            using (var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300)))
            {
                var cancelled = false;
                try { await camera.PrepareSlomoAsync(() => true, cancel.Token); }
                catch (OperationCanceledException) { cancelled = true; }
                Step("slomo_windows_cancel_restores_photo", cancelled
                    && (await camera.CaptureLatestFrameAsync(image, cts.Token)).Width == photo.Width);
            }
            // The closure reads current while preparation runs. Setting it to false after 300 ms
            // must make the awaited task throw, and any exception counts as a refusal.
            var current = true;
            var changed = camera.PrepareSlomoAsync(() => current, cts.Token);
            await Task.Delay(300, cts.Token);
            current = false;
            var refused = false;
            try { await changed; }
            catch { refused = true; }
            Step("slomo_windows_changed_owner_refused", refused);
            await camera.RestorePhotoModeAsync(cts.Token);
            Step("slomo_windows_one_owner_after_restore",
                camera.ActiveCameraIndex == configuredIndex
                && (await camera.CaptureLatestFrameAsync(image, cts.Token)).Width == photo.Width);
            // This line is reached only if every Step passed, because Step throws otherwise.
            exit = 0;
        }
        catch (Exception exception)
        {
            failure = exception.ToString();
            status.Text = "Cameracontrole niet geslaagd";
        }
        finally
        {
            // GetDirectoryName returns null for a root path, in which case the current directory
            // is used.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(report)) ?? ".");
            await File.WriteAllTextAsync(report, JsonSerializer.Serialize(new {
                Steps = steps, Failure = failure,
                ConfiguredIndex = configuredIndex, NoPaymentContact = true,
            }, new JsonSerializerOptions { WriteIndented = true }));
            window.Close();
            app.Shutdown(exit);
        }

        // Records the step and then throws, so the outer catch stores the exception text, which
        // names the failing step.
        void Step(string name, bool ok, object? detail = null)
        {
            steps.Add(new { Name = name, Ok = ok, Detail = detail });
            if (!ok) throw new IOException(name);
        }
    }
}
