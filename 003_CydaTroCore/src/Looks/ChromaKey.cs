namespace CydaTro.Core.Looks;

public sealed record ChromaSettings(byte KeyR, byte KeyG, byte KeyB, int Tolerance, int Softness, int Despill)
{
    /// <summary>Leest een sleutelkleur in de vorm #RRGGBB.</summary>
    public static bool TryParseHex(string hex, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        if (hex is null || hex.Length != 7 || hex[0] != '#') return false;
        // Six hex digits always fit in an int, so the shifts below read each channel directly.
        if (!int.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
        r = (byte)((v >> 16) & 0xFF);
        g = (byte)((v >> 8) & 0xFF);
        b = (byte)(v & 0xFF);
        return true;
    }
}

/// <summary>
/// Chroma-key: sleutelalfa, despill en de source-over-samenvoeg. Puur rekenwerk op
/// BGRA-bytes - geen canvas, geen raster.
/// </summary>
public static class ChromaKey
{
    /// <summary>tolerance·2 = volledig doorkijken, softness·1.2 = de overgang rondom.</summary>
    public static (double TransparentBelow, double Feather) Thresholds(ChromaSettings s)
        => (Math.Max(1, s.Tolerance) / 100.0 * 200, Math.Max(1, s.Softness / 100.0 * 120));

    /// <summary>Alfa 0..255 voor een enkele pixel - Euclidische kleurafstand tot de sleutel.</summary>
    public static int Alpha(int r, int g, int b, ChromaSettings s)
    {
        // Example: Tolerance 30 and Softness 50 give 60 distance units fully keyed plus a 60-unit
        // ramp. The feather never drops below 1, so the division below is never by zero.
        var (below, feather) = Thresholds(s);
        var dr = r - s.KeyR; var dg = g - s.KeyG; var db = b - s.KeyB;
        var distance = Math.Sqrt(dr * dr + dg * dg + db * db);
        if (distance < below) return 0;
        // A distance of 90 with those thresholds gives 30/60 of 255, which is 127.5 and rounds to
        // 128.
        if (distance < below + feather) return (int)Math.Round((distance - below) / feather * 255, MidpointRounding.AwayFromZero);
        return 255;
    }

    /// <summary>Trekt het dominante sleutelkanaal terug naar het gemiddelde van de andere twee.</summary>
    public static (int R, int G, int B) Despill(int r, int g, int b, ChromaSettings s)
    {
        var strength = Math.Clamp(s.Despill, 0, 100) / 100.0;
        if (strength <= 0) return (r, g, b);

        // Ties go to green, so a key with equal green and blue despills green, and a red-dominant
        // key despills nothing.
        bool greenDominant = s.KeyG >= s.KeyR && s.KeyG >= s.KeyB;
        bool blueDominant = s.KeyB > s.KeyR && s.KeyB > s.KeyG;

        if (greenDominant && g > (r + b) / 2.0)
        {
            var target = (r + b) / 2.0;
            g = (int)Math.Round(g + (target - g) * strength, MidpointRounding.AwayFromZero);
        }
        else if (blueDominant && b > (r + g) / 2.0)
        {
            var target = (r + g) / 2.0;
            b = (int)Math.Round(b + (target - b) * strength, MidpointRounding.AwayFromZero);
        }
        return (r, g, b);
    }

    /// <summary>
    /// Samenvoeg + sleutel + despill over twee BGRA-buffers (onderwerp + achtergrond), zelfde
    /// formaat. Het onderwerp wint overal waar het niet transparant is; de uitvoer is dekkend.
    /// </summary>
    public static byte[] Composite(ReadOnlySpan<byte> subject, ReadOnlySpan<byte> background, int width, int height, ChromaSettings s)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        // checked throws OverflowException instead of wrapping when the dimensions are very large.
        var pixels = checked(width * height * 4);
        if (subject.Length < pixels || background.Length < pixels)
            throw new ArgumentException("Pixelbuffer te klein.");

        var result = new byte[pixels];
        for (int i = 0; i < pixels; i += 4)
        {
            int b = subject[i]; int g = subject[i + 1]; int r = subject[i + 2];
            var alpha = Alpha(r, g, b, s);
            // Fully keyed pixels skip despill because the background replaces them anyway.
            if (alpha > 0)
            {
                (r, g, b) = Despill(r, g, b, s);
            }
            result[i] = Blend(b, background[i], alpha);
            result[i + 1] = Blend(g, background[i + 1], alpha);
            result[i + 2] = Blend(r, background[i + 2], alpha);
            // The subject's own alpha byte is ignored, and the output is always opaque.
            result[i + 3] = 255;
        }
        return result;
    }

    private static byte Blend(int fg, int bg, int alpha) =>
        (byte)Math.Clamp((int)Math.Round((fg * alpha + bg * (255 - alpha)) / 255.0, MidpointRounding.AwayFromZero), 0, 255);

    /// <summary>
    /// Cover-schaling van de bron naar <c>dst</c>, gecentreerd - de grootste van de twee
    /// schaalfactoren, en dan de overschietende marge gelijk verdelen over de twee kanten.
    /// Geeft de bron-rechthoek terug, niet de canvas.
    /// </summary>
    public static (double SourceX, double SourceY, double Width, double Height) CoverSource(
        int srcW, int srcH, int dstW, int dstH)
    {
        if (srcW <= 0 || srcH <= 0 || dstW <= 0 || dstH <= 0) throw new ArgumentOutOfRangeException(nameof(srcW));
        var scale = Math.Max(dstW / (double)srcW, dstH / (double)srcH);
        var width = dstW / scale;
        var height = dstH / scale;
        // Example: 1920x1080 into 1080x1080 gives scale 1 and a 1080-wide source rectangle
        // starting at x 420.
        return ((srcW - width) / 2.0, (srcH - height) / 2.0, width, height);
    }
}
