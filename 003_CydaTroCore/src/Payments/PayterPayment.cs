namespace CydaTro.Core.Payments;

/// <summary>A payment: session id, amount in cents, reference.</summary>
public sealed record PayterPayment(uint SessionId, long AmountCents, uint Reference);
