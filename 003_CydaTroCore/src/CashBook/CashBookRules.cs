using System.Globalization;

namespace CydaTro.Core.CashBook;

public static class CashBookRules
{
    public const int MaxReasonLength = 200;
    /// <summary>
    /// 1_000_000_00 is 100,000,000 minor units. The same bound limits parsed input and each entry,
    /// in both directions.
    /// </summary>
    public const long MaxAmountMinor = 1_000_000_00; // 1,000,000.00 — sanity, not a business limit

    /// <summary>
    /// Entries that belong to the currently-open cash session for this
    /// booth and currency: everything since the last opening. A session
    /// that was never opened has none.
    /// </summary>
    public static List<CashEntry> CurrentPeriod(IEnumerable<CashEntry> entries, string boothId, string currency)
    {
        // OrderBy is stable, so entries with the same CreatedUtc keep their input order.
        var all = entries.Where(e => e.BoothId == boothId && e.Currency == currency)
            .OrderBy(e => e.CreatedUtc).ToList();
        var openingIndex = all.FindLastIndex(e => e.Kind == CashEntryKind.Opening);
        // Skip keeps the opening entry itself, so its amount seeds the expected balance. With no
        // opening at all, the result is empty.
        return openingIndex < 0 ? [] : all.Skip(openingIndex).ToList();
    }

    /// <summary>
    /// Whether a new entry is allowed. Returns null when fine, otherwise a
    /// short Dutch reason — the text goes straight to the operator, so it is
    /// phrased for them, not for logs.
    /// </summary>
    public static string? Validate(CashEntryRequest r, IReadOnlyList<CashEntry> existing)
    {
        // A blank key or one longer than 120 characters is refused before anything else is
        // checked.
        if (string.IsNullOrWhiteSpace(r.IdempotencyKey) || r.IdempotencyKey.Length > 120)
            return "Ongeldige boekingssleutel.";
        if (string.IsNullOrWhiteSpace(r.OperatorId))
            return "Geef aan wie de boeking doet.";
        if (string.IsNullOrWhiteSpace(r.BoothId))
            return "Booth ontbreekt.";
        if (r.Currency is null || r.Currency.Length != 3 || !r.Currency.All(char.IsAsciiLetterUpper))
            return "Valuta moet een code van drie hoofdletters zijn, bijvoorbeeld EUR.";
        if (r.Reason is { Length: > MaxReasonLength })
            return "Reden is te lang.";
        // The check is symmetric because corrections may be negative. The sign rules per kind
        // follow below.
        if (r.AmountMinor > MaxAmountMinor || r.AmountMinor < -MaxAmountMinor)
            return "Bedrag is te hoog voor één boeking.";

        // This holds all entries for the booth and currency, not only the current session.
        // CurrentPeriod and Balance narrow it further.
        var period = existing.Where(e => e.Currency == r.Currency && e.BoothId == r.BoothId).ToList();
        var open = IsOpen(period);

        switch (r.Kind)
        {
            case CashEntryKind.Opening:
                if (r.AmountMinor < 0) return "Startbedrag mag niet negatief zijn.";
                if (open) return "De kas is al geopend. Sluit hem eerst af.";
                break;

            case CashEntryKind.CashIn or CashEntryKind.CashOut or CashEntryKind.Refund:
                if (r.AmountMinor <= 0) return "Bedrag moet groter dan nul zijn.";
                if (!open) return "Open eerst de kas.";
                // Only cash-in may go without a reason. Cash-out and refund need one.
                if (r.Kind != CashEntryKind.CashIn && string.IsNullOrWhiteSpace(r.Reason))
                    return "Geef een reden op.";
                break;

            case CashEntryKind.Correction:
                if (r.AmountMinor == 0) return "Correctie mag niet nul zijn.";
                if (string.IsNullOrWhiteSpace(r.Reason)) return "Geef een reden voor de correctie.";
                if (!open) return "Open eerst de kas. Een fout in een afgesloten kas corrigeer je in Beheer, niet in de lopende kas.";

                // A correction has to point at an entry of the open session
                // that it is correcting.
                var target = CurrentPeriod(period, r.BoothId, r.Currency)
                    .FirstOrDefault(e => e.Id == r.CorrectsEntryId);
                if (target is null)
                    return "Een correctie moet naar een boeking in de lopende kas verwijzen.";
                // Counts and closings move no money (SignedEffect gives 0), so correcting one
                // could not change the expected balance.
                if (target.Kind is CashEntryKind.Count or CashEntryKind.Closing)
                    return "Een telling corrigeer je door opnieuw te tellen.";
                break;

            case CashEntryKind.Count:
                if (r.AmountMinor < 0) return "Geteld bedrag mag niet negatief zijn.";
                if (!open) return "Open eerst de kas.";
                break;

            case CashEntryKind.Closing:
                if (r.AmountMinor < 0) return "Geteld bedrag mag niet negatief zijn.";
                if (!open) return "De kas is niet geopend.";
                break;

            default:
                return "Onbekend boekingstype.";
        }

        // A trial checked sum rejects an entry that would overflow the expected balance. Without
        // it, the checked sum in Balance would later throw for the whole session.
        var current = Balance(period, r.BoothId, r.Currency);
        try { _ = checked(current.ExpectedMinor + SignedEffect(r.Kind, r.AmountMinor)); }
        catch (OverflowException) { return "Bedrag is te hoog."; }

        return null;
    }

    /// <summary>
    /// What a movement does to the drawer: every refund and cash-out moves
    /// money away, every cash-in adds it, a correction moves it either way.
    /// Counts and closings do not move money.
    /// </summary>
    public static long SignedEffect(CashEntryKind kind, long amountMinor) => kind switch
    {
        CashEntryKind.Opening => amountMinor,
        CashEntryKind.CashIn => amountMinor,
        CashEntryKind.CashOut => -amountMinor,
        CashEntryKind.Refund => -amountMinor,
        CashEntryKind.Correction => amountMinor,
        _ => 0,
    };

    public static bool IsOpen(IEnumerable<CashEntry> entries) =>
        entries.Where(e => e.Kind is CashEntryKind.Opening or CashEntryKind.Closing)
               .OrderBy(e => e.CreatedUtc).LastOrDefault()?.Kind == CashEntryKind.Opening;

    public static CashBalance Balance(IReadOnlyList<CashEntry> entries, string boothId, string currency)
    {
        var period = CurrentPeriod(entries, boothId, currency);
        long expected = 0;
        long? counted = null;
        foreach (var e in period)
        {
            // The latest count or closing wins, and it never changes the expected amount. For
            // example, expected 12500 and counted 12000 give a difference of -500.
            if (e.Kind is CashEntryKind.Count or CashEntryKind.Closing)
                counted = e.AmountMinor;
            else
                expected = checked(expected + e.SignedEffectMinor);
        }
        // Open state is read from every entry of this booth and currency, not only the period.
        var open = IsOpen(entries.Where(e => e.BoothId == boothId && e.Currency == currency));
        return new CashBalance(currency, expected, counted, counted.HasValue ? counted.Value - expected : null, open);
    }

    /// <summary>
    /// Parses an amount typed by the operator ("12,50" or "12.50") into
    /// minor units. At most two decimals; null when the text is not a valid
    /// amount, is negative without <paramref name="allowNegative"/>, or is
    /// out of range.
    /// </summary>
    public static long? ParseAmountMinor(string? text, bool allowNegative = false)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var normalized = text.Trim().Replace(',', '.');
        // After commas become dots, "1.234,50" has two dots and is refused, so thousands
        // separators are never accepted.
        if (normalized.Count(ch => ch == '.') > 1)
            return null;

        var dot = normalized.IndexOf('.');
        // "12.5" passes and "12.505" does not. At most two digits may follow the dot.
        if (dot >= 0 && normalized.Length - dot - 1 > 2)
            return null;

        if (!decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value))
            return null;
        if (value < 0 && !allowNegative)
            return null;

        // With at most two decimals this is always whole. For example, "12,50" gives 1250, so the
        // cast below drops nothing.
        var minor = value * 100;
        // The range check comes before the cast, so the long conversion cannot overflow.
        if (minor > MaxAmountMinor || minor < -MaxAmountMinor)
            return null;

        return (long)minor;
    }

    /// <summary>
    /// nl-NL uses a comma and this format has no grouping, so 123456 gives "EUR 1234,56".
    /// </summary>
    public static string FormatMinor(long minor, string currency) =>
        currency + " " + (minor / 100m).ToString("0.00", CultureInfo.GetCultureInfo("nl-NL"));

    public static string KindLabel(CashEntryKind kind) => kind switch
    {
        CashEntryKind.Opening => "Kas geopend",
        CashEntryKind.CashIn => "Contant ontvangen",
        CashEntryKind.CashOut => "Uitgave",
        CashEntryKind.Refund => "Contant teruggegeven",
        CashEntryKind.Correction => "Correctie",
        CashEntryKind.Count => "Kas geteld",
        CashEntryKind.Closing => "Kas afgesloten",
        _ => "Onbekend",
    };
}
