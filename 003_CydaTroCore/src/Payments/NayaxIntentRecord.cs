namespace CydaTro.Core.Payments;

/// <summary>
/// One payment intent per booth serving attempt: armed before the pulse is
/// expected and consumed exactly once by a raw joystick pulse. A pulse never
/// names its amount (the protocol carries no Nayax serial, terminal id or
/// transaction id), so the intent is what binds the money to the serving
/// attempt: no intent, no credit.
/// </summary>
public sealed record NayaxIntentRecord
{
    public string IntentId { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string PublicDeviceId { get; init; } = string.Empty;
    public string TerminalSerial { get; init; } = string.Empty;

    /// <summary>The exact input path the tenant selected; the binding proof.</summary>
    public string DevicePath { get; init; } = string.Empty;

    /// <summary>
    /// EnsureIntent only arms positive amounts.
    /// </summary>
    public int AmountCents { get; init; }
    public long CreatedAtUnixMs { get; init; }
    /// <summary>
    /// EnsureIntent sets this to the creation time plus the ttl in milliseconds.
    /// </summary>
    public long ExpiresAtUnixMs { get; init; }
    public NayaxIntentState State { get; init; }
    /// <summary>
    /// Pulses are keyed by (bridge session, sequence), and the pipeline passes that outbox key to
    /// Consume.
    /// </summary>
    public string? ConsumedByPulseKey { get; init; }
    public string? CloseReason { get; init; }
    public long? ClosedAtUnixMs { get; init; }
}
