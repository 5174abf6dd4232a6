namespace CydaTro.Core.Payments;

/// <summary>CI2 keystroke guest-lock decisions, kept pure so the safety
/// behaviour is unit-testable without the WPF kiosk.</summary>
public static class Ci2GuestAdmission
{
    /// <summary>The lock rule. "free" jobs never lock: the vendor may still
    /// send credit keystrokes for them and CASH/MIXED skip must release that
    /// exact session, so locking a free job would only block observation.
    /// </summary>
    public static bool LocksGuest(bool keystrokeConfigured, bool paid, string issueMode, bool ownedSession)
    {
        // All four conditions are required; a session already owned is never locked again.
        return keystrokeConfigured && paid && issueMode != "free" && !ownedSession;
    }

    /// <summary>Full lock admission needs the exact locker amount from the
    /// route: a higher keystroke total would otherwise replace
    /// a configured price-key lock with an arbitrary amount.</summary>
    public static bool FullPayment(int priceCents, long amountCents) => priceCents > 0 && amountCents == priceCents;

    /// <summary>Input out of a guest-locked session still serves the vendor
    /// service gestures (a second poll owner is refused by the vendor).</summary>
    public static bool BlocksInput(bool locked, bool serviceEntry) => locked && !serviceEntry;

    /// <summary>Whether a polled line is keystroke-authenticated
    /// (`ci2:ci2kk:N` unit credit, `ci2:ci2ks:UTC:BASE:TOTAL` cash, or the
    /// documented owner-info cash count confirmation).</summary>
    public static bool IsKeystrokeIntent(string? key)
    {
        // Null never matches, and prefixes are ordinal and case-sensitive. The owner prefix needs
        // its own test because "ci2ks-" does not start with "ci2ks:".
        return key is not null && (key.StartsWith("ci2:ci2kk:", StringComparison.Ordinal)
            || key.StartsWith("ci2:ci2ks:", StringComparison.Ordinal)
            || key.StartsWith("ci2:ci2ks-owner:", StringComparison.Ordinal));
    }
}
