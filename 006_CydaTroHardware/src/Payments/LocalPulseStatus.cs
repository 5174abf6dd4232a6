namespace CydaTro.Hardware.Payments;

/// <summary>Sanitized local pulse-device status. No raw bytes or device secrets are exposed.</summary>
public sealed record LocalPulseStatus(
    bool Connected,
    string DevicePath,
    string Protocol,
    string InputState,
    long? LastEventAtMs,
    string LastOutcome,
    string LastReason,
    int Validated,
    int Rejected,
    string LastError,
    string ActiveIntentId)
{
    /// <summary>Category of evidence for the device's identity.</summary>
    public string? IdentityEvidence { get; init; }
}
