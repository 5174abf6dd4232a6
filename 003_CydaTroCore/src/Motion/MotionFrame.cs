namespace CydaTro.Core.Motion;

/// <summary>One retained BGRA live-view frame.</summary>
public sealed record MotionFrame(long Sequence, TimeSpan Timestamp, byte[] Bgra, int Width, int Height)
{
    /// <summary>
    /// Wraps the same Bgra array; nothing is copied.
    /// </summary>
    public GifEncoder.Frame ToGif() => new(Bgra, Width, Height);
}
