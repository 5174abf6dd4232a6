using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using CydaTro.Infrastructure.Storage;
using NSec.Cryptography;

namespace CydaTro.Infrastructure.Security;

/// <summary>
/// Signs device API requests with the Ed25519 key that DeviceIdentityService keeps. The signed
/// string is <c>METHOD\nPATH\n&lt;unix seconds&gt;\n&lt;32-hex nonce&gt;\n&lt;lowercase SHA-256 hex of
/// the body, or "" when empty&gt;</c>; the signature is unpadded base64url. The key file is read on
/// each call, so a signer may be built before the identity exists.
/// </summary>
public sealed class DeviceRequestSigner
{
    private readonly string _privateKeyPath;
    private readonly WindowsDpapiProtector _protector;

    public DeviceRequestSigner(string? privateKeyPath = null, WindowsDpapiProtector? protector = null)
    {
        _privateKeyPath = privateKeyPath ?? AppPaths.DevicePrivateKeyPath;
        _protector = protector ?? new WindowsDpapiProtector();
    }

    /// <summary>A null timestamp means now; a null nonce means 16 fresh random bytes.</summary>
    public SignedDeviceRequest Sign(
        string deviceKey,
        HttpMethod method,
        string path,
        string body,
        DateTimeOffset? timestamp = null,
        string? nonce = null)
    {
        var seconds = (timestamp ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        nonce ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var bodySha = string.IsNullOrEmpty(body)
            ? ""
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
        var canonical = string.Join("\n", method.Method.ToUpperInvariant(), path, seconds, nonce, bodySha);

        var raw = _protector.Unprotect(File.ReadAllBytes(_privateKeyPath));
        try
        {
            using var key = Key.Import(SignatureAlgorithm.Ed25519, raw, KeyBlobFormat.RawPrivateKey);
            var signature = Base64Url.Encode(SignatureAlgorithm.Ed25519.Sign(key, Encoding.UTF8.GetBytes(canonical)));
            return new SignedDeviceRequest(deviceKey, seconds, nonce, signature, bodySha, canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }
}
