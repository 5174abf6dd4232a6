/*
 * Immutable record of an installation's ID, Base64 public key and creation time.
 */
namespace CydaTro.Infrastructure.Security;

public sealed record DeviceIdentity(
    string InstallationId,
    string PublicKeyBase64,
    DateTimeOffset CreatedUtc);
