/*
 * Checks a local installer file against a pinned byte size and SHA-256 digest and reports the
 * result as a verdict.
 */
using System.Security.Cryptography;

namespace CydaTro.Core.Cameras;

/// <summary>Het vaste DCC-installatiebestand en zijn herkomst.</summary>
public static class DccInstallerPin
{
    public const string Version = "2.1.7.0";
    public const string Url = "https://downloads.example/partners/digiCamControlsetup_2.1.7.0.exe";
    public const string FileName = "digiCamControlsetup_2.1.7.0.exe";
    public const long SizeBytes = 90816530;
    public const string Sha256 = "e1f47e28c5073fe190a77353af1496508cdce48f7390f516c666ad1ba365aecf";

    public static DccInstallerVerdict Verify(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return DccInstallerVerdict.Missing;
            // The size check comes first so that a wrong file is rejected without hashing it.
            if (info.Length != SizeBytes) return DccInstallerVerdict.SizeMismatch;
            using var stream = File.OpenRead(path);
            // Convert.ToHexString returns uppercase hex, so it is lowercased to compare equal with
            // the lowercase constant.
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() == Sha256
                ? DccInstallerVerdict.Ok
                : DccInstallerVerdict.HashMismatch;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become Unreadable; other exceptions propagate.
            return DccInstallerVerdict.Unreadable;
        }
    }
}
