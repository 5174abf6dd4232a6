/*
 * Immutable claim reply: success flag, credit ID, idempotency key, optional reason and amount in
 * cents.
 */
namespace CydaTro.Infrastructure.Networking;
public sealed record NativeClaimReply(bool Ok, string? CreditId, string Idempotency, string? Reason, int? AmountCents = null);
