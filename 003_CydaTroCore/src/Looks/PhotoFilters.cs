/*
 * Applies one named colour filter per pixel to BGRA bytes, either in place (Apply) or on a clone
 * (Copy). Ids is the whitelist that Apply checks. Each filter maps R, G and B through a formula,
 * and Byte rounds and clamps the result. Alpha bytes are never touched.
 */
using System;

namespace CydaTro.Core.Looks;

// Kleurfilters: puur rekenen op BGRA-bytes.
public static class PhotoFilters
{
    public static readonly string[] Ids =
    [
        "none", "bw", "grayscale", "sepia", "contrast", "warm", "cool", "vintage", "neon"
    ];

    public static byte[] Copy(byte[] pixels, string filter)
    {
        var output = (byte[])pixels.Clone();
        Apply(output, filter);
        return output;
    }

    public static void Apply(byte[] pixels, string filter)
    {
        // An unknown or differently cased filter name throws before any byte changes.
        if (!Array.Exists(Ids, id => id == filter)) throw new InvalidOperationException("filter_unavailable");
        if (pixels.Length % 4 != 0) throw new ArgumentException("invalid_bgra");
        if (filter == "none") return;
        for (var o = 0; o < pixels.Length; o += 4)
        {
            double b = pixels[o], g = pixels[o + 1], r = pixels[o + 2];
            // Rec. 709 luma weights; only the bw and grayscale filters use l.
            var l = .2126 * r + .7152 * g + .0722 * b;
            (var nr, var ng, var nb) = filter switch
            {
                "bw" => (C(l, 1.12), C(l, 1.12), C(l, 1.12)),
                "grayscale" => (l, l, l),
                "sepia" => (r * .393 + g * .769 + b * .189, r * .349 + g * .686 + b * .168, r * .272 + g * .534 + b * .131),
                "contrast" => (C(r, 1.35), C(g, 1.35), C(b, 1.35)),
                "warm" => (r * 1.08 + 6, g * 1.02, b * .92),
                "cool" => (r * .93, g * 1.01, b * 1.09 + 6),
                "vintage" => (r * .92 + 24, g * .88 + 18, b * .78 + 12),
                "neon" => (C(r, 1.25) * 1.05, C(g, 1.25), C(b, 1.25) * 1.08),
                _ => (r, g, b)
            };
            r = nr; g = ng; b = nb;
            // Writes back in BGR order to match the byte layout.
            pixels[o] = Byte(b);
            pixels[o + 1] = Byte(g);
            pixels[o + 2] = Byte(r);
        }
    }

    /// <summary>
    /// Scales the distance from mid-grey 128, for example C(200, 1.35) = 128 + 72*1.35 = 225.2.
    /// </summary>
    private static double C(double x, double a) => (x - 128) * a + 128;
    /// <summary>
    /// Rounds half up and clamps, so 225.2 becomes 225 and sepia results above 255 become 255.
    /// </summary>
    private static byte Byte(double x) => (byte)Math.Clamp(Math.Floor(x + .5), 0, 255);
}
