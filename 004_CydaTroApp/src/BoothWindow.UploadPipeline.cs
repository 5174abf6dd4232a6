/*
 * Builds the media upload pipeline on first use, tears the booth down when the window closes,
 * generates test video and audio for the testimonial recorder, and writes a cropped JPEG beside a
 * captured photo. EnsureUploadPipelineAsync creates the database, outbox, handoff store,
 * credentials and signed HTTP transport once. It caches them in window fields, and later calls
 * return those fields directly. SmokeTestimonialSources runs background loops that push frames and
 * PCM, each stamped with ticks from the caller's Stopwatch. CameraDerived.Write hashes the
 * original before and after producing the derived image, so a file that changes meanwhile yields
 * derived_failed.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CydaTro.Core.Media;
using CydaTro.Core.Runtime;
using CydaTro.Hardware.Media;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    private async Task<(OutboxStore Outbox, MediaHandoffStore Handoff, MediaUploadWorker Worker)> EnsureUploadPipelineAsync()
    {
        // The fast path skips the semaphore once a worker exists. The second check inside the lock
        // catches a caller that finished building the pipeline while this one was waiting.
        if (_uploadWorker != null)
        {
            return (_uploadOutbox, _handoff, _uploadWorker);
        }

        await _uploadInit.WaitAsync();
        try
        {
            if (_uploadWorker != null)
            {
                return (_uploadOutbox, _handoff, _uploadWorker);
            }

            var db = new LocalDatabase(null);
            await db.InitializeAsync(default);
            var outbox = new OutboxStore(db);
            await outbox.InitializeAsync(default);
            var handoff = new MediaHandoffStore(outbox, null);
            handoff.CleanupPartials();
            var identity = new DeviceIdentityService(db, AppPaths.DevicePrivateKeyPath, null);
            var credentials = new DeviceCredentialService(db, identity);
            var http = new HttpClient { BaseAddress = CloudApiBase.Resolve() };
            var transport = new CydaTroMediaApiClient(
                http,
                ct => LoadDeviceKeyAsync(credentials, ct),
                new DeviceRequestSigner(AppPaths.DevicePrivateKeyPath, null));
            // The unlocked check keys on _uploadWorker, so that field is assigned last, after
            // outbox and handoff are stored.
            _uploadOutbox = outbox;
            _handoff = handoff;
            // Log lines come out as "[tag]: message". Both delegates capture this call's db,
            // transport, credentials and HttpClient, so every item shares the instances built
            // here.
            var worker = new MediaUploadWorker(outbox, transport, null, (tag, message) => AppendRuntimeLog($"[{tag}]: " + message), null)
            {
                ReconcileRemoteAsync = (item, ct) => ReconcileRemoteItemAsync(item, outbox, db, transport, ct),
                TransportForItem = item => CreateOwnerBoundTransport(item, credentials, db, http)
            };
            _uploadWorker = worker;
            return (outbox, handoff, worker);
        }
        finally
        {
            _uploadInit.Release();
        }
    }

    /// <summary>
    /// Exceptions from the awaited steps are swallowed, so one failing subsystem does not stop the
    /// rest from being torn down. The local runtime stop starts first and runs while the
    /// synchronous disposals proceed. _remoteCommandLifetime is cancelled at the start but disposed
    /// only at the end, after everything that might still hold its token.
    /// </summary>
    private async void ShutdownOnClose()
    {
        _remoteCommandLifetime.Cancel();
        var stopRuntime = StopLocalRuntimeAsync();
        _ci2Watchdog?.Dispose();
        _payterTimer?.Dispose();
        _localInput?.Dispose();
        ((IDisposable)_nayaxBridge)?.Dispose();
        _guestChoiceCancellation?.Cancel();
        _guestChoices.Cancel();
        EndVirtualSession();
        StopNativeStartVideo();
        try
        {
            await stopRuntime;
        }
        catch
        {
        }

        try
        {
            await DisposeLightingAsync();
        }
        catch
        {
        }

        StopOpenRgbSupervision();
        try
        {
            _dslrAdapter?.Shutdown();
        }
        catch
        {
        }

        _remoteCommandService?.Dispose();
        try
        {
            await _cameraService.DisposeAsync();
        }
        catch
        {
        }

        _remoteCommandLifetime.Dispose();
    }

    /// <summary>
    /// These declarations are shaped for Win32 interop (EnumWindowsProc, RAWINPUTDEVICE,
    /// RAWINPUTDEVICELIST, RECT). C# structs default to sequential layout, so field order and types
    /// define the native layout and must not be reordered.
    /// </summary>
    private delegate bool EnumWindowsProcKs(nint hwnd, nint lParam);

    private struct RawInputDevice
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public nint Target;
    }

    private struct RawInputDeviceList
    {
        public nint Device;
        public uint Type;
    }

    private struct RectKs
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

/// <summary>Answers testimonial requests with generated media at the given
/// resolution: 32-bit frames of a flat colour that changes every frame with a moving
/// white band, ticking at the given frame rate, and a sine tone. Used by the smoke
/// setting, so the recording pipeline runs with real samples while nobody is in
/// front of the camera.</summary>
internal sealed class SmokeTestimonialSources : ITestimonialSources
{
    private readonly int _fps;
    private readonly double _toneHz;
    /// <summary>
    /// This holds only the most recent StartAudio source, and StopAudio cancels just that one.
    /// </summary>
    private CancellationTokenSource _audio;

    public SmokeTestimonialSources(int width, int height, int fps, int sampleRate, int channels, double toneHz)
    {
        this.Width = width;
        this.Height = height;
        _fps = fps;
        this.SampleRate = sampleRate;
        this.Channels = channels;
        _toneHz = toneHz;
    }

    public int Width { get; }

    public int Height { get; }

    public int SampleRate { get; }

    public int Channels { get; }

    public string AudioName => "smoke-sine";

    /// <summary>
    /// Disposing the returned object cancels the loop. The loop checks for cancellation before
    /// building each frame and while waiting between frames.
    /// </summary>
    public IDisposable StartVideo(Stopwatch clock, Action<byte[], long> onFrame)
    {
        var cts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            var n = 0;
            while (!cts.IsCancellationRequested)
            {
                // A colour that changes every frame plus a moving band — an encoder fed
                // the same picture repeatedly can look like a frozen preview.
                var frame = new byte[Width * Height * 4];
                var first = (byte)(n * 37 % 256);
                // Because % binds tighter than -, n*23%256 is taken first, which keeps the result
                // in 0..255. For example, with n=3 the colours are first=111, second=186,
                // third=33.
                var second = (byte)(255 - n * 23 % 256);
                var third = (byte)(n * 11 % 256);
                // The band moves 7 pixels per frame and wraps at Width. For Width 640 at n=3, it
                // covers x where |x-21| < 64, so x runs from 0 to 84.
                var bandX = (n * 7) % Width;
                for (var y = 0; y < Height; y++)
                {
                    for (var x = 0; x < Width; x++)
                    {
                        // Each pixel is 4 bytes. The bytes at offsets 0..2 take third, second and
                        // first, and alpha is always opaque.
                        var o = (y * Width + x) * 4;
                        var inBand = Math.Abs(x - bandX) < Width / 10;
                        frame[o] = inBand ? (byte)255 : third;
                        frame[o + 1] = inBand ? (byte)255 : second;
                        frame[o + 2] = inBand ? (byte)255 : first;
                        frame[o + 3] = 255;
                    }
                }

                // A new buffer is allocated each iteration, so the receiver may keep the array.
                // The timestamp comes from the shared clock rather than the frame count.
                onFrame(frame, clock.Elapsed.Ticks);
                n++;
                try
                {
                    // The integer division rounds down, so 30 fps waits 33 ms. Building the frame
                    // also takes time, so the real rate drifts, which is why timestamps come from
                    // the clock.
                    await Task.Delay(1000 / _fps, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        });
        return new Cancel(cts);
    }

    /// <summary>
    /// Samples are paced against the clock instead of the delay. Every 10 ms the loop emits chunks
    /// until the samples sent pass the samples owed since origin, so audio stays one chunk ahead
    /// and recovers after a late wake-up.
    /// </summary>
    public void StartAudio(Stopwatch clock, Action<short[], long> onPcm)
    {
        _audio = new CancellationTokenSource();
        var ct = _audio.Token;
        var origin = clock.Elapsed.Ticks;
        _ = Task.Run(async () =>
        {
            long sent = 0;
            while (!ct.IsCancellationRequested)
            {
                // Multiplying before dividing keeps precision. For example, at 48000 Hz and 0.5 s
                // elapsed, 5,000,000 ticks * 48000 / 10,000,000 gives 24000 samples owed.
                var owed = (clock.Elapsed.Ticks - origin) * SampleRate / TimeSpan.TicksPerSecond;
                while (sent <= owed && !ct.IsCancellationRequested)
                {
                    var pcm = PcmAnalysis.Sine(SampleRate, Channels, 0.02, _toneHz, 0.4, sent);
                    // The timestamp is derived from the sample count, not read from the clock, so
                    // chunks are evenly spaced. sent=24000 at 48000 Hz maps to origin + 5,000,000
                    // ticks.
                    onPcm(pcm, origin + sent * TimeSpan.TicksPerSecond / SampleRate);
                    // pcm.Length / Channels is the per-channel sample count of the interleaved
                    // chunk.
                    sent += pcm.Length / Channels;
                }

                try
                {
                    await Task.Delay(10, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        });
    }

    public void StopAudio() => _audio?.Cancel();

    private sealed class Cancel : IDisposable
    {
        private readonly CancellationTokenSource _cts;

        public Cancel(CancellationTokenSource cts) => _cts = cts;

        public void Dispose() => _cts.Cancel();
    }
}

public static class CameraDerived
{
    public sealed record Result(string Outcome, string Path, int Width, int Height);

    /// <summary>
    /// The names come from the original's stem, so photo.jpg gives photo.derived.jpg and
    /// photo.derived.json in the same directory.
    /// </summary>
    public static Result Write(string originalPath, string originalSha256, int requestedWidth, int requestedHeight)
    {
        var directory = Path.GetDirectoryName(originalPath)!;
        var stem = Path.GetFileNameWithoutExtension(originalPath);
        var path = Path.Combine(directory, stem + ".derived.jpg");
        var metadataPath = Path.Combine(directory, stem + ".derived.json");
        try
        {
            // Hashing before decoding means a file that does not match the expected digest is
            // never processed.
            if (!string.Equals(Sha(originalPath), originalSha256, StringComparison.OrdinalIgnoreCase))
            {
                return new Result("derived_failed", null, 0, 0);
            }

            BitmapFrame source;
            using (var input = new FileStream(originalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // OnLoad decodes the pixels immediately, which lets the input stream close before
                // any scaling happens.
                source = BitmapFrame.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            }

            // The larger ratio gives a cover fit that is then centre-cropped. For example, a
            // 4000x3000 source with a 1080x1920 request gives scale 0.64, a 2560x1920 bitmap,
            // x=740, y=0, and a 1080x1920 crop.
            var scale = Math.Max((double)requestedWidth / source.PixelWidth, (double)requestedHeight / source.PixelHeight);
            var transformed = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            var x = Math.Max(0, (transformed.PixelWidth - requestedWidth) / 2);
            var y = Math.Max(0, (transformed.PixelHeight - requestedHeight) / 2);
            // Min clamps the crop when the scaled bitmap falls short in a dimension. The outcome
            // then becomes derived_size_mismatch rather than a failure.
            var width = Math.Min(requestedWidth, transformed.PixelWidth - x);
            var height = Math.Min(requestedHeight, transformed.PixelHeight - y);
            var cropped = new CroppedBitmap(transformed, new Int32Rect(x, y, width, height));

            // The JPEG is written to a temp file, flushed to disk, then moved over the final path.
            // This way nothing at the final path is ever a partly written JPEG.
            var temp = path + ".tmp";
            var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
            encoder.Frames.Add(BitmapFrame.Create(cropped));
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                encoder.Save(output);
                output.Flush(flushToDisk: true);
            }

            File.Move(temp, path, overwrite: true);
            // The second hash catches an original that changed while the derived image was being
            // made. In that case the derived file is removed rather than left paired with
            // different content.
            if (!string.Equals(Sha(originalPath), originalSha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                return new Result("derived_failed", null, 0, 0);
            }

            // The sidecar records both hashes and the actual crop size. captured_at is the time
            // the sidecar was written.
            var outcome = width == requestedWidth && height == requestedHeight ? "derived_written" : "derived_size_mismatch";
            File.WriteAllText(metadataPath, JsonSerializer.Serialize(new
            {
                original_file_name = Path.GetFileName(originalPath),
                original_sha256 = originalSha256,
                derived_file_name = Path.GetFileName(path),
                derived_sha256 = Sha(path),
                requested_width = requestedWidth,
                requested_height = requestedHeight,
                actual_width = width,
                actual_height = height,
                terminal_outcome = outcome,
                captured_at = DateTimeOffset.UtcNow
            }));
            return new Result(outcome, path, width, height);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException or ArgumentException or FormatException)
        {
            try { File.Delete(path); } catch { }
            return new Result("derived_failed", null, 0, 0);
        }
    }

    /// <summary>
    /// The whole file is streamed through SHA-256 and the digest is returned as lowercase hex.
    /// Callers compare it case-insensitively.
    /// </summary>
    private static string Sha(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file)).ToLowerInvariant();
    }
}
