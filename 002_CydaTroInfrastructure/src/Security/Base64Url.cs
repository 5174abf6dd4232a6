/*
 * Converts bytes to and from unpadded base64url text, swapping '-' and '_' for '+' and '/' around
 * standard base64.
 */
namespace CydaTro.Infrastructure.Security;

public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data)
        => Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    public static byte[] Decode(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length modulo 4: a 22-character value gets "==" to reach
        // 24. A remainder of 1 cannot come from encoding, so it is rejected.
        padded = (padded.Length % 4) switch
        {
            0 => padded,
            2 => padded + "==",
            3 => padded + "=",
            _ => throw new FormatException("Ongeldige base64url waarde.")
        };
        return Convert.FromBase64String(padded);
    }
}
