/*
 * Tests the chroma-key compositor and the photo filters on small BGRA byte arrays built from RGB
 * triples.
 */
using CydaTro.Core.Looks;

namespace CydaTro.Tests;

public sealed class LooksTests
{
    /// <summary>
    /// Keys pure green; Tolerance, Softness and Despill decide the alpha ramp and how much green
    /// spill is removed.
    /// </summary>
    private static readonly ChromaSettings Green = new(0, 255, 0, Tolerance: 30, Softness: 50, Despill: 100);

    /// <summary>
    /// Packs each RGB pixel as B, G, R, 255, the byte order that the keyer and filters read.
    /// </summary>
    private static byte[] Bgra(params (byte R, byte G, byte B)[] pixels) =>
        pixels.SelectMany(p => new byte[] { p.B, p.G, p.R, 255 }).ToArray();

    [Fact]
    public void Green_screen_pixels_take_the_background_and_the_subject_keeps_its_colour_without_spill()
    {
        Assert.True(ChromaSettings.TryParseHex("#00FF00", out var r, out var g, out var b));
        Assert.Equal((0, 255, 0), (r, g, b));

        var subject = Bgra((0, 255, 0), (200, 30, 40), (100, 200, 100));
        var background = Bgra((0, 0, 250), (0, 0, 250), (0, 0, 250));
        var result = ChromaKey.Composite(subject, background, 3, 1, Green);

        // Pure green takes the background, the red pixel is untouched, and despill lowers the
        // greenish pixel's 200 green to 100, level with its red and blue.
        Assert.Equal(Bgra((0, 0, 250), (200, 30, 40), (100, 100, 100)), result);
        // A pixel 90 short of full green gets alpha 128, partway through the softness band.
        Assert.Equal(128, ChromaKey.Alpha(0, 255 - 90, 0, Green));
        // A cover crop of a 1920×1080 source into a square takes a centred 1080×1080 area starting
        // at x = (1920 − 1080) / 2 = 420.
        Assert.Equal((420.0, 0.0, 1080.0, 1080.0), ChromaKey.CoverSource(1920, 1080, 1080, 1080));
    }

    [Fact]
    public void Filters_rewrite_colour_only_clamp_and_refuse_unknown_ids()
    {
        var pixels = new byte[] { 10, 200, 250, 77 };

        var gray = PhotoFilters.Copy(pixels, "grayscale");
        // Grayscale writes 197 to all three colour bytes and keeps the alpha of 77.
        Assert.Equal(new byte[] { 197, 197, 197, 77 }, gray);
        // Sepia clamps to 255 where the mix would overflow a byte.
        Assert.Equal(new byte[] { 234, 255, 255, 77 }, PhotoFilters.Copy(new byte[] { 250, 250, 250, 77 }, "sepia")[..4]);

        // An unknown filter id throws filter_unavailable.
        Assert.Equal("filter_unavailable", Assert.Throws<InvalidOperationException>(() => PhotoFilters.Apply(pixels, "lomo")).Message);
        // A 3-byte buffer is not a whole number of BGRA pixels and is refused.
        Assert.Throws<ArgumentException>(() => PhotoFilters.Apply(new byte[3], "bw"));
        // Neither Copy nor the refused Apply changed the input array.
        Assert.Equal(new byte[] { 10, 200, 250, 77 }, pixels);
    }
}
