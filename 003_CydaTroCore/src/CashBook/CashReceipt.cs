namespace CydaTro.Core.CashBook;

/// <summary>
/// What the control room said about one entry.
/// </summary>
public sealed record CashReceipt(
    string Id,
    string Status,
    string? Reason,
    long? SignedEffectMinor,
    long? ExpectedAfterMinor,
    string? PayloadSha256 = null,
    string? IdempotencyKey = null,
    long? BoothSeq = null,
    string? BoothRef = null)
{
    /// <summary>
    /// Binds a success receipt to the exact entry at this booth/Seq: id,
    /// payload hash, idempotency key, sequence and booth must all match.
    /// A receipt without a sequence never binds.
    /// </summary>
    public bool BindsExactly(CashSyncItem item) =>
        IsCentralAck
        && string.Equals(Id, item.Entry.Id, StringComparison.Ordinal)
        && string.Equals(PayloadSha256, CashLedgerPayload.Sha256(item.Entry), StringComparison.Ordinal)
        && string.Equals(IdempotencyKey, item.Entry.IdempotencyKey, StringComparison.Ordinal)
        && BoothSeq == item.Seq
        && string.Equals(BoothRef, item.Entry.BoothId, StringComparison.Ordinal);

    /// <summary>The mirror accepted it, now or earlier.</summary>
    public bool IsCentralAck => Status is "accepted" or "duplicate";

    /// <summary>The mirror refused it, and resending the same bytes can never
    /// succeed.</summary>
    public bool IsPermanent => Status is "conflict" or "rejected";
}
