/*
 * Turns the outcome of one payment report into a plan (an action plus a short reason code), and
 * reads an ISO expiry timestamp as Unix milliseconds with a fallback value.
 */
using System.Globalization;

namespace CydaTro.Core.Payments;

public static class NayaxPulseReporting
{
    /// <summary>
    /// The checks run in a fixed order, so earlier flags win. A refused or simulated report is
    /// ignored even if ok is false. A duplicate is only marked processed even when creditId is set.
    /// Example: accepted, not simulated, ok, not duplicate, creditId "c1" gives StoreRelease with
    /// "granted".
    /// </summary>
    public static NayaxReportPlan Plan(bool accepted, bool simulated, bool ok, bool duplicate, string? creditId, string? reason)
    {
        if (!accepted) return new NayaxReportPlan(NayaxReportAction.Ignore, "refused_locally");
        if (simulated) return new NayaxReportPlan(NayaxReportAction.Ignore, "test_mode");
        if (!ok) return new NayaxReportPlan(NayaxReportAction.KeepWaiting, Safe(reason));
        if (duplicate) return new NayaxReportPlan(NayaxReportAction.MarkProcessedOnly, "duplicate");
        if (!string.IsNullOrWhiteSpace(creditId)) return new NayaxReportPlan(NayaxReportAction.StoreRelease, "granted");
        return new NayaxReportPlan(NayaxReportAction.KeepWaiting, "no_credit");
    }

    public static NayaxReportPlan TransportFailure() => new(NayaxReportAction.KeepWaiting, "transport_failure");

    /// <summary>
    /// Any reason outside this fixed set, including null, comes back as "unknown".
    /// </summary>
    private static string Safe(string? reason) => reason is "not_verified" or "not_approved" or "terminal_inactive"
        or "wrong_brand" or "bridge_untrusted" or "duplicate" or "no_device" or "test_mode" or "amount_invalid"
        or "expired" ? reason! : "unknown";

    /// <summary>
    /// A blank or unparsable string returns fallbackMs unchanged. An input such as "…+02:00" is
    /// converted to UTC before the milliseconds are taken.
    /// </summary>
    public static long ExpiryMs(string? isoExpiry, long fallbackMs)
        => !string.IsNullOrWhiteSpace(isoExpiry)
           && DateTimeOffset.TryParse(isoExpiry, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed.ToUnixTimeMilliseconds() : fallbackMs;
}
