namespace CydaTro.Core.Motion;

/// <summary>
/// Writes an animated, looping GIF from frames in an explicit play order. All frames
/// share one 256-colour global palette, and every pixel is nearest-matched to it
/// (no dithering). Flat colour compresses far better than noise.
/// </summary>
public static class GifEncoder
{
    /// <summary>One BGRA image to encode.</summary>
    public sealed record Frame(byte[] Bgra, int Width, int Height);

    /// <param name="frames">Captured frames; all must share one size.</param>
    /// <param name="order">Frame-index play order (already ping-pong-expanded).</param>
    /// <param name="delayMs">Per-frame delay, ms — GIF counts in centiseconds.</param>
    public static byte[] Encode(
        IReadOnlyList<Frame> frames, IReadOnlyList<int> order, int delayMs)
    {
        if (frames.Count == 0 || order.Count == 0) throw new ArgumentException("no_frames");
        var w = frames[0].Width;
        var h = frames[0].Height;
        // Each frame must hold at least w*h*4 bytes so the per-pixel reads below stay in bounds.
        if (frames.Any(f => f.Width != w || f.Height != h || f.Bgra.Length < w * h * 4))
            throw new ArgumentException("frame_size_mismatch");

        var palette = BuildPalette(frames);
        // One colour-to-index cache serves every frame; it is valid only because all frames use
        // the same palette.
        var lookup = new Dictionary<int, byte>();

        using var ms = new MemoryStream();
        void U16(int v) { ms.WriteByte((byte)v); ms.WriteByte((byte)(v >> 8)); }
        ms.Write("GIF89a"u8);
        U16(w); U16(h);
        ms.WriteByte(0xF7);  // global palette present, 256 colours
        ms.WriteByte(0);     // background
        ms.WriteByte(0);     // pixel aspect
        foreach (var c in palette) { ms.WriteByte((byte)(c >> 16)); ms.WriteByte((byte)(c >> 8)); ms.WriteByte((byte)c); }

        // NETSCAPE2.0 loop-forever extension.
        ms.Write([0x21, 0xFF, 0x0B]);
        ms.Write("NETSCAPE2.0"u8);
        // Loop count 0 (little-endian) means forever; the last byte ends the block.
        ms.Write([0x03, 0x01, 0x00, 0x00, 0x00]);

        // Milliseconds to centiseconds, halves rounded up, never below 2: 70 ms gives 7, 25 ms
        // gives 3, 5 ms gives 2 (20 ms).
        var cs = Math.Max(2, (int)Math.Round(delayMs / 10d, MidpointRounding.AwayFromZero));
        var cache = new Dictionary<int, byte[]>();
        foreach (var idx in order)
        {
            // Frames commonly repeat in a ping-pong order;
            // encode each distinct frame once and reuse its index blob.
            if (!cache.TryGetValue(idx, out var indexed)) cache[idx] = indexed = Index(frames[idx], palette, lookup);

            // Graphic Control Extension: disposal 0, no transparency.
            ms.Write([0x21, 0xF9, 0x04, 0x00]);
            U16(cs);
            ms.Write([0x00, 0x00]);
            // Image descriptor: full frame, no local palette.
            ms.WriteByte(0x2C);
            U16(0); U16(0); U16(w); U16(h);
            ms.WriteByte(0x00);
            ms.WriteByte(8); // min code size
            var lzw = Lzw(indexed, 8);
            // Image data goes in length-prefixed sub-blocks of at most 255 bytes; the zero byte
            // after the loop ends them.
            for (var off = 0; off < lzw.Length; off += 255)
            {
                var n = Math.Min(255, lzw.Length - off);
                ms.WriteByte((byte)n);
                ms.Write(lzw, off, n);
            }
            ms.WriteByte(0);
        }
        ms.WriteByte(0x3B);
        return ms.ToArray();
    }

    // Popularity quantisation over a 15-bit RGB histogram; all frames share
    // the result. Unused entries stay 0.
    private static int[] BuildPalette(IReadOnlyList<Frame> frames)
    {
        var hist = new Dictionary<int, int>();
        foreach (var f in frames)
        {
            // Sample sparsely on big captures: about 40,000 colour votes per frame.
            var stride = Math.Max(1, f.Width * f.Height / 40000);
            for (var p = 0; p < f.Width * f.Height; p += stride)
            {
                var i = p * 4;
                // BGRA: offset 2 is red, 0 is blue; keep each channel's top 5 bits as a 15-bit
                // key.
                var key = ((f.Bgra[i + 2] >> 3) << 10) | ((f.Bgra[i + 1] >> 3) << 5) | (f.Bgra[i] >> 3);
                hist[key] = hist.GetValueOrDefault(key) + 1;
            }
        }
        var top = hist.OrderByDescending(kv => kv.Value).Take(256)
            .Select(kv =>
            {
                // Expand each 5-bit channel to the middle of its 8-value bucket: 31 becomes 248 |
                // 4 = 252.
                var r = ((kv.Key >> 10) & 31) << 3 | 4;
                var g = ((kv.Key >> 5) & 31) << 3 | 4;
                var b = (kv.Key & 31) << 3 | 4;
                return (r << 16) | (g << 8) | b;
            });
        var palette = top.ToList();
        while (palette.Count < 256) palette.Add(0);
        return palette.ToArray();
    }

    // Assign each pixel to its nearest palette entry in weighted RGB distance
    // (r*3 + g*4 + b*2), caching the match per 15-bit colour. No dithering.
    private static byte[] Index(Frame f, int[] palette, Dictionary<int, byte> lookup)
    {
        var indices = new byte[f.Width * f.Height];
        for (var p = 0; p < indices.Length; p++)
        {
            var i = p * 4;
            var key = ((f.Bgra[i + 2] >> 3) << 10) | ((f.Bgra[i + 1] >> 3) << 5) | (f.Bgra[i] >> 3);
            // Cached per 15-bit bucket: the first pixel met in a bucket fixes the match for the
            // rest of that bucket.
            if (!lookup.TryGetValue(key, out var match))
            {
                int br = f.Bgra[i + 2], bg = f.Bgra[i + 1], bb = f.Bgra[i], best = int.MaxValue;
                for (var j = 0; j < palette.Length; j++)
                {
                    var dr = br - ((palette[j] >> 16) & 0xFF);
                    var dg = bg - ((palette[j] >> 8) & 0xFF);
                    var db = bb - (palette[j] & 0xFF);
                    var dist = dr * dr * 3 + dg * dg * 4 + db * db * 2;
                    if (dist < best) { best = dist; match = (byte)j; }
                }
                lookup[key] = match;
            }
            indices[p] = match;
        }
        return indices;
    }

    internal static byte[] Lzw(byte[] pixels, int minCodeSize)
    {
        var output = new List<byte>();
        var bitBuf = 0; var bitCount = 0;
        var clear = 1 << minCodeSize;
        var eoi = clear + 1;
        // With code size 8: clear is 256, end is 257, the first free code is 258, and codes start
        // 9 bits wide.
        var next = eoi + 1;
        var size = minCodeSize + 1;
        void Emit(int code)
        {
            bitBuf |= code << bitCount;
            bitCount += size;
            while (bitCount >= 8) { output.Add((byte)bitBuf); bitBuf >>= 8; bitCount -= 8; }
        }

        var dict = new Dictionary<int, int>();
        Emit(clear);
        var current = pixels.Length == 0 ? 0 : pixels[0];
        for (var i = 1; i < pixels.Length; i++)
        {
            var b = pixels[i];
            // current is below 4096 and b below 256, so each (prefix, byte) pair gets a unique
            // key.
            var key = (current << 8) | b;
            if (dict.TryGetValue(key, out var found))
            {
                current = found; continue;
            }
            Emit(current);
            if (next < 4096)
            {
                dict[key] = next++;
                if (next > (1 << size) && size < 12) size++;
            }
            else
            {
                // Table full: emit clear at the current 12-bit width, then restart at 9 bits with
                // an empty table.
                Emit(clear);
                dict.Clear();
                next = eoi + 1; size = minCodeSize + 1;
            }
            current = b;
        }
        Emit(current);
        Emit(eoi);
        if (bitCount > 0) output.Add((byte)bitBuf);
        return output.ToArray();
    }
}
