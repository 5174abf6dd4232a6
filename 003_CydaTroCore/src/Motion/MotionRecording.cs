namespace CydaTro.Core.Motion;

/// <summary>Device-free output of a motion capture.</summary>
/// <param name="CapturedFps">Measured from real timestamps; never a vendor nominal.</param>
public sealed record MotionRecording(
    IReadOnlyList<MotionFrame> Frames,
    double? CapturedFps,
    int SourceWidth,
    int SourceHeight,
    string Source)
{
    /// <summary>True when sequence numbers and timestamps strictly increase frame to frame.</summary>
    public bool Distinct => Frames.Zip(Frames.Skip(1))
        .All(p => p.Second.Sequence > p.First.Sequence && p.Second.Timestamp > p.First.Timestamp);
}
