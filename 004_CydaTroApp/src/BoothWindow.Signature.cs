using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>The guest's drawn signature as a PNG data URL, drawn dark on white at the canvas's size.</summary>
    private static string EncodeSignature(InkCanvas ink)
    {
        var width = Math.Max(1, (int)Math.Ceiling(ink.ActualWidth));
        var height = Math.Max(1, (int)Math.Ceiling(ink.ActualHeight));
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            ink.Strokes.Draw(drawing);
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return SignatureEncoding.Prefix + Convert.ToBase64String(stream.ToArray());
    }
}

/// <summary>The stored form of a signature answer: a PNG data URL that fits a survey answer.</summary>
internal static class SignatureEncoding
{
    internal const string Prefix = "data:image/png;base64,";

    /// <summary>Survey answers hold at most this many characters.</summary>
    private const int MaxLength = 100000;

    /// <summary>
    /// Checks the data URL holds a PNG and fits an answer; a signature that is too large is
    /// scaled down until it fits.
    /// </summary>
    internal static string Normalize(string dataUrl)
    {
        if (!dataUrl.StartsWith(Prefix, StringComparison.Ordinal))
            throw new InvalidOperationException("signature_invalid");
        var png = Convert.FromBase64String(dataUrl[Prefix.Length..]);
        if (png.Length < 8 || png[0] != 0x89 || png[1] != (byte)'P' || png[2] != (byte)'N' || png[3] != (byte)'G')
            throw new InvalidOperationException("signature_invalid");
        while (Prefix.Length + (png.Length + 2) / 3 * 4 > MaxLength)
            png = Halve(png);
        return Prefix + Convert.ToBase64String(png);
    }

    private static byte[] Halve(byte[] png)
    {
        using var input = new MemoryStream(png);
        var frame = BitmapFrame.Create(input, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        if (frame.PixelWidth < 2 || frame.PixelHeight < 2) throw new InvalidOperationException("signature_too_large");
        var smaller = new TransformedBitmap(frame, new ScaleTransform(0.5, 0.5));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(smaller));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
