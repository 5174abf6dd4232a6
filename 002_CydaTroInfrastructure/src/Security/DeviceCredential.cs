/*
 * Credential combining installation ID, device key and Base64Url public key.
 */
namespace CydaTro.Infrastructure.Security;

public sealed record DeviceCredential(
    string InstallationId,
    string DeviceKey,
    string PublicKeyBase64Url);
