/*
 * Wraps another source so each video frame passes through a transform before reaching the writer
 * callback, while audio passes through unchanged. The first exception from the transform or
 * callback is stored and blocks later frames; the recorder polls Failure and aborts.
 */
namespace CydaTro.Hardware.Media;

/// <summary>Applies a frame transform only at the MP4 writer boundary.</summary>
public sealed class TransformingTestimonialSources(ITestimonialSources inner, System.Func<byte[], byte[]> transform) : ITestimonialSources
{
    private Exception? _failure;

    public int SampleRate => inner.SampleRate;
    public int Channels => inner.Channels;
    public string AudioName => inner.AudioName;
    /// <summary>
    /// A nested wrapper's failure is also reported, so stacked transforms surface through the
    /// outermost one.
    /// </summary>
    public Exception? Failure => Volatile.Read(ref _failure) ?? (inner as TransformingTestimonialSources)?.Failure;

    public IDisposable StartVideo(System.Diagnostics.Stopwatch clock, Action<byte[], long> onFrame) =>
        inner.StartVideo(clock, (frame, at) =>
        {
            if (Failure is not null) return;
            try { onFrame(transform(frame), at); }
            catch (Exception ex) { Interlocked.CompareExchange(ref _failure, ex, null); }
        });

    public void StartAudio(System.Diagnostics.Stopwatch clock, Action<short[], long> onPcm) => inner.StartAudio(clock, onPcm);
    public void StopAudio() => inner.StopAudio();
}
