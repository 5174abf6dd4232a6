/*
 * Loads an embedded JSON resource that maps icon names to SVG-style shape markup, once and on
 * first use, and turns each shape into a frozen WPF Geometry. Draw renders a named icon from its
 * 24-unit design grid, scaled to fit and centred in the given bounds.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace CydaTro.App;

/// <summary>Vector icons embedded as a resource in the app.</summary>
internal static class NativeStripIcons
{
    /// <summary>
    /// Lazy defers parsing until the first Draw; a missing or invalid resource throws at that
    /// point.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, Geometry[]>> Icons = new(LoadIcons);

    private static IReadOnlyDictionary<string, Geometry[]> LoadIcons()
    {
        using var stream = typeof(NativeStripIcons).Assembly.GetManifestResourceStream("CydaTro.StripIconPaths.json")
            ?? throw new InvalidOperationException("Ingebouwde fotostripiconen ontbreken.");
        var paths = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)
            ?? throw new InvalidOperationException("Ingebouwde fotostripiconen zijn ongeldig.");
        return paths.ToDictionary(pair => pair.Key, pair =>
        {
            // Wrapping the value in a root element lets one icon hold several sibling shapes.
            var icon = XElement.Parse("<icon>" + pair.Value + "</icon>");
            return icon.Elements().Select(ParseShape).ToArray();
        }, StringComparer.Ordinal);
    }

    private static Geometry ParseShape(XElement element)
    {
        // An unknown element throws, which fails the whole icon load. For rect, rx and ry fall
        // back to each other, so rx=2 alone gives corners of 2 by 2.
        Geometry geometry = element.Name.LocalName switch
        {
            "path" => Geometry.Parse((string?)element.Attribute("d") ?? ""),
            "circle" => new EllipseGeometry(new Point(D(element, "cx"), D(element, "cy")), D(element, "r"), D(element, "r")),
            "ellipse" => new EllipseGeometry(new Point(D(element, "cx"), D(element, "cy")), D(element, "rx"), D(element, "ry")),
            "line" => new LineGeometry(new Point(D(element, "x1"), D(element, "y1")), new Point(D(element, "x2"), D(element, "y2"))),
            "rect" => new RectangleGeometry(new Rect(D(element, "x"), D(element, "y"), D(element, "width"), D(element, "height")), D(element, "rx", D(element, "ry")), D(element, "ry", D(element, "rx"))),
            _ => throw new InvalidOperationException("Onbekende fotostripicoonvorm: " + element.Name.LocalName)
        };
        // Freezing makes each cached geometry immutable so the same instances can be reused on
        // every draw.
        geometry.Freeze();
        return geometry;
    }

    internal static void Draw(DrawingContext drawing, string name, Rect bounds, Brush? stroke, Brush? fill, double strokeWidth)
    {
        // Unknown names fall back to "star"; if the resource has no "star", the indexer throws.
        var shapes = Icons.Value.TryGetValue(name, out var found) ? found : Icons.Value["star"];
        double size = Math.Min(bounds.Width, bounds.Height);
        // Bounds of 48x32 give size 32, scale 32/24 ≈ 1.333 and an x offset of (48-32)/2 = 8.
        double scale = size / 24.0;
        // A negative stroke width is clamped to 0.
        var pen = new Pen(stroke, Math.Max(0, strokeWidth)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        drawing.PushTransform(new MatrixTransform(scale, 0, 0, scale, bounds.X + (bounds.Width - size) / 2.0, bounds.Y + (bounds.Height - size) / 2.0));
        foreach (var shape in shapes) drawing.DrawGeometry(fill, pen, shape);
        // Pop undoes the transform pushed above, so later drawing is not scaled.
        drawing.Pop();
    }

    /// <summary>
    /// The invariant culture means "1.5" parses the same under any locale; a missing or unparsable
    /// attribute yields the fallback.
    /// </summary>
    private static double D(XElement element, string name, double fallback = 0)
        => double.TryParse((string?)element.Attribute(name), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : fallback;
}
