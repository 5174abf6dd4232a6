using System.Security.Cryptography;
using System.Text;
using CydaTro.Core.Bridge;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Infrastructure.Security;

/// <summary>
/// Deelt het Bridge-token tussen de gebruikersapp en de dienst.
/// Het token wordt versleuteld in ProgramData opgeslagen.
/// Daarmee komt dezelfde HMAC-sleutel op beide processen uit, zónder als tekst op schijf te staan.
/// </summary>
public static class BridgeTokenStore
{
    private static readonly object Gate = new();

    /// <summary>
    /// Returns the stored token, or replaces it with a new one when the file is missing, cannot be
    /// unprotected, or holds a blank token.
    /// </summary>
    public static string LoadOrCreate()
    {
        lock (Gate)
        {
            AppPaths.EnsureSharedCreated();
            var protector = new MachineDpapiProtector();
            var path = AppPaths.SharedBridgeSecretPath;
            if (File.Exists(path))
            {
                try
                {
                    var token = Encoding.UTF8.GetString(protector.Unprotect(File.ReadAllBytes(path)));
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        return token;
                    }
                }
                catch
                {
                    // beschadigd of onleesbaar: altijd vervangen door een nieuw token
                }
            }
            // 32 random bytes as lowercase hex give a 64-character token.
            var fresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            File.WriteAllBytes(path, protector.Protect(Encoding.UTF8.GetBytes(fresh)));
            return fresh;
        }
    }

    public static LocalBridgeSecurity SecurityFor(string token)
        => new(new LocalBridgeOptions { Token = token, SigningKey = SHA256.HashData(Encoding.UTF8.GetBytes(token)) });
}
