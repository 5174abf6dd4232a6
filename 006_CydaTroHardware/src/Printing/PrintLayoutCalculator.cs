/*
 * Geometry helpers for placing a photo on a sheet. StripSlots decides whether a sheet holds one
 * picture or two strips side by side. GeometryProblem checks the image aspect against the first
 * slot with a 3% tolerance, and PlanLandscape tries both orientations through GeometryProblem.
 * Calculate fits or fills an image centred in a target rectangle.
 */
namespace CydaTro.Hardware.Printing;

using System;
using System.Collections.Generic;

public static class PrintLayoutCalculator
{
    public static IReadOnlyList<PrintRectangleF> StripSlots(int imageWidth, int imageHeight, float x, float y, float width, float height, bool doubleStrip)
    {
        var single = new PrintRectangleF(x, y, width, height);
        if (!doubleStrip || imageWidth <= 0 || imageHeight <= 0 || width <= 0 || height <= 0)
        {
            return [single];
        }
        // Splitting needs an image near 1:3 and a sheet near 2:3 in the same orientation. For
        // example, a 600x1800 image on a 400x600 target gives aspects 3 and 1.5, so it yields two
        // 200x600 slots at x 0 and x 200.
        var imageAspect = (double)Math.Max(imageWidth, imageHeight) / Math.Min(imageWidth, imageHeight);
        var paperAspect = (double)Math.Max(width, height) / Math.Min(width, height);
        var imageVertical = imageHeight >= imageWidth;
        var paperVertical = height >= width;
        if (imageVertical != paperVertical || imageAspect < 2.7 || imageAspect > 3.3 || paperAspect < 1.35 || paperAspect > 1.65)
        {
            return [single];
        }
        return paperVertical
            ? [new(x, y, width / 2, height), new(x + width / 2, y, width / 2, height)]
            : [new(x, y, width, height / 2), new(x, y + height / 2, width, height / 2)];
    }

    public static string? GeometryProblem(int imageWidth, int imageHeight, int paperWidth, int paperHeight, bool landscape, bool doubleStrip)
    {
        if (imageWidth <= 0 || imageHeight <= 0)
        {
            return "image_invalid";
        }
        if (paperWidth <= 0 || paperHeight <= 0)
        {
            return "paper_unknown";
        }
        // Paper sizes are treated as hundredths of an inch, since the message divides them by 100,
        // and landscape swaps them before the check.
        var targetWidth = landscape ? paperHeight : paperWidth;
        var targetHeight = landscape ? paperWidth : paperHeight;
        var slot = StripSlots(imageWidth, imageHeight, 0, 0, targetWidth, targetHeight, doubleStrip)[0];
        var imageAspect = (double)imageWidth / imageHeight;
        var slotAspect = (double)slot.Width / slot.Height;
        // For example, a 600x1800 image on 400x600 paper with doubleStrip gives a 200x600 slot and
        // a ratio of 1, so there is no problem. Without doubleStrip the slot is 400x600, and the
        // ratio of 0.5 exceeds 0.03.
        if (Math.Abs(imageAspect / slotAspect - 1) > 0.03)
        {
            return $"aspect_mismatch: beeld {imageWidth}x{imageHeight}, vel {targetWidth / 100f:0.##}x{targetHeight / 100f:0.##} inch";
        }
        return null;
    }

    public static bool? PlanLandscape(int imageWidth, int imageHeight, int paperWidth, int paperHeight, bool doubleStrip)
    {
        if (imageWidth <= 0 || imageHeight <= 0 || paperWidth <= 0 || paperHeight <= 0)
        {
            return null;
        }
        // The first guess rotates exactly when image and paper orientations differ, so a 1800x600
        // image on 400x600 paper tries landscape first and passes with two 600x200 slots.
        var preferred = (imageHeight >= imageWidth) != (paperHeight >= paperWidth);
        if (GeometryProblem(imageWidth, imageHeight, paperWidth, paperHeight, preferred, doubleStrip) is null)
        {
            return preferred;
        }
        if (GeometryProblem(imageWidth, imageHeight, paperWidth, paperHeight, !preferred, doubleStrip) is null)
        {
            return !preferred;
        }
        return null;
    }

    /// <summary>
    /// Negative hard margins are clamped to zero, and the offset moves the rectangle back by the
    /// margin, so it covers the whole page when drawing starts at the printable corner.
    /// </summary>
    public static PrintRectangleF PaperTarget(float pageWidth, float pageHeight, float hardMarginX, float hardMarginY)
        => new(-Math.Max(0, hardMarginX), -Math.Max(0, hardMarginY), pageWidth, pageHeight);

    public static PrintRectangleF Calculate(float imageWidth, float imageHeight, float targetX, float targetY, float targetWidth, float targetHeight, PhotoScaleMode scaleMode)
    {
        if (imageWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(imageWidth));
        }
        if (imageHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(imageHeight));
        }
        if (targetWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetWidth));
        }
        if (targetHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetHeight));
        }

        var widthRatio = targetWidth / imageWidth;
        var heightRatio = targetHeight / imageHeight;
        // Fill takes the larger ratio and may overflow the target, while any other mode takes the
        // smaller ratio and fits inside. For example, 600x1800 into 400x600 fits as 200x600 at x
        // offset 100, or fills as 400x1200 at y offset -300.
        var ratio = scaleMode == PhotoScaleMode.Fill ? Math.Max(widthRatio, heightRatio) : Math.Min(widthRatio, heightRatio);
        var width = imageWidth * ratio;
        var height = imageHeight * ratio;
        return new(
            targetX + (targetWidth - width) / 2,
            targetY + (targetHeight - height) / 2,
            width,
            height);
    }
}
