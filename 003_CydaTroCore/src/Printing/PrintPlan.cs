namespace CydaTro.Core.Printing;

/// <summary>
/// One rectangle on the output sheet, in output pixels (float for the fit math; the image encoder
/// rasterizes it). Defined here so the planner below produces it without depending on the
/// image library — and so its maths are testable without one.
/// </summary>
public readonly record struct PlanSlot(float X, float Y, float Width, float Height);

/// <summary>
/// The one answer "put this image on that paper, this many times". Slots() is a pure function.
/// </summary>
public static class PrintPlan
{
    /// <summary>A source aspect above this is refused before any pixel is read.</summary>
    public const double MaxSourceAspect = 8.0;

    /// <summary>A printed output that misses its paper slot aspect by more than this is letterboxed
    /// (fit) — never cover-cropped — and says so.</summary>
    public const double ExactTolerance = 0.03;

    /// <summary>How many outputs one template-layout source produces: two for the 2inch
    /// strip routes and duplicated prints, otherwise one.</summary>
    public static int OutputsPerSheet(string? cutMode, bool duplicateStrip = false)
    {
        // Null counts as empty. Case and surrounding whitespace are ignored.
        bool strip = (cutMode ?? "").Trim().ToLowerInvariant()
            is "2inch" or "split" or "strip_2inch";
        return strip || duplicateStrip ? 2 : 1;
    }

    /// <summary>A source aspect consistent with a full paper-aspect layout (long/short between
    /// 1.3 and 1.7).</summary>
    public static bool LooksLikeFullSheet(int imageWidth, int imageHeight)
    {
        if (imageWidth <= 0 || imageHeight <= 0) return false;
        // 1800x1200 gives 1.5, a full sheet. 600x1800 gives 3.0, not one.
        double aspect = (double)Math.Max(imageWidth, imageHeight) / Math.Min(imageWidth, imageHeight);
        return aspect is >= 1.3 and <= 1.7;
    }

    /// <summary>What a print of this size would do, named. Also checks orientation both ways and
    /// picks the one whose slot aspect is closest to the source.</summary>
    public static PrintPreflight Preflight(int imageWidth, int imageHeight, int paperWidth, int paperHeight,
        int outputsPerSheet, bool prerenderedDuplicated)
    {
        // Any other count is clamped into 1..2 before planning.
        int outputs = Math.Clamp(outputsPerSheet, 1, 2);
        PrintPreflight Fail(string reason) => new(false, reason,
            PrintSourceKind.FullSheet, outputs, 0, false,
            imageWidth, imageHeight, paperWidth, paperHeight, 0, 0, 0, false);
        if (imageWidth <= 0 || imageHeight <= 0) return Fail("image_invalid");
        if (paperWidth <= 0 || paperHeight <= 0) return Fail("paper_unknown");
        // 100x900 is 9:1, above 8, and is refused.
        if ((double)Math.Max(imageWidth, imageHeight) / Math.Min(imageWidth, imageHeight) > MaxSourceAspect)
            return Fail($"aspect_unsupported: beeld {imageWidth}x{imageHeight}");

        // A prerendered duplicate or a full-sheet-shaped source is placed once, even on a
        // two-output plan.
        bool stripLayout = outputs == 2 && !prerenderedDuplicated && !LooksLikeFullSheet(imageWidth, imageHeight);
        int placements = stripLayout ? 2 : 1;
        double source = (double)imageWidth / imageHeight;
        PrintPreflight? best = null;
        foreach (var landscape in new[] { false, true })
        {
            int width = landscape ? paperHeight : paperWidth;
            int height = landscape ? paperWidth : paperHeight;
            // Both slots are the same size, so the first slot stands for both.
            var slot = Slots(0, 0, width, height, placements)[0];
            // Paper 400x600 with two placements gives portrait slots of 200x600 (0.333). A
            // 600x1800 source matches with mismatch 0. In landscape the slots are 600x200 (3.0),
            // giving |0.333/3 - 1| = 0.889.
            double mismatch = Math.Abs(source / (slot.Width / slot.Height) - 1);
            // Landscape must be better by more than 1e-9, so a tie keeps portrait.
            if (best is null || mismatch < best.AspectMismatch - 1e-9)
                best = new PrintPreflight(true, mismatch <= ExactTolerance ? "ok" : "ok_fit_letterbox",
                    stripLayout ? PrintSourceKind.StripLayout : PrintSourceKind.FullSheet,
                    outputs, placements, landscape, imageWidth, imageHeight, width, height,
                    slot.Width, slot.Height, mismatch, mismatch > ExactTolerance);
        }
        return best!;
    }

    /// <summary>The output slots for `placements` placements in a region: a portrait (or square)
    /// region splits left/right into two strips, a landscape region splits top/bottom.
    /// One placement fills the region.</summary>
    public static IReadOnlyList<PlanSlot> Slots(float x, float y, float width, float height, int placements)
    {
        // A single placement or an empty region keeps the whole region as one slot.
        if (placements < 2 || width <= 0 || height <= 0)
            return [new PlanSlot(x, y, width, height)];
        // A square region splits left/right, like a portrait one.
        return height >= width
            ? [new PlanSlot(x, y, width / 2, height), new PlanSlot(x + width / 2, y, width / 2, height)]
            : [new PlanSlot(x, y, width, height / 2), new PlanSlot(x, y + height / 2, width, height / 2)];
    }
}
