/*
 * Turns raw cashier form input into a CashEntryRequest or a Dutch error message for the operator.
 * Build checks the service unlock, the kind tag, the booth id and then the amount, and returns at
 * the first failure. Ledger state is not consulted here; CashBookRules.Validate does that.
 */
namespace CydaTro.Core.CashBook;

/// <summary>
/// The form → request step, separate from the cashier UI so it can be
/// tested without a display. Only a correction carries the id of the entry
/// it corrects.
/// </summary>
public static class CashBookForm
{
    public const string ServiceMenuOperator = "servicemenu-pin";

    /// <summary>
    /// Unknown or null tags map to null, which Build reports as a missing booking type.
    /// </summary>
    public static CydaTro.Core.CashBook.CashEntryKind? KindFromTag(string? tag) => tag switch
    {
        "opening" => CashEntryKind.Opening,
        "in" => CashEntryKind.CashIn,
        "out" => CashEntryKind.CashOut,
        "refund" => CashEntryKind.Refund,
        "correction" => CashEntryKind.Correction,
        "count" => CashEntryKind.Count,
        "closing" => CashEntryKind.Closing,
        _ => null,
    };

    public static (CydaTro.Core.CashBook.CashEntryRequest? Request, string? Error) Build(
        bool serviceUnlocked,
        string? kindTag,
        string? amountText,
        string? reason,
        string currency,
        string? boothId,
        string? eventId,
        string? correctsEntryId,
        string? idempotencyKey)
    {
        if (!serviceUnlocked)
            return (null, "Ontgrendel eerst het servicemenu met de service-PIN.");

        var kind = KindFromTag(kindTag);
        if (kind is null)
            return (null, "Kies een boekingstype.");
        if (string.IsNullOrWhiteSpace(boothId))
            return (null, "Deze booth is nog niet gekoppeld; het kasboek heeft een booth nodig.");

        // Only corrections may be negative: "-2,50" becomes -250 for a correction, but null for a
        // cash-out.
        var amount = CydaTro.Core.CashBook.CashBookRules.ParseAmountMinor(amountText,
            allowNegative: kind.Value == CashEntryKind.Correction);
        if (amount is null)
            return (null, kind.Value == CashEntryKind.Correction
                ? "Vul een bedrag in, bijvoorbeeld -2,50 of 2,50 (maximaal twee decimalen)."
                : "Vul een bedrag in, bijvoorbeeld 12,50 (maximaal twee decimalen).");

        // A blank currency defaults to EUR, and " eur " becomes "EUR".
        var cur = string.IsNullOrWhiteSpace(currency) ? "EUR" : currency.Trim().ToUpperInvariant();
        // The boothId! is safe after the blank check above. Any kind other than a correction drops
        // correctsEntryId.
        return (new CydaTro.Core.CashBook.CashEntryRequest(
            idempotencyKey, kind.Value, amount.Value, cur, boothId!, eventId!,
            OperatorId: ServiceMenuOperator,
            Reason: string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
            CorrectsEntryId: kind.Value == CashEntryKind.Correction ? correctsEntryId : null), null);
    }
}
