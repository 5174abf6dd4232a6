namespace CydaTro.Core.Payments;

/// <summary>
/// The release unit: one per payment observation.
/// </summary>
public sealed record NayaxReleaseRequest
{
    /// <summary>
    /// Every required member must be set in the initializer or compilation fails.
    /// </summary>
    public required NayaxSource Source     { get; init; }
    public required bool        Verified   { get; init; }

    public required NayaxOutcome Outcome  { get; init; }
    public required string       Brand    { get; init; }
    public required bool         TerminalActive { get; init; }
    public required bool         TestMode { get; init; }
    /// <summary>
    /// Amount in whole cents, e.g. 2.50 is 250; nothing here checks its range.
    /// </summary>
    public required int          AmountCents { get; init; }

    /// <summary>
    /// Unlike the members above, DeviceId is not required and stays null when omitted.
    /// </summary>
    public string                DeviceId { get; init; }

    /// <summary>A delivery that was already processed; it must not credit a second time.</summary>
    public bool                  AlreadyProcessed { get; init; }
}

/// <summary>One row per validator-credit intent.</summary>
public sealed record NayaxRelease(string Id, string IntentKey, string TenantId, string DeviceId,
    int AmountCents, long ExpiresAtMs, long? ConsumedAtMs);

/// <summary>
/// Decision for a single Nayax event.
/// </summary>
public readonly record struct NayaxDecision(bool Ok, NayaxRefusal Reason)
{
    public static NayaxDecision Allow() => new(true, NayaxRefusal.None);
    /// <summary>
    /// Refuse always gives Ok false; these factories keep Ok and Reason consistent.
    /// </summary>
    public static NayaxDecision Refuse(NayaxRefusal reason) => new(false, reason);
}

/// <summary>
/// Decision for a pulse event; an allowed pulse carries its key.
/// </summary>
public readonly record struct NayaxPulseDecision(bool Ok, NayaxPulseRefusal Reason, string Key)
{
    public static NayaxPulseDecision Allow(string key) => new(true, NayaxPulseRefusal.None, key);
    /// <summary>
    /// A refused pulse carries an empty key, so check Ok before reading Key.
    /// </summary>
    public static NayaxPulseDecision Refuse(NayaxPulseRefusal reason) => new(false, reason, string.Empty);
}

/// <summary>
/// Result of parsing a config set.
/// </summary>
public readonly record struct NayaxConfigResult(bool Ok, NayaxConfigRefusal Reason, NayaxBridgeConfig Config);

/// <summary>
/// Gate verdict.
/// </summary>
public readonly record struct NayaxGateDecision(bool Ok, NayaxGateRefusal Reason)
{
    public static NayaxGateDecision Allow() => new(true, NayaxGateRefusal.None);
    public static NayaxGateDecision Refuse(NayaxGateRefusal reason) => new(false, reason);
}
