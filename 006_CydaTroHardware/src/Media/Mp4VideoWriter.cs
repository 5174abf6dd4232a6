/*
 * Encodes BGRA frames and 16-bit PCM into an H.264/AAC MP4 through a Media Foundation sink writer.
 * The constructor checks its arguments, sets the output and input type of each stream and calls
 * BeginWriting. Producers call TryWriteVideo and TryWriteAudio, which reserve bytes against
 * per-stream budgets and queue the data on an unbounded channel. One worker task drains that
 * channel and holds each video frame until the next one arrives, so it can compute the frame's
 * duration. FinishAsync completes the queue, waits for the worker and finalizes the file.
 * CloseAsync and Dispose abort any unfinished output and dispose the writer in the background.
 */
using System.Buffers;
using System.Runtime.Versioning;
using System.Threading.Channels;
using Vortice.MediaFoundation;

namespace CydaTro.Hardware.Media;

[SupportedOSPlatform("windows")]
public sealed class Mp4VideoWriter : IDisposable, ITestimonialWriter
{
    private readonly IMFSinkWriter _writer;
    /// <summary>
    /// Each item holds a video flag, its payload, a timestamp and a duration, all in 100 ns units.
    /// Video items carry duration 0 because the worker derives it; SingleReader matches the one
    /// worker.
    /// </summary>
    private readonly Channel<
        (bool video, byte[] data, long time100ns, long duration100ns)> _queue =
        Channel.CreateUnbounded<(bool, byte[], long, long)>(
            new UnboundedChannelOptions { SingleReader = true });
    private readonly TaskCompletionSource _closed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly int _video;
    private readonly int _audio;
    /// <summary>
    /// 96 MiB is 100,663,296 bytes. At 1920x1080 BGRA (8,294,400 bytes a frame) this is about 12
    /// queued frames.
    /// </summary>
    public const long VideoQueueBudgetBytes = 96L << 20;
    /// <summary>
    /// 32 MiB is 33,554,432 bytes of queued PCM.
    /// </summary>
    public const long AudioQueueBudgetBytes = 32L << 20;
    /// <summary>
    /// Producers add bytes before enqueueing and the worker subtracts them on dequeue, so
    /// Interlocked is used on both sides.
    /// </summary>
    private long _videoQueued;
    private long _audioQueued;
    /// <summary>
    /// Counts only video frames refused for the budget, not frames rejected for size, order or
    /// state.
    /// </summary>
    private long _dropped;
    /// <summary>
    /// -1 means no audio has been seen yet. After the first chunk, audio timestamps advance by
    /// sample count and ignore arrival time.
    /// </summary>
    private long _audioCursor = -1;
    /// <summary>
    /// Read by the worker on every item, so it is volatile.
    /// </summary>
    private volatile bool _abort;
    /// <summary>
    /// Switched from 0 to 1 once by Interlocked.Exchange in CloseAsync.
    /// </summary>
    private int _closeOnce;
    private readonly Task _worker;
    private Exception? _failure;
    private bool _finished;
    /// <summary>
    /// CloseAsync reads _finalized and _finishing to decide whether to abort and which task to wait
    /// on.
    /// </summary>
    private volatile bool _finalized;
    private volatile bool _finishing;
    /// <summary>
    /// Completed in FinishAsync's finally block, whether finalizing succeeded or threw.
    /// </summary>
    private readonly TaskCompletionSource _finishDone =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public int Width { get; }
    public int Height { get; }
    public int SampleRate { get; }
    public int Channels { get; }
    public long VideoFramesWritten { get; private set; }
    public long AudioSamplesWritten { get; private set; }
    /// <summary>
    /// Starts at -1 so the first frame may have timestamp 0.
    /// </summary>
    public long LastVideoTime { get; private set; } = -1;
    public long DroppedVideoFrames => Interlocked.Read(ref _dropped);
    public Task Closed => _closed.Task;

    // Opens one finalized H.264/AAC MP4. Encoding runs on a dedicated
    // single-reader task, so the capture thread never blocks on the encoder.
    public Mp4VideoWriter(string path, int width, int height, int fps,
        int sampleRate, int channels, int videoBitrate = 4_000_000)
    {
        // Each dimension must be even, for example 1920x1080; an odd width such as 1921 throws
        // before any Media Foundation object is created.
        if (width % 2 != 0 || height % 2 != 0)
            throw new ArgumentException("H.264 needs even frame dimensions.");
        if (sampleRate != 44100 && sampleRate != 48000)
            throw new ArgumentException("AAC encoder needs 44.1 or 48 kHz.");
        if (channels is not (1 or 2))
            throw new ArgumentException("AAC encoder needs mono or stereo.");
        // Must run before the first Media Foundation factory call below.
        MediaFoundationRuntime.EnsureStarted();
        Width = width;
        Height = height;
        SampleRate = sampleRate;
        Channels = channels;

        using var attributes = MediaFactory.MFCreateAttributes(2);
        // Allows the sink writer to use hardware encoders.
        attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
        _writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, attributes);

        // Output video type. Frame rate is fps/1, so 30 becomes (30 << 32) | 1.
        using (var video = MediaFactory.MFCreateMediaType())
        {
            video.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            video.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            video.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)videoBitrate);
            video.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            video.Set(MediaTypeAttributeKeys.FrameSize, MediaFoundationRuntime.Pack((uint)width, (uint)height));
            video.Set(MediaTypeAttributeKeys.FrameRate, MediaFoundationRuntime.Pack((uint)fps, 1));
            video.Set(MediaTypeAttributeKeys.PixelAspectRatio, MediaFoundationRuntime.Pack(1, 1));
            _video = _writer.AddStream(video);
        }
        using (var input = MediaFactory.MFCreateMediaType())
        {
            input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            // Uncompressed 32-bit input with a stride of width*4, which matches the Width*Height*4
            // length that TryWriteVideo requires.
            input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
            input.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            input.Set(MediaTypeAttributeKeys.FrameSize, MediaFoundationRuntime.Pack((uint)width, (uint)height));
            input.Set(MediaTypeAttributeKeys.FrameRate, MediaFoundationRuntime.Pack((uint)fps, 1));
            input.Set(MediaTypeAttributeKeys.PixelAspectRatio, MediaFoundationRuntime.Pack(1, 1));
            input.Set(MediaTypeAttributeKeys.DefaultStride, (uint)(width * 4));
            _writer.SetInputMediaType(_video, input, null);
        }

        using (var audio = MediaFactory.MFCreateMediaType())
        {
            audio.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
            audio.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
            audio.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
            audio.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)sampleRate);
            audio.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)channels);
            // 16000 bytes per second is 128 kbit/s of AAC.
            audio.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 16000u);
            audio.Set(MediaTypeAttributeKeys.AacAudioProfileLevelIndication, 0x29u);
            _audio = _writer.AddStream(audio);
        }
        // PCM input. Stereo at 48000 Hz gives a block alignment of 4 bytes and 192,000 bytes per
        // second.
        using (var input = MediaFactory.MFCreateMediaType())
        {
            input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
            input.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
            input.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
            input.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)sampleRate);
            input.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)channels);
            input.Set(MediaTypeAttributeKeys.AudioBlockAlignment, (uint)(channels * 2));
            input.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(sampleRate * channels * 2));
            _writer.SetInputMediaType(_audio, input, null);
        }
        // Called only after every stream has its input type; samples may be written only after
        // this.
        _writer.BeginWriting();
        // Started last, so the worker sees a fully configured writer.
        _worker = Task.Run(WorkAsync);
    }

    // Bounded by the queue byte budget; bytes are released by the worker after the
    // sample is consumed, so the budget tracks the real backlog.
    public bool TryWriteVideo(byte[] bgra, long time100ns)
    {
        // Writes are refused after a worker failure or a finish/close, and when the buffer is not
        // exactly one BGRA frame.
        if (_failure is not null || _finished ||
            bgra.Length != Width * Height * 4) return false;
        // Timestamps must strictly increase, because the worker uses the gap to the next frame as
        // the duration.
        if (time100ns <= LastVideoTime) return false;
        // Reserves the bytes first, then rolls back if the total exceeds the budget. This counts
        // as a dropped frame.
        if (Interlocked.Add(ref _videoQueued, bgra.Length) > VideoQueueBudgetBytes)
        {
            Interlocked.Add(ref _videoQueued, -bgra.Length);
            Interlocked.Increment(ref _dropped);
            return false;
        }
        LastVideoTime = time100ns;
        // On an unbounded channel, TryWrite fails only after the writer is completed; the
        // reservation is then returned.
        if (_queue.Writer.TryWrite((true, bgra, time100ns, 0))) return true;
        Interlocked.Add(ref _videoQueued, -bgra.Length);
        return false;
    }

    public bool TryWriteAudio(short[] interleaved, long arrival100ns)
    {
        // The length must be whole frames; for stereo, 961 shorts is rejected.
        if (_failure is not null || _finished || interleaved.Length == 0 ||
            interleaved.Length % Channels != 0) return false;
        // The first chunk anchors the audio timeline at its arrival time, with negative times
        // clamped to 0.
        if (_audioCursor < 0) _audioCursor = Math.Max(0, arrival100ns);
        // Example: 960 stereo shorts at 48000 Hz are 480 frames, and 480 * 10,000,000 / 48000 =
        // 100,000 (10 ms).
        long duration = interleaved.Length / Channels * 10_000_000L / SampleRate;
        var bytes = new byte[interleaved.Length * 2];
        if (Interlocked.Add(ref _audioQueued, bytes.Length) > AudioQueueBudgetBytes)
        {
            Interlocked.Add(ref _audioQueued, -bytes.Length);
            return false;
        }
        // Copies the shorts' raw bytes into the PCM byte layout the input type declares.
        Buffer.BlockCopy(interleaved, 0, bytes, 0, bytes.Length);
        // A chunk refused for the budget never reaches this point, so the cursor does not advance
        // and the next chunk takes its timestamp.
        long at = _audioCursor;
        _audioCursor += duration;
        if (_queue.Writer.TryWrite((false, bytes, at, duration))) return true;
        Interlocked.Add(ref _audioQueued, -bytes.Length);
        return false;
    }

    // A video sample's duration is its distance to the next video sample (1/30 s
    // for the last); audio samples carry their own duration.
    private async Task WorkAsync()
    {
        // The worker holds the last video frame and its time until the next frame or the end of
        // the queue.
        long? previousVideo = null;
        byte[]? pendingVideo = null;
        try
        {
            await foreach (var (video, data, time, duration) in _queue.Reader.ReadAllAsync())
            {
                // Budget bytes are released on dequeue, before the abort check, so draining during
                // an abort also frees them.
                if (video) Interlocked.Add(ref _videoQueued, -data.Length);
                else Interlocked.Add(ref _audioQueued, -data.Length);
                if (_abort) continue;        // aborting: drain without writing
                if (video)
                {
                    // Writes the held frame with the gap as its duration; frames at 0 and 333,333
                    // give the first a duration of 333,333.
                    if (pendingVideo is not null && previousVideo is { } before)
                        WriteVideoSample(pendingVideo, before, time - before);
                    pendingVideo = data;
                    previousVideo = time;
                    continue;
                }
                // Audio needs no look-ahead and is written at once, with the timestamp the cursor
                // assigned.
                using var sample = MediaFactory.MFCreateSample();
                MediaFoundationRuntime.CopyIntoSample(sample, data);
                sample.SampleTime = time;
                sample.SampleDuration = duration;
                _writer.WriteSample(_audio, sample);
                // Two bytes per sample divided by channels gives frames; 1920 bytes of stereo
                // count as 480.
                AudioSamplesWritten += data.Length / 2 / Channels;
            }
            // Runs after the channel completes and drains, and is skipped when aborting.
            if (!_abort && pendingVideo is not null && previousVideo is { } last)
                WriteVideoSample(pendingVideo, last, 333333);   // 1/30 s fallback
        }
        catch (Exception ex) { _failure = ex; }
    }

    private void WriteVideoSample(byte[] data, long time, long duration)
    {
        using var sample = MediaFactory.MFCreateSample();
        MediaFoundationRuntime.CopyIntoSample(sample, data);
        sample.SampleTime = time;
        // Clamped so that a zero or negative gap still gives a positive duration.
        sample.SampleDuration = Math.Max(1, duration);
        _writer.WriteSample(_video, sample);
        VideoFramesWritten++;
    }

    // Completes and finalizes. Throws IOException when the encoder failed
    // (unsafe output - abort instead of shipping it).
    public async Task FinishAsync()
    {
        // A second call returns at once, even if the first call is still running.
        if (_finished) return;
        // Set before _finished so that a concurrent CloseAsync waits on _finishDone instead of
        // setting _abort.
        _finishing = true;
        _finished = true;
        try
        {
            // Completing the writer lets ReadAllAsync end once the remaining items are drained, so
            // the worker writes the backlog first.
            _queue.Writer.TryComplete();
            // The worker catches its own exceptions, so failures are read from _failure rather
            // than thrown here.
            await _worker;
            if (_failure is not null)
                throw new IOException("mp4_encode_failed: " + _failure.Message, _failure);
            // Runs only when the worker ended cleanly; a failure skips it and throws above.
            _writer.Finalize();
            _finalized = true;
        }
        finally { _finishDone.TrySetResult(); }
    }

    public async Task CloseAsync()
    {
        // Back-to-back take cleanup can land here twice (cancel + publish); finish once so
        // the second close cannot write into a disposed COM writer.
        if (Interlocked.Exchange(ref _closeOnce, 1) == 0)
        {
            // Without a finalize done or in progress, the worker drains the queue and writes nothing more.
            if (!_finalized && !_finishing) _abort = true;
            // Further TryWrite calls are refused from here on.
            _finished = true;
            _queue.Writer.TryComplete();
            // Never block the caller on COM release; detach the disposal once the worker stops.
            _ = (_finishing ? _finishDone.Task : _worker).ContinueWith(_ =>
            {
                // Dispose errors are ignored so that Closed still completes.
                try { _writer.Dispose(); } catch { }
                _closed.TrySetResult();
            }, TaskScheduler.Default);
        }
        // Waits at most 10 seconds and returns without error on timeout, even if disposal is still
        // pending.
        await Task.WhenAny(_closed.Task, Task.Delay(TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// Fire-and-forget: Dispose returns at once, and disposal finishes when the worker or finish
    /// does.
    /// </summary>
    public void Dispose()
    {
        // Dispose must never block: it runs from 'using' blocks inside take critical
        // sections. A hung encoder leaks the (idle) writer instead of stalling the booth.
        _ = CloseAsync();
    }
}
