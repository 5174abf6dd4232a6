/*
 * Carries the result of a HID pulse submission, with an optional expiry.
 */
namespace CydaTro.Core.Payments;

public sealed record HidPulseSubmitResult(
    bool TransportFailed,
    bool Ok,
    string? CreditId,
    string? Reason,
    string? ExpiresAt = null);
