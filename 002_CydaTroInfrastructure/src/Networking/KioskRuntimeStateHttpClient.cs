/*
 * Declares immutable records, compared by value, that hold a native QR payment intent and one
 * day's service payment history.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Parameters from Status onward have defaults, so callers may leave them out.
/// </summary>
public sealed record NativeQrIntent(
    bool Ok,
    string IntentId,
    string ProviderId,
    string CheckoutUrl,
    bool Paid,
    string CreditState,
    string Reason,
    string? Status = null,
    bool RetirementConfirmed = false,
    string[]? Blocks = null,
    string? Presentation = null,
    string? QrImageSrc = null,
    int? AmountCents = null);

public sealed record ServicePaymentRow(string CreditId, string Source, int AmountCents, DateTimeOffset At, string Status, bool CanResume);
/// <summary>
/// TotalCents is nullable and is not computed from the Payments rows.
/// </summary>
public sealed record ServicePaymentHistory(int? TotalCents, string Day, string TimeZone, ServicePaymentRow[] Payments);
