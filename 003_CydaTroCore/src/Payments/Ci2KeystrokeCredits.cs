namespace CydaTro.Core.Payments;

using System.Globalization;

/// <summary>Pure interpretation of the keystroke credit counter showing in the
/// vendor's own window (spec §4.5/§4.9). The counter is the same information as
/// the documented passive HTTP cash channel (set change = file write), so every
/// take yields an idempotent key. The money rules (only the highest parseable
/// number, growth-only, partial budget caps the delta) stay in the Kiosk.</summary>
public static class Ci2KeystrokeCredits
{
    public sealed record Take(string Key, int Units);

    /// <summary>Digits only, invariant formatting: blank means "no keystroke
    /// info" (a timeout must never read as zero, spec §4.6).</summary>
    public static bool TryParse(string? text, out int value)
    {
        value = 0;
        var trimmed = text?.Trim();
        if (string.IsNullOrEmpty(trimmed)
            || !int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out value))
        {
            return false;
        }
        // Values above 100,000 fail like unreadable text, even though the out value already holds
        // the parsed number.
        return value is >= 0 and <= 100_000;
    }

    /// <summary>Non-null only when the currently displayed total is higher than
    /// the last seen one (a raised pin is debited exactly once, alternating
    /// 1/2/1/2/1 = 7 applies in any order). A lower total never take: the
    /// baseline resets instead.</summary>
    public static Take? Evaluate(int lastSeen, string? currentText, DateTimeOffset fileWriteTime)
    {
        // An equal or lower total gives no take; a lower total only moves the baseline down
        // through NextBaseline.
        if (!TryParse(currentText, out var total) || total <= lastSeen)
        {
            return null;
        }
        // Example: baseline 3, display 7 gives 4 units and key "ci2ks:<ticks>:3:7". Re-reading the
        // same file write yields the same key.
        return new Take(string.Create(CultureInfo.InvariantCulture,
            $"ci2ks:{fileWriteTime.UtcTicks}:{lastSeen}:{total}"), total - lastSeen);
    }

    /// <summary>The new baseline: unparseable reads leave it untouched.</summary>
    public static int NextBaseline(int lastSeen, string? currentText)
    {
        return TryParse(currentText, out var total) ? total : lastSeen;
    }

    /// <summary>A take converts with the price the vendor itself set via its own
    /// settings (units × that price, not the Booth's settings, spec §4.9).</summary>
    public static long AmountCents(Take take, int centsPerUnit)
    {
        // A price of zero or below counts as 1 cent. The long cast keeps 100,000 units times a
        // large price from overflowing int; 4 units at 50 gives 200.
        return (long)take.Units * Math.Max(centsPerUnit, 1);
    }
}
