using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using CydaTro.Core.Cameras;
using CydaTro.Core.Motion;
using CydaTro.Hardware.Media;
using Vortice.MediaFoundation;

namespace CydaTro.Hardware.Camera;

/// <summary>A webcam mode as the driver lists it.</summary>
public sealed record WebcamMode(int Width, int Height, string PixelFormat);

/// <summary>The photo mode chosen at start: the largest listed mode whose decoded frames had its size.</summary>
public sealed record WebcamModeSelection(WebcamMode Mode);

/// <summary>
/// The webcam through a Media Foundation source reader: one device at a time, decoded to BGRA on
/// a reading thread. It feeds the preview (JPEG), video taps for testimonials, stills, and the
/// slow-motion negotiation, which switches the device to a fast mode and back to the photo mode.
/// FrameGeneration counts device sessions: it rises when the device opens and at every mode switch.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsCameraService : ISlomoModeBackend, IAsyncDisposable
{
    /// <summary>A frame older than this no longer counts as fresh.</summary>
    public static readonly TimeSpan FreshAge = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PreviewInterval = TimeSpan.FromMilliseconds(66);

    private sealed record Frame(byte[] Bgra, int Width, int Height, long Sequence, TimeSpan Arrival,
        DateTimeOffset AtUtc, long Generation, bool Photo);

    private sealed record NativeMode(int Index, int Width, int Height, string Format, double Fps);

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly SemaphoreSlim _device = new(1, 1);
    private readonly object _frameGate = new();
    private readonly List<Action<Frame>> _taps = [];
    private TaskCompletionSource<Frame?> _next = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private IMFMediaSource? _source;
    private IMFSourceReader? _reader;
    private Thread? _thread;
    private volatile bool _stop;
    private volatile bool _reading;
    private int _pendingApply;
    private IReadOnlyList<NativeMode> _modes = [];
    private VideoModeRequest? _photo;
    private volatile bool _photoActive;
    private int _outWidth, _outHeight;
    private long _sequence;
    private Frame? _latest;
    private TimeSpan _lastPreview = TimeSpan.MinValue;
    private Action<CameraPreviewFrame>? _onPreview;

    public int? ActiveCameraIndex { get; private set; }
    public WebcamModeSelection? ModeSelection { get; private set; }
    public SlomoModeEvidence? SlomoEvidence { get; private set; }
    public long FrameGeneration => Interlocked.Read(ref _generation);
    private long _generation;

    public bool HasFrame => _latest is not null;
    public bool HasFreshFrame => _latest is { } f && _clock.Elapsed - f.Arrival <= FreshAge;
    public bool HasFreshPhotoFrame => _latest is { Photo: true } f && _clock.Elapsed - f.Arrival <= FreshAge;

    /// <summary>Age of the newest frame taken in the photo mode, or null without one.</summary>
    public TimeSpan? VerifiedPhotoFrameAge(DateTimeOffset now) =>
        _latest is { Photo: true } f ? now - f.AtUtc : null;

    /// <summary>
    /// Opens camera <paramref name="cameraIndex"/> (Media Foundation's order), starts reading and
    /// picks the photo mode. Frames go to <paramref name="onFrame"/> as JPEG, about 15 per second.
    /// </summary>
    public async Task StartPreviewAsync(int cameraIndex, Action<CameraPreviewFrame> onFrame, CancellationToken ct)
    {
        await StopDeviceAsync();
        _onPreview = onFrame;
        await Task.Run(() => Open(cameraIndex), ct);
        ActiveCameraIndex = cameraIndex;
        ModeSelection = await SelectPhotoModeAsync(ct);
    }

    public async Task<SlomoModeEvidence> PrepareSlomoAsync(Func<bool> ownerCurrent, CancellationToken ct)
    {
        // Fast modes only, largest first; the negotiator tries them in this order.
        var candidates = _modes.Where(m => m.Fps >= 50)
            .OrderByDescending(m => m.Width * m.Height).ThenByDescending(m => m.Fps)
            .Select(Request).Distinct().ToList();
        try
        {
            var evidence = await SlomoModeNegotiator.NegotiateAsync(this, candidates, ownerCurrent, ct);
            SlomoEvidence = evidence;
            return evidence;
        }
        finally
        {
            // Measured or refused, cancelled or not: the photo mode comes back.
            await RestoreQuietlyAsync();
        }
    }

    /// <summary>
    /// Records up to <paramref name="frames"/> frames in the measured slow-motion mode, scaled to at
    /// most <paramref name="maxWidth"/> wide, for at most <paramref name="timeout"/>; then the
    /// photo mode is restored.
    /// </summary>
    public async Task<MotionRecording> RecordSlomoAsync(int frames, int maxWidth, int rotation, bool mirror,
        TimeSpan timeout, Func<bool> ownerCurrent, CancellationToken ct)
    {
        var mode = SlomoEvidence is { Available: true, Mode: { } m } ? m
            : throw new InvalidOperationException("slomo_not_prepared");
        var list = new List<MotionFrame>();
        try
        {
            if (!await ApplyAsync(mode, ct)) throw new IOException("slomo_mode_declined");
            var generation = FrameGeneration;
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout);
            try
            {
                while (list.Count < frames)
                {
                    if (!ownerCurrent()) throw new InvalidOperationException("camera_owner_changed");
                    var frame = await NextFrameAsync(limit.Token);
                    if (frame is null) break;
                    if (frame.Generation != generation) continue;
                    var (width, height) = Fit(frame.Width, frame.Height, maxWidth, rotation);
                    list.Add(new MotionFrame(frame.Sequence, frame.Arrival,
                        Transform(frame.Bgra, frame.Width, frame.Height, width, height, rotation, mirror), width, height));
                }
            }
            // The time limit ends the recording with what arrived; the caller's cancel does not.
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        }
        finally
        {
            await RestoreQuietlyAsync();
        }
        double? fps = list.Count >= 2 && list[^1].Timestamp > list[0].Timestamp
            ? (list.Count - 1) / (list[^1].Timestamp - list[0].Timestamp).TotalSeconds : null;
        return new MotionRecording(list, fps, mode.Width, mode.Height, "uvc");
    }

    public async Task RestorePhotoModeAsync(CancellationToken ct)
    {
        var photo = _photo ?? throw new InvalidOperationException("camera_not_started");
        if (!await SlomoModeNegotiator.RestorePhotoAsync(this, photo, () => true, ct))
            throw new IOException("photo_mode_not_restored");
    }

    /// <summary>Saves the newest photo-mode frame as JPEG, waiting up to 3 s for one.</summary>
    public async Task<CameraCaptureResult> CaptureLatestFrameAsync(string path, CancellationToken ct)
    {
        var frame = HasFreshPhotoFrame ? _latest : null;
        if (frame is null)
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(TimeSpan.FromSeconds(3));
            try
            {
                while ((frame = await NextFrameAsync(limit.Token)) is { Photo: false }) { }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { frame = null; }
        }
        if (frame is null) return new CameraCaptureResult(false, null, "camera_no_frame", 0, 0);
        var jpeg = await Task.Run(() => Jpeg(frame.Bgra, frame.Width, frame.Height), ct);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllBytesAsync(path, jpeg, ct);
        return new CameraCaptureResult(true, path, "uvc-video-frame", frame.Width, frame.Height);
    }

    /// <summary>
    /// The size of a video of the current frames at most <paramref name="maxWidth"/> wide, even in
    /// both directions and turned by <paramref name="rotation"/>; (0, 0) without frames.
    /// </summary>
    public (int Width, int Height) VideoSize(int maxWidth, int rotation) =>
        _latest is { } f ? Fit(f.Width, f.Height, maxWidth, rotation) : (0, 0);

    /// <summary>
    /// Hands every new frame, scaled to width x height, turned and mirrored, to
    /// <paramref name="onFrame"/> with its time on <paramref name="clock"/> in 100 ns units, until
    /// the result is disposed.
    /// </summary>
    public IDisposable StartVideoTap(int width, int height, int rotation, bool mirror, Stopwatch clock, Action<byte[], long> onFrame)
    {
        Action<Frame> tap = frame =>
            onFrame(Transform(frame.Bgra, frame.Width, frame.Height, width, height, rotation, mirror), clock.Elapsed.Ticks);
        lock (_taps) _taps.Add(tap);
        return new TapLease(() => { lock (_taps) _taps.Remove(tap); });
    }

    /// <summary>Switches the device to the listed mode that matches size, format and rate.</summary>
    public async Task<bool> ApplyAsync(VideoModeRequest mode, CancellationToken ct)
    {
        var native = _modes.FirstOrDefault(m => m.Width == mode.Width && m.Height == mode.Height
            && m.Format == mode.Format && Math.Abs(m.Fps - mode.Fps) < 1);
        if (native is null || _reader is null) return false;
        await ApplyNativeAsync(native.Index, ct);
        _photoActive = mode == _photo;
        return true;
    }

    public async Task<DecodedModeFrame?> ReadAsync(CancellationToken ct)
    {
        var frame = await NextFrameAsync(ct);
        return frame is null ? null : new DecodedModeFrame(Sequence: frame.Sequence, Arrival: frame.Arrival,
            Width: frame.Width, Height: frame.Height, ContentHash: Convert.ToHexString(SHA256.HashData(frame.Bgra)));
    }

    public async ValueTask DisposeAsync()
    {
        await StopDeviceAsync();
        lock (_taps) _taps.Clear();
    }

    private void Open(int cameraIndex)
    {
        MediaFoundationRuntime.EnsureStarted();
        using var devices = MediaFactory.MFEnumVideoDeviceSources();
        if (cameraIndex < 0 || cameraIndex >= devices.Count) throw new IOException("camera_not_found");
        var source = devices[cameraIndex].ActivateObject<IMFMediaSource>();
        try
        {
            using var attributes = MediaFactory.MFCreateAttributes(1);
            attributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u);
            var reader = MediaFactory.MFCreateSourceReaderFromMediaSource(source, attributes);
            var modes = new List<NativeMode>();
            // The driver's list ends where asking for the next type fails.
            for (var i = 0; ; i++)
            {
                IMFMediaType type;
                try { type = reader.GetNativeMediaType(SourceReaderIndex.FirstVideoStream, i); }
                catch { break; }
                using (type) modes.Add(Describe(i, type));
            }
            using (var current = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream))
            {
                // Until a mode is chosen the driver's own stays, decoded to BGRA.
                var size = current.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                SetBgraOutput(reader, (int)(size >> 32), (int)(size & 0xffffffff));
            }
            _source = source;
            _reader = reader;
            _modes = modes;
        }
        catch
        {
            source.Shutdown();
            source.Dispose();
            throw;
        }
        Interlocked.Increment(ref _generation);
        // A new device session starts with a fresh wait, not the end signal of the last one.
        lock (_frameGate) _next = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _stop = false;
        _reading = true;
        _thread = new Thread(ReadLoop) { IsBackground = true, Name = "TORRINIA webcam" };
        _thread.Start();
    }

    private async Task<WebcamModeSelection?> SelectPhotoModeAsync(CancellationToken ct)
    {
        // The largest modes first; the first whose decoded frames have its size becomes the photo mode.
        foreach (var mode in _modes.OrderByDescending(m => m.Width * m.Height).ThenByDescending(m => m.Fps)
                     .DistinctBy(m => (m.Width, m.Height)).Take(4))
        {
            await ApplyNativeAsync(mode.Index, ct);
            var generation = FrameGeneration;
            if (await WaitSizedFrameAsync(generation, mode.Width, mode.Height, ct))
            {
                _photo = Request(mode);
                _photoActive = true;
                return new WebcamModeSelection(new WebcamMode(mode.Width, mode.Height, mode.Format));
            }
        }
        // None verified: the first listed mode with the size real frames have becomes the photo mode.
        var frame = await NextFrameAsync(ct);
        var fallback = frame is null ? null : _modes.FirstOrDefault(m => m.Width == frame.Width && m.Height == frame.Height);
        if (fallback is not null) await ApplyNativeAsync(fallback.Index, ct);
        _photo = fallback is null ? null : Request(fallback);
        _photoActive = true;
        return null;
    }

    private async Task<bool> WaitSizedFrameAsync(long generation, int width, int height, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            while (await NextFrameAsync(limit.Token) is { } frame)
                if (frame.Generation == generation) return frame.Width == width && frame.Height == height;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        return false;
    }

    private async Task ApplyNativeAsync(int index, CancellationToken ct)
    {
        var reader = _reader ?? throw new InvalidOperationException("camera_not_started");
        // The reading thread steps aside while a switch waits, so the switch is not starved.
        Interlocked.Increment(ref _pendingApply);
        try { await _device.WaitAsync(ct); }
        finally { Interlocked.Decrement(ref _pendingApply); }
        try
        {
            using var native = reader.GetNativeMediaType(SourceReaderIndex.FirstVideoStream, index);
            reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, native);
            var size = native.GetUInt64(MediaTypeAttributeKeys.FrameSize);
            SetBgraOutput(reader, (int)(size >> 32), (int)(size & 0xffffffff));
            _photoActive = false;
            Interlocked.Increment(ref _generation);
        }
        finally { _device.Release(); }
    }

    private void SetBgraOutput(IMFSourceReader reader, int width, int height)
    {
        using var output = MediaFactory.MFCreateMediaType();
        output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
        output.Set(MediaTypeAttributeKeys.FrameSize, MediaFoundationRuntime.Pack((uint)width, (uint)height));
        // A positive stride asks for top-down rows, as Mp4VideoWriter does.
        output.Set(MediaTypeAttributeKeys.DefaultStride, (uint)(width * 4));
        reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, output);
        _outWidth = width;
        _outHeight = height;
    }

    private void ReadLoop()
    {
        var reader = _reader!;
        try
        {
            while (!_stop)
            {
                if (Volatile.Read(ref _pendingApply) > 0) { Thread.Sleep(5); continue; }
                IMFSample? sample;
                SourceReaderFlag flags;
                int width, height;
                long generation;
                bool photo;
                _device.Wait();
                try
                {
                    if (_stop) break;
                    sample = reader.ReadSample(SourceReaderIndex.FirstVideoStream, 0, out _, out flags, out _);
                    (width, height, generation, photo) = (_outWidth, _outHeight, FrameGeneration, _photoActive);
                }
                finally { _device.Release(); }
                if ((flags & SourceReaderFlag.Endofstream) != 0) { sample?.Dispose(); break; }
                if (sample is null) continue;
                byte[] pixels;
                using (sample) pixels = MediaFoundationRuntime.ReadSample(sample);
                // A buffer of another size is from before a mode switch.
                if (width < 2 || height < 2 || pixels.Length != width * height * 4) continue;
                // Rgb32 leaves alpha at 0; the frames are opaque.
                for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
                Publish(new Frame(pixels, width, height, ++_sequence, _clock.Elapsed, DateTimeOffset.UtcNow, generation, photo));
            }
        }
        catch
        {
            // The device went away or failed; readers see the end below.
        }
        finally
        {
            _reading = false;
            TaskCompletionSource<Frame?> last;
            lock (_frameGate) last = _next;
            last.TrySetResult(null);
        }
    }

    private void Publish(Frame frame)
    {
        TaskCompletionSource<Frame?> done;
        lock (_frameGate)
        {
            _latest = frame;
            done = _next;
            _next = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        done.TrySetResult(frame);
        if (_onPreview is { } preview && frame.Arrival - _lastPreview >= PreviewInterval)
        {
            _lastPreview = frame.Arrival;
            try { preview(new CameraPreviewFrame(Jpeg(frame.Bgra, frame.Width, frame.Height), frame.Width, frame.Height, frame.AtUtc) { Generation = frame.Generation }); }
            catch { }
        }
        Action<Frame>[] taps;
        lock (_taps) taps = [.. _taps];
        foreach (var tap in taps)
        {
            try { tap(frame); } catch { }
        }
    }

    private async Task<Frame?> NextFrameAsync(CancellationToken ct)
    {
        Task<Frame?> next;
        lock (_frameGate) next = _next.Task;
        if (!_reading && !next.IsCompleted) return null;
        return await next.WaitAsync(ct);
    }

    private async Task RestoreQuietlyAsync()
    {
        if (_photo is null || _reader is null) return;
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try { await SlomoModeNegotiator.RestorePhotoAsync(this, _photo, () => true, limit.Token); }
        catch { }
    }

    private async Task StopDeviceAsync()
    {
        _stop = true;
        var thread = _thread;
        if (thread is not null)
        {
            await Task.Run(() =>
            {
                if (thread.Join(TimeSpan.FromSeconds(2))) return;
                // The thread still waits in ReadSample: shutting the source down ends that read.
                try { _source?.Shutdown(); } catch { }
                thread.Join(TimeSpan.FromSeconds(3));
            });
        }
        _thread = null;
        try { _reader?.Dispose(); } catch { }
        try { _source?.Shutdown(); _source?.Dispose(); } catch { }
        _reader = null;
        _source = null;
        _latest = null;
        _modes = [];
        ActiveCameraIndex = null;
        ModeSelection = null;
    }

    private static VideoModeRequest Request(NativeMode mode) =>
        new(Width: mode.Width, Height: mode.Height, Format: mode.Format, Fps: mode.Fps);

    private static NativeMode Describe(int index, IMFMediaType type)
    {
        var size = type.GetUInt64(MediaTypeAttributeKeys.FrameSize);
        var rate = type.GetUInt64(MediaTypeAttributeKeys.FrameRate);
        var denominator = (uint)(rate & 0xffffffff);
        var fps = denominator == 0 ? 0 : (double)(uint)(rate >> 32) / denominator;
        return new NativeMode(index, (int)(size >> 32), (int)(size & 0xffffffff), FourCc(type.GetGUID(MediaTypeAttributeKeys.Subtype)), fps);
    }

    /// <summary>Video subtypes carry their FOURCC in the first four bytes, e.g. "NV12" or "MJPG".</summary>
    private static string FourCc(Guid subtype)
    {
        var bytes = subtype.ToByteArray()[..4];
        return bytes.All(b => b is >= 0x20 and < 0x7f) ? System.Text.Encoding.ASCII.GetString(bytes).Trim() : subtype.ToString();
    }

    /// <summary>Scales to at most maxWidth wide, keeps both sides even, and swaps them for 90 and 270 degrees.</summary>
    private static (int Width, int Height) Fit(int width, int height, int maxWidth, int rotation)
    {
        var scale = width > maxWidth && maxWidth > 0 ? (double)maxWidth / width : 1.0;
        var w = (int)(width * scale) & ~1;
        var h = (int)(height * scale) & ~1;
        return Turns(rotation) % 2 == 1 ? (h, w) : (w, h);
    }

    private static int Turns(int rotation) => ((rotation % 360 + 360) % 360) / 90;

    /// <summary>
    /// Nearest-neighbour resample of a BGRA image to outWidth x outHeight, turned clockwise by
    /// rotation (a multiple of 90) and then mirrored left to right.
    /// </summary>
    private static byte[] Transform(byte[] source, int width, int height, int outWidth, int outHeight, int rotation, bool mirror)
    {
        var turns = Turns(rotation);
        // The size of the output before turning.
        int upright = turns % 2 == 1 ? outHeight : outWidth, uprightHeight = turns % 2 == 1 ? outWidth : outHeight;
        var target = new byte[outWidth * outHeight * 4];
        var from = MemoryMarshal.Cast<byte, uint>(source);
        var to = MemoryMarshal.Cast<byte, uint>(target.AsSpan());
        for (var y = 0; y < outHeight; y++)
        {
            for (var x = 0; x < outWidth; x++)
            {
                var mx = mirror ? outWidth - 1 - x : x;
                var (u, v) = turns switch
                {
                    1 => (y, uprightHeight - 1 - mx),
                    2 => (upright - 1 - mx, uprightHeight - 1 - y),
                    3 => (upright - 1 - y, mx),
                    _ => (mx, y),
                };
                var sx = (int)((long)u * width / upright);
                var sy = (int)((long)v * height / uprightHeight);
                to[y * outWidth + x] = from[sy * width + sx];
            }
        }
        return target;
    }

    private static byte[] Jpeg(byte[] bgra, int width, int height)
    {
        var pinned = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            using var bitmap = new Bitmap(width, height, width * 4, PixelFormat.Format32bppRgb, pinned.AddrOfPinnedObject());
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Jpeg);
            return stream.ToArray();
        }
        finally { pinned.Free(); }
    }

    private sealed class TapLease(Action release) : IDisposable
    {
        private int _done;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) release();
        }
    }
}
