/*
 * Holds a device-signed request's key, timestamp, nonce, signature, body hash and payload.
 */
namespace CydaTro.Infrastructure.Security;

public sealed record SignedDeviceRequest(
    string DeviceKey,
    string Timestamp,
    string Nonce,
    string Signature,
    string BodySha256,
    string CanonicalPayload);
