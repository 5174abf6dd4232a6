namespace CydaTro.Core.Payments;

/// <summary>Pure routing for HTTP-intake keystroke deltas (spec v2.6 §6.2):
/// a non-cash credit is loaded by the SERVER, a cash delta goes to the
/// CASH_REQUEST/CASH_BOOK file book. CASH is LCD money: the server must
/// never place credits for it.</summary>
public static class Ci2KeystrokeBooking
{
    public readonly record struct Booking(bool ServerCredit, bool CashBook);

    /// <summary>A delta that cannot be attributed to any channel keeps the
    /// historic behaviour.</summary>
    public static Booking Plan(IEnumerable<string> channelSources)
    {
        // Blank sources are dropped first, so ["cash", ""] still counts as cash only.
        var sources = channelSources.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        // An empty list never reaches the cash book, and neither does any mix with a non-cash
        // source. The comparison is case-sensitive.
        var cashOnly = sources.Count > 0 && sources.All(s => s == "cash");
        return new Booking(!cashOnly, cashOnly);
    }
}
