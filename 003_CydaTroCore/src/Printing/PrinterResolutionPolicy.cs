using System.Collections.Generic;

namespace CydaTro.Core.Printing;

/// <summary>
/// Pure policy for multi-match printer resolution: prefer the candidate advertising the largest area.
/// Kept free of COM/RAS so it is unit-testable and shared by every resolution call site.
/// </summary>
public static class PrinterResolutionPolicy
{
    /// <summary>
    /// Index of the resolution with the greatest area (<c>Width*Height</c>); <c>null</c> when
    /// none is usable. Non-positive presets are ignored, and the FIRST best wins ties — a stable
    /// order that matches the prior first-match behavior. Long arithmetic so enormous (corrupted)
    /// values cannot overflow into a small/negative area.
    /// </summary>
    public static int? Best(IReadOnlyList<(int Width, int Height)> resolutions)
    {
        int? best = null;
        // Starting at zero means only a positive area can win, so an empty list or all-invalid
        // entries returns null.
        long bestArea = 0;
        for (var i = 0; i < resolutions.Count; i++)
        {
            var (w, h) = resolutions[i];
            if (w <= 0 || h <= 0)
                continue;
            // long: (w*h) cannot overflow 64 bits from two 32-bit values.
            var area = (long)w * h;
            // Strict greater-than keeps the earlier index on ties: for [(4,3),(6,2)] both areas
            // are 12, so the result is 0.
            if (area > bestArea)
            {
                bestArea = area;
                best = i;
            }
        }
        return best;
    }
}
