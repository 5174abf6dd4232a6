namespace CydaTro.Core.CashBook;

/// <summary>
/// Intention caissière pour une écriture du journal.
/// </summary>
public sealed record CashEntryRequest(
    string IdempotencyKey,
    CashEntryKind Kind,
    long AmountMinor,
    string Currency,
    string BoothId,
    string EventId,
    string OperatorId,
    string Reason,
    string? CorrectsEntryId = null);
