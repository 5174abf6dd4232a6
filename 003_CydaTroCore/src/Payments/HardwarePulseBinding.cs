/*
 * Immutable records for matching a hardware pulse to a pending charge: the charge intent, the
 * incoming pulse signal, the binding state carried between checks, and the verdict of a check. The
 * verdict reuses LocalInputOutcome from the hardware namespace.
 */
using CydaTro.Core.Hardware;

namespace CydaTro.Core.Payments;

public sealed record PulseIntent(
    string IntentId,
    string TenantId,
    string BoothId,
    string DeviceId,
    string TerminalId,
    int AmountCents,
    long ExpiresAtMs,
    bool Released);

public sealed record PulseSignal(
    string TenantId,
    string BoothId,
    string DeviceId,
    string TerminalId,
    string Protocol,
    string DeviceSource,
    int DurationMs,
    long AtMs,
    long Sequence,
    string BridgeSession);

public sealed record PulseBindingState(
    long? LastAcceptedAtMs,
    IReadOnlySet<string> ProcessedKeys,
    IReadOnlySet<string> ReleasedIntents)
{
    /// <summary>
    /// Both sets use ordinal comparison, so keys match case-sensitively; a null LastAcceptedAtMs
    /// means no pulse has been accepted yet.
    /// </summary>
    public static PulseBindingState Empty() => new(null, new HashSet<string>(StringComparer.Ordinal), new HashSet<string>(StringComparer.Ordinal));
}

public readonly record struct PulseBindingResult(LocalInputOutcome Outcome, PulseBindingRefusal Reason, string Key)
{
    public bool Validated => Outcome == LocalInputOutcome.Validated;

    public static PulseBindingResult Allow(string key) => new(LocalInputOutcome.Validated, PulseBindingRefusal.None, key);
    /// <summary>
    /// Only Allow carries a key; rejected and unknown results get an empty key with the refusal
    /// reason.
    /// </summary>
    public static PulseBindingResult Reject(PulseBindingRefusal reason) => new(LocalInputOutcome.Rejected, reason, string.Empty);
    public static PulseBindingResult Unknown(PulseBindingRefusal reason) => new(LocalInputOutcome.Unknown, reason, string.Empty);
}
