namespace CydaTro.Core.Printing;

/// <summary>
/// A manually set media count, decremented by one per confirmed
/// report of a completed print. Never claims a device
/// counter value — when the operator has not set one, it stays Unknown.
/// </summary>
public sealed record ManualMediaState(
    int? CapacitySheets,
    int? CurrentSheets,
    string Profile,
    int? LowStockThreshold,
    MediaCountSource Source,
    DateTimeOffset? UpdatedAtUtc)
{
    public const string OneUp = "1up";
    public const string TwoUp = "2up";

    public static ManualMediaState Unknown(string profile = OneUp)
        => new(null, null, profile, null, MediaCountSource.Unknown, null);
}

public static class ManualMediaCounter
{
    public static int? StripsRemaining(ManualMediaState state)
    {
        // An unset count yields null rather than zero, so an Unknown state never reports zero
        // strips.
        if (state.CurrentSheets is not { } sheets) return null;
        // Only "2up", in any letter case, doubles the count, e.g. 12 sheets give 24 strips; any
        // other profile text counts one strip per sheet.
        return string.Equals(state.Profile, ManualMediaState.TwoUp, StringComparison.OrdinalIgnoreCase)
            ? sheets * 2
            : sheets;
    }

    /// <summary>
    /// Null unless both the count and the threshold are set. The threshold is inclusive, so 5
    /// sheets with a threshold of 5 is low.
    /// </summary>
    public static bool? IsLowStock(ManualMediaState state)
        => state.CurrentSheets is { } sheets && state.LowStockThreshold is { } threshold
            ? sheets <= threshold
            : null;

    public static string SourceLabel(MediaCountSource source) => source switch
    {
        MediaCountSource.Measured => "Printer gemeten",
        MediaCountSource.Manual => "Handmatige telling",
        _ => "Onbekend",
    };

    /// <summary>
    /// Only a confirmed report (state == "submitted") on a new,
    /// non-duplicate print counts towards the count. Any other state and
    /// duplicates leave the count untouched.
    /// </summary>
    public static bool ShouldDecrementForPrintReport(string? reportState, bool duplicate)
        => reportState == "submitted" && !duplicate;

    public static ManualMediaState ApplyConfirmedPrint(ManualMediaState state, DateTimeOffset now)
    {
        // An unknown count stays unknown. Printing never turns it into a number, and the state is
        // returned unchanged.
        if (state.CurrentSheets is not { } sheets) return state;
        // Floored at zero so extra confirmed prints never drive the count negative. Source is left
        // as it was.
        return state with { CurrentSheets = Math.Max(0, sheets - 1), UpdatedAtUtc = now };
    }

    /// <summary>
    /// A negative entry is stored as 0, and setting any count marks the source Manual.
    /// </summary>
    public static ManualMediaState SetManualCount(ManualMediaState state, int sheets, DateTimeOffset now)
        => state with { CurrentSheets = Math.Max(0, sheets), Source = MediaCountSource.Manual, UpdatedAtUtc = now };

    /// <summary>
    /// Any value other than "2up" (case-insensitive) becomes "1up", so Profile only ever holds one
    /// of the two constants.
    /// </summary>
    public static ManualMediaState SetProfile(ManualMediaState state, string profile)
        => state with { Profile = string.Equals(profile, ManualMediaState.TwoUp, StringComparison.OrdinalIgnoreCase)
            ? ManualMediaState.TwoUp
            : ManualMediaState.OneUp };

    public static ManualMediaState SetCapacityAndThreshold(ManualMediaState state, int? capacity, int? lowStockThreshold)
        => state with { CapacitySheets = capacity, LowStockThreshold = lowStockThreshold };
}

public static class NativePrintRequest
{
    public static string Id(string sessionId, string product, string sha256)
    {
        // The id embeds the inputs exactly as given. A hash in another letter case, or a GUID in
        // another accepted format, produces a different id.
        if (!Guid.TryParse(sessionId, out _) ||
            product != "strip" ||
            sha256.Length != 64 ||
            sha256.Any(c => !Uri.IsHexDigit(c)))
            throw new ArgumentException("native_print_identity_invalid");
        return $"native-print:{sessionId}:{product}:{sha256}";
    }
}
