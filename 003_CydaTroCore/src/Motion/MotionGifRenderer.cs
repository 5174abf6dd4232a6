using CydaTro.Core.Looks;

namespace CydaTro.Core.Motion;

/// <summary>One BGRA frame handed to <see cref="MotionGifRenderer"/>.</summary>
public sealed record MotionFrameImage(byte[] Bgra, int Width, int Height);

/// <summary>Pixel steps shared by stills and motion frames.</summary>
public static class ImageFilterProcessor
{
    /// <summary>
    /// The in-place BGRA step for the guest's colour filter, as PhotoFilters applies it to the
    /// photo; "none" (or no filter) gives null, so frames are left as they are.
    /// </summary>
    public static Action<byte[]>? PosterPixels(string? filter)
        => string.IsNullOrEmpty(filter) || filter == "none" ? null : pixels => PhotoFilters.Apply(pixels, filter);
}

/// <summary>
/// Turns recorded frames into the guest GIF: each frame gets the colour filter, the saved mirror
/// and the camera's mount rotation (clockwise), is scaled down to at most <c>maxEdge</c> pixels on
/// its long side, and is encoded by <see cref="GifEncoder"/> in the given play order.
/// </summary>
public sealed class MotionGifRenderer(int maxEdge)
{
    public byte[] Encode(IReadOnlyList<MotionFrameImage> frames, ref CancellationToken ct, IReadOnlyList<int> order,
        int delayMs, Action<byte[]>? pixelFilter, bool mirror, int rotation)
    {
        if (rotation is not (0 or 90 or 180 or 270)) throw new ArgumentOutOfRangeException(nameof(rotation));
        var prepared = new List<GifEncoder.Frame>(frames.Count);
        foreach (var frame in frames)
        {
            ct.ThrowIfCancellationRequested();
            if (frame.Bgra.Length < frame.Width * frame.Height * 4) throw new ArgumentException("frame_size_mismatch");
            var pixels = (byte[])frame.Bgra.Clone();
            pixelFilter?.Invoke(pixels);
            prepared.Add(Transform(pixels, frame.Width, frame.Height, mirror, rotation));
        }
        ct.ThrowIfCancellationRequested();
        return GifEncoder.Encode(prepared, order, delayMs);
    }

    /// <summary>Mirror, rotate and scale in one nearest-neighbour pass from the output back to the source.</summary>
    private GifEncoder.Frame Transform(byte[] src, int w, int h, bool mirror, int rotation)
    {
        var quarter = rotation is 90 or 270;
        var (rw, rh) = quarter ? (h, w) : (w, h);
        var scale = Math.Min(1.0, maxEdge / (double)Math.Max(rw, rh));
        var ow = Math.Max(1, (int)Math.Round(rw * scale));
        var oh = Math.Max(1, (int)Math.Round(rh * scale));
        var dst = new byte[ow * oh * 4];
        for (var y = 0; y < oh; y++)
        {
            var ry = Math.Min(rh - 1, (int)(y / scale));
            for (var x = 0; x < ow; x++)
            {
                var rx = Math.Min(rw - 1, (int)(x / scale));
                // Undo the clockwise rotation: rotated (rx, ry) comes from source (sx, sy).
                var (sx, sy) = rotation switch
                {
                    90 => (ry, h - 1 - rx),
                    180 => (w - 1 - rx, h - 1 - ry),
                    270 => (w - 1 - ry, rx),
                    _ => (rx, ry),
                };
                if (mirror) (sx, sy) = quarter ? (sx, h - 1 - sy) : (w - 1 - sx, sy);
                Buffer.BlockCopy(src, (sy * w + sx) * 4, dst, (y * ow + x) * 4, 4);
            }
        }
        return new GifEncoder.Frame(dst, ow, oh);
    }
}
