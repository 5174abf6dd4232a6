namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// The redacted device enrolment view. It carries no device secret.
/// </summary>
public sealed record LocalEnrollmentState(
    string Status,
    string? EnrollmentId,
    string? PairingCode,
    DateTimeOffset? PairingExpiresAt,
    string? DeviceId,
    string? TenantId,
    DateTimeOffset UpdatedUtc);
