/*
 * Draws a 2x6 inch calibration strip in memory and returns it as JPEG bytes.
 */
namespace CydaTro.Hardware.Printing;

using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

/// <summary>Eenvoudige kalibratiefoto: portret 600x1800 (2:6) met randlijn en hoekmarkeringen.
/// Hiermee zie je op papier of het formaat klopt en of er nog marge wegvalt.</summary>
public static class PrintCalibrationImage
{
    public const int Width = 600;
    public const int Height = 1800;

    public static byte[] CreateJpeg(string label)
    {
        using var bitmap = new Bitmap(Width, Height);
        // At 300 dpi the 600x1800 pixel bitmap corresponds to exactly 2x6 inch.
        bitmap.SetResolution(300, 300);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            using var border = new Pen(Color.Black, 6);
            // The 6 pixel pen is centred on the path, so an inset of 3 puts the border's outer
            // edge on the bitmap edge on all four sides.
            g.DrawRectangle(border, 3, 3, Width - 6, Height - 6);
            // Each corner gets a differently coloured square, so rotation or mirroring on the
            // printed sheet is visible.
            g.FillRectangle(Brushes.Red, 12, 12, 90, 90);
            g.FillRectangle(Brushes.Lime, Width - 102, 12, 90, 90);
            g.FillRectangle(Brushes.Blue, 12, Height - 102, 90, 90);
            g.FillRectangle(Brushes.Black, Width - 102, Height - 102, 90, 90);
            using var font = new Font(FontFamily.GenericSansSerif, 28, FontStyle.Bold, GraphicsUnit.Pixel);
            g.DrawString("TORRINIA kalibratie", font, Brushes.Black, 60, 840);
            // Labels longer than 40 characters are cut to 40, and a null label throws.
            g.DrawString(label.Length > 40 ? label[..40] : label, font, Brushes.Black, 60, 900);
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Jpeg);
        return stream.ToArray();
    }
}
