// A plain stand-in for the CydaTro cloud backend, for local runs and tests: checks the signed
// device headers the booth's DeviceRequestSigner writes.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NSec.Cryptography;

namespace CydaTro.Stubs.Cloud;

/// <summary>
/// The four x-torrinia headers of one request, and the checks on them. The signed string is
/// METHOD\nPATH\n&lt;unix seconds&gt;\n&lt;nonce&gt;\n&lt;lowercase SHA-256 hex of the body, or ""&gt;,
/// signed with Ed25519 and sent as unpadded base64url.
/// </summary>
public sealed record DeviceHeaders(string DeviceKey, string Timestamp, string Nonce, string Signature)
{
    public static readonly TimeSpan MaxSkew = TimeSpan.FromMinutes(5);

    /// <summary>Null when any of the four headers is missing or blank.</summary>
    public static DeviceHeaders? Read(HttpRequest request)
    {
        string? H(string name) => request.Headers.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v)
            ? v.ToString() : null;
        return H("x-torrinia-device") is { } device && H("x-torrinia-timestamp") is { } ts
            && H("x-torrinia-nonce") is { } nonce && H("x-torrinia-signature") is { } sig
            ? new DeviceHeaders(device, ts, nonce, sig) : null;
    }

    /// <summary>The error code for a timestamp or nonce that can't be accepted, else null.</summary>
    public string? ShapeError(DateTimeOffset now)
    {
        if (!long.TryParse(Timestamp, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
            || Math.Abs(now.ToUnixTimeSeconds() - seconds) > MaxSkew.TotalSeconds)
            return "stale_timestamp";
        return Nonce.Length is >= 16 and <= 128 && Nonce.All(char.IsAsciiLetterOrDigit) ? null : "invalid_nonce";
    }

    public static string BodySha256(byte[] body) =>
        body.Length == 0 ? "" : Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();

    public string Canonical(string method, string path, byte[] body) =>
        string.Join("\n", method.ToUpperInvariant(), path, Timestamp, Nonce, BodySha256(body));

    /// <summary>True when the signature verifies over the request's path without its query, as every client signs it.</summary>
    public bool Verify(byte[] publicKey, HttpRequest request, byte[] body)
    {
        byte[] signature;
        PublicKey key;
        try
        {
            signature = DecodeBase64Url(Signature);
            key = PublicKey.Import(SignatureAlgorithm.Ed25519, publicKey, KeyBlobFormat.RawPublicKey);
        }
        catch (Exception e) when (e is FormatException or ArgumentException) { return false; }
        return SignatureAlgorithm.Ed25519.Verify(
            key, Encoding.UTF8.GetBytes(Canonical(request.Method, request.Path.Value ?? "", body)), signature);
    }

    /// <summary>A 32-byte raw public key from base64url or base64 text, else null.</summary>
    public static byte[]? DecodePublicKey(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var bytes = DecodeBase64Url(text.Trim());
            return bytes.Length == 32 ? bytes : null;
        }
        catch (FormatException) { return null; }
    }

    public static byte[] DecodeBase64Url(string value)
    {
        var padded = value.TrimEnd('=').Replace('-', '+').Replace('_', '/');
        padded += (padded.Length % 4) switch { 0 => "", 2 => "==", 3 => "=", _ => throw new FormatException() };
        return Convert.FromBase64String(padded);
    }
}
