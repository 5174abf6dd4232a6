using System.Windows.Media;
using System.Windows.Media.Imaging;
using CydaTro.Core.Motion;

namespace CydaTro.App;

/// <summary>
/// A motion recording made from fixed frames instead of a camera, for the motion smoke: the frames
/// repeat in order at a steady rate, starting where the seed points, so the same inputs always give
/// the same recording.
/// </summary>
internal static class DeterministicMotion
{
    private const int Fps = 10;

    internal static MotionRecording CreateRecording(IReadOnlyList<BitmapSource> sources, int seed, double seconds)
    {
        if (sources.Count == 0) throw new ArgumentException("Er zijn geen bronbeelden.", nameof(sources));
        var pixels = sources.Select(source =>
        {
            var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var bytes = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
            bgra.CopyPixels(bytes, bgra.PixelWidth * 4, 0);
            return (Bytes: bytes, bgra.PixelWidth, bgra.PixelHeight);
        }).ToArray();
        var count = Math.Max(2, (int)Math.Round(seconds * Fps));
        var start = (int)((uint)seed % (uint)pixels.Length);
        var frames = Enumerable.Range(0, count).Select(i =>
        {
            var (bytes, width, height) = pixels[(start + i) % pixels.Length];
            return new MotionFrame(i + 1, TimeSpan.FromSeconds((double)i / Fps), (byte[])bytes.Clone(), width, height);
        }).ToArray();
        return new MotionRecording(frames, Fps, pixels[0].PixelWidth, pixels[0].PixelHeight, "deterministic");
    }
}
