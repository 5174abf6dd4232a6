/*
 * Records a timed camera-and-microphone clip into a temporary ".part.mp4" and moves it to the
 * final path only after its checks pass. RecordAsync opens a writer, starts audio on a shared
 * Stopwatch, waits for the first accepted PCM buffer, then starts video and polls until the
 * duration has elapsed. The capture callbacks and the recorder share a stopping flag, a
 * refused-audio counter and the first-audio timestamp, all accessed through Volatile or
 * Interlocked. After the sources stop, it finishes the writer, validates the frame, sample,
 * coverage and drop counts, closes the writer and moves the file. Any failure deletes the
 * temporary file.
 */
using CydaTro.Hardware.Camera;

namespace CydaTro.Hardware.Media;

/// <summary>Result of finalizing one temporary testimonial.</summary>
public sealed record TestimonialRecordResult(
    string Path,
    double Seconds,
    long VideoFrames,
    long AudioSamples,
    int Width,
    int Height,
    string AudioDevice)
{
    /// <summary>Frames discarded by the bounded writer queue because the encoder could not keep up with the real source cadence.</summary>
    public long DroppedVideoFrames { get; init; }
}

/// <summary>Real continuous camera and microphone adapter for production testimonial proof generation.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CameraMicrophoneSources(WindowsCameraService camera, MediaFoundationMicrophone mic,
    int width, int height, int rotation, bool mirror) : ITestimonialSources
{
    /// <summary>
    /// Format and name pass straight through from the microphone; the recorder uses SampleRate both
    /// for the writer and for the audio coverage check.
    /// </summary>
    public int SampleRate => mic.SampleRate;
    public int Channels => mic.Channels;
    public string AudioName => mic.Name;
    /// <summary>
    /// Disposing the returned tap is the only way the recorder stops video.
    /// </summary>
    public IDisposable StartVideo(System.Diagnostics.Stopwatch clock, Action<byte[], long> onFrame) =>
        camera.StartVideoTap(width, height, rotation, mirror, clock, onFrame);
    public void StartAudio(System.Diagnostics.Stopwatch clock, Action<short[], long> onPcm) => mic.Start(clock, onPcm);
    public void StopAudio() => mic.Stop();
}

/// <summary>
/// Records a real N-second testimonial: audio is captured first and must produce an actual non-empty
/// timestamped PCM window before video capture starts; video starts only afterward.
/// </summary>
public static class TestimonialRecorder
{
    /// <summary>
    /// Accepted audio must span at least 90% of the time since the first accepted buffer; for
    /// example, 10 active seconds at 48000 Hz needs 432000 samples. For drops, 30 dropped against
    /// 90 written gives 30/120 = 0.25, which passes, while 31 dropped fails.
    /// </summary>
    public const double MinAudioCoverage = 0.90;
    public const double MaxDroppedVideoFraction = 0.25;

    /// <summary>
    /// When no factory is given, DefaultWriter is used.
    /// </summary>
    public delegate ITestimonialWriter WriterFactory(string path, int width, int height, int fps, int sampleRate, int channels);

    public static async Task<TestimonialRecordResult> RecordAsync(string path, int width, int height, int fps,
        ITestimonialSources sources, TimeSpan duration, Action<int>? remainingSeconds,
        CancellationToken ct,
        WriterFactory? createWriter = null,
        TimeSpan? firstAudioTimeout = null)
    {
        // "clip.mp4" becomes "clip.part.mp4" in the same directory; a leftover from an earlier run
        // is deleted first.
        string temp = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + ".part.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (File.Exists(temp)) File.Delete(temp);
        var clock = new System.Diagnostics.Stopwatch();
        // Continuations run asynchronously so the awaiting recorder does not resume on the
        // microphone callback thread inside TrySetResult.
        var firstAudio = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        ITestimonialWriter? writer = null;
        IDisposable? tap = null;
        bool audioStarted = false;
        var moved = false;
        // Set as the very first action of cleanup so a writer completion racing the cancellation can't save a
        // testimonial whose capture was already cancelled.
        int stopping = 0;
        // audioRefused counts PCM buffers the writer rejected; firstAudioAt stays -1 until the
        // first accepted buffer's timestamp replaces it.
        var audioRefused = 0L;
        var firstAudioAt = -1L;

        // Safe to call twice: tap is nulled and audioStarted cleared, so the call in finally
        // becomes a no-op after a normal stop; exceptions are swallowed.
        void StopSources()
        {
            try { tap?.Dispose(); } catch { }
            tap = null;
            if (audioStarted) { audioStarted = false; try { sources.StopAudio(); } catch { } }
        }

        try
        {
            writer = (createWriter ?? DefaultWriter)(temp, width, height, fps, sources.SampleRate, sources.Channels);
            var w = writer;
            clock.Start();
            // Set before StartAudio so StopAudio still runs if StartAudio throws partway.
            audioStarted = true;
            sources.StartAudio(clock, (pcm, at) =>
            {
                if (Volatile.Read(ref stopping) != 0) return;
                if (w.TryWriteAudio(pcm, at))
                {
                    // CompareExchange against -1 keeps only the first accepted timestamp.
                    Interlocked.CompareExchange(ref firstAudioAt, at, -1L);
                    firstAudio.TrySetResult();
                }
                else Interlocked.Increment(ref audioRefused);
            });
            try
            {
                // Defaults to 3 seconds; a timeout becomes "no_audio", and cancellation propagates
                // unchanged.
                await firstAudio.Task.WaitAsync(firstAudioTimeout ?? TimeSpan.FromSeconds(3), ct);
            }
            catch (TimeoutException) { throw new IOException("no_audio"); }
            tap = sources.StartVideo(clock, (frame, at) => { if (Volatile.Read(ref stopping) == 0) w.TryWriteVideo(frame, at); });
            // Each pass checks cancellation, transform failure and audio overrun, then reports
            // whole seconds left rounded up (at least 1). With 2.3 s left it reports 3 and sleeps
            // 250 ms; with 0.1 s left it sleeps 100 ms.
            var end = clock.Elapsed + duration;
            while (clock.Elapsed < end)
            {
                ct.ThrowIfCancellationRequested();
                if (sources is TransformingTestimonialSources transform && transform.Failure is { } transformFailure)
                    throw new IOException("video_transform_failed", transformFailure);
                if (Interlocked.Read(ref audioRefused) > 0) throw new IOException("audio_overrun");
                remainingSeconds?.Invoke(Math.Max(1, (int)Math.Ceiling((end - clock.Elapsed).TotalSeconds)));
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(250, Math.Max(1, (end - clock.Elapsed).TotalMilliseconds))), ct);
            }
            // Captured before stopping; it marks the end of the active window used for coverage.
            long stoppedAt = clock.Elapsed.Ticks;
            // Mark stopping BEFORE releasing sources so a callback already in flight can't keep writing after the
            // writer is asked to finish.
            Volatile.Write(ref stopping, 1);
            StopSources();
            if (sources is TransformingTestimonialSources transform2 && transform2.Failure is { } transformAfter)
                throw new IOException("video_transform_failed", transformAfter);
            // The counters are read only after FinishAsync has flushed the writer.
            await writer.FinishAsync();
            long frames = writer.VideoFramesWritten;
            long audio = writer.AudioSamplesWritten;
            long dropped = writer.DroppedVideoFrames;
            if (Interlocked.Read(ref audioRefused) > 0) throw new IOException("audio_overrun");
            if (frames < 2) throw new IOException("no_video_frames");
            if (audio < 1) throw new IOException("no_audio");
            // If no first timestamp was recorded, Max turns -1 into 0. The coverage check is
            // skipped for windows of 0.5 s or less.
            var activeTicks = stoppedAt - Math.Max(0L, Interlocked.Read(ref firstAudioAt));
            var activeSeconds = activeTicks / (double)TimeSpan.TicksPerSecond;
            if (activeSeconds > 0.5 && audio / (double)sources.SampleRate < activeSeconds * MinAudioCoverage)
                throw new IOException("audio_gap");
            if (dropped > 0 && dropped / (double)(frames + dropped) > MaxDroppedVideoFraction)
                throw new IOException("video_overrun");
            await writer.CloseAsync();
            // The file is moved only after the writer reports it is released.
            if (!writer.Closed.IsCompleted) throw new IOException("mp4_writer_not_released");
            // Cleared so finally does not close the writer a second time.
            writer = null;
            File.Move(temp, path, true);
            moved = true;
            return new TestimonialRecordResult(path, clock.Elapsed.TotalSeconds, frames, audio, width, height, sources.AudioName)
            { DroppedVideoFrames = dropped };
        }
        finally
        {
            // Stop first, so a capture callback racing with FinishAsync can’t touch a disposed writer.
            Volatile.Write(ref stopping, 1);
            StopSources();
            if (writer is not null)
            {
                try { await writer.CloseAsync(); }
                catch { }
                // When the writer is still not released, another delete is scheduled for when
                // Closed completes, in case the immediate delete below cannot yet remove the file.
                if (!moved && !writer.Closed.IsCompleted)
                {
                    string deferred = temp;
                    writer.Closed.ContinueWith(_ =>
                    {
                        try { File.Delete(deferred); } catch { }
                    }, TaskScheduler.Default);
                }
            }
            // A failed testimonial must never publish a partial `.part.mp4`.
            if (!moved) { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }
    }

    private static ITestimonialWriter DefaultWriter(string path, int width, int height, int fps, int sampleRate, int channels)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("MP4 writing needs Windows Media Foundation.");
        // Windows-only; the fixed final argument is passed through unchanged.
        return new Mp4VideoWriter(path, width, height, fps, sampleRate, channels, 4_000_000);
    }
}
