using System;
using System.Collections.Generic;
using System.Threading;

namespace CydaTro.Core.Printing;

/// <summary>
/// Calm pre-print resolution check: maps each photo box from the render contract
/// to a source-pixel budget. Soft preflight — warn and log, never block the
/// printer on a guess. Pure and side-free except <see cref="Publish"/>.
/// </summary>
public static class PrintQualityGate
{
    public const int WarnDpi = 250;
    public const int LowDpi = 180;
    public const double LongSideInches = 6.0;

    public sealed record Slot(double XPct, double YPct, double WidthPct, double HeightPct);
    public sealed record Result(int MinDpi, string Level, int SourceWidth, int SourceHeight, string Reason);

    /// <summary>Effective photo DPI for one slot. 0 when unmeasurable.</summary>
    public static int SlotDpi(int canvasW, int canvasH, Slot slot, int srcW, int srcH)
    {
        if (canvasW <= 0 || canvasH <= 0 || srcW <= 0 || srcH <= 0) return 0;
        // The canvas's long side is taken as 6 inches. For a 1800x1200 canvas that gives 300
        // px/inch, so a 50%x50% slot is 3x2 inches. A 1200x900 source then gives min(400, 450) =
        // 400 dpi.
        var pxPerInch = Math.Max(canvasW, canvasH) / LongSideInches;
        var slotWIn = canvasW * slot.WidthPct / 100.0 / pxPerInch;
        var slotHIn = canvasH * slot.HeightPct / 100.0 / pxPerInch;
        if (slotWIn <= 0 || slotHIn <= 0) return 0;
        var byW = srcW / slotWIn;
        var byH = srcH / slotHIn;
        // The smaller axis limits sharpness. The 1e-6 keeps a float result like 299.9999999 from
        // flooring to 299.
        return (int)Math.Floor(Math.Min(byW, byH) + 1e-6);
    }

    /// <summary>Worst-case DPI over every slot; slots beyond the last source reuse it.</summary>
    public static Result Evaluate(
        int canvasW, int canvasH,
        IReadOnlyList<Slot> slots,
        IReadOnlyList<(int W, int H)> sources)
    {
        if (slots.Count == 0 || sources.Count == 0)
            return new Result(0, "unknown", 0, 0, "Geen fotovakken of foto's om te meten.");

        var best = int.MaxValue;
        (int W, int H) bestSrc = sources[0];
        for (var i = 0; i < slots.Count; i++)
        {
            // Slots beyond the last source reuse the last source.
            var src = sources[Math.Min(i, sources.Count - 1)];
            var d = SlotDpi(canvasW, canvasH, slots[i], src.W, src.H);
            // Unmeasurable slots (0) are skipped. Strict < keeps the earliest slot when two slots
            // tie.
            if (d > 0 && d < best) { best = d; bestSrc = src; }
        }
        // Reached only when every slot was unmeasurable.
        if (best == int.MaxValue)
            return new Result(0, "unknown", 0, 0, "Fotovakken konden niet gemeten worden.");

        // Below 180 is low, 180 to 249 is warn, and 250 or more is ok.
        var level = best < LowDpi ? "low" : best < WarnDpi ? "warn" : "ok";
        var reason = level == "ok"
            ? $"Camerafoto {bestSrc.W}x{bestSrc.H} geeft {best} dpi in het kleinste fotovak."
            : $"Camerafoto {bestSrc.W}x{bestSrc.H} geeft maar {best} dpi in het kleinste fotovak; de camera levert te weinig pixels voor dit vak. Gebruik een camera met hogere resolutie of een groter fotovak.";
        return new Result(best, level, bestSrc.W, bestSrc.H, reason);
    }

    private static Result? _last;

    /// <summary>Most recent result; null when no assessment ran yet.</summary>
    public static Result? Last => Volatile.Read(ref _last);

    /// <summary>
    /// Volatile write and read let other threads see the most recently published result.
    /// </summary>
    public static void Publish(Result r) => Volatile.Write(ref _last, r);
}
