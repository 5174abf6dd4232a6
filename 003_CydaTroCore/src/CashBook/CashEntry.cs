namespace CydaTro.Core.CashBook;

/// <summary>
/// Écriture du registre caissier.
/// </summary>
public sealed record CashEntry(
    string Id,
    string IdempotencyKey,
    CashEntryKind Kind,
    long AmountMinor,
    long SignedEffectMinor,
    string Currency,
    string BoothId,
    string EventId,
    string OperatorId,
    string Reason,
    string? CorrectsEntryId,
    DateTimeOffset CreatedUtc)
{
    /// <summary>Vrai si la demande porte les mêmes champs métier (motif de la demande rogné). L’Id, la clé et la date ne sont pas comparés.</summary>
    public bool SamePayload(CashEntryRequest r) =>
        Kind == r.Kind &&
        AmountMinor == r.AmountMinor &&
        Currency == r.Currency &&
        BoothId == r.BoothId &&
        EventId == r.EventId &&
        OperatorId == r.OperatorId &&
        (Reason ?? "") == (r.Reason?.Trim() ?? "") &&
        CorrectsEntryId == r.CorrectsEntryId;
}
