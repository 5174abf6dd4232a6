namespace CydaTro.Core.Payments;

using System.Security.Cryptography;

/// <summary>The one vendor installer CydaTro may install, pinned by
/// SHA-256 (same trust boundary as the checked-in CI2 driver pin). The same
/// pin lives in the bash installer, the Windows app and the marketing and
/// partner pages; any setup change needs a new CydaTro release.</summary>
public static class Ci2KeystrokePin
{
    public const string Version = "2.8.4.8";
    public const string Url = "https://www.casino-software.de/download/setup_ci2_keystroke.exe";
    public const string MirrorUrl = "https://mirror.example/downloads/partners/setup_ci2_keystroke.exe";
    public const string FileName = "setup_ci2_keystroke.exe";
    public const long SizeBytes = 24204976;
    public const string Sha256 = "442b6cbe9388befe0519a600ba61ab0a32d9050acc9cdb70833c81aa51d47d58";

    /// <summary>Verifies a downloaded installer file against the pinned
    /// size and SHA-256.</summary>
    public static Ci2InstallerVerdict Verify(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing path is reported before any open attempt.
            if (!info.Exists)
            {
                return Ci2InstallerVerdict.Missing;
            }
            // A wrong-size file is rejected without reading or hashing it.
            if (info.Length != SizeBytes)
            {
                return Ci2InstallerVerdict.SizeMismatch;
            }
            // Others may read but not write while the hash is computed.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            return hash == Sha256 ? Ci2InstallerVerdict.Ok : Ci2InstallerVerdict.Sha256Mismatch;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Ci2InstallerVerdict.Unreadable;
        }
    }
}

/// <summary>Detects the installer framework WITHOUT executing the file.
/// /VERYSILENT is Inno Setup's unattended switch.</summary>
public static class Ci2InstallerKindDetection
{
    /// <summary>
    /// Compared byte by byte against the characters' low bytes, anywhere in the file.
    /// </summary>
    private const string InnoMarker = "Inno Setup Setup Data (";

    public static Ci2InstallerKind Detect(byte[] fileBytes)
    {
        return IndexOfAscii(fileBytes, InnoMarker) >= 0 ? Ci2InstallerKind.InnoSetup : Ci2InstallerKind.Unknown;
    }

    /// <summary>
    /// Unknown installers get no arguments at all.
    /// </summary>
    public static string[] SilentArguments(Ci2InstallerKind kind) => kind switch
    {
        Ci2InstallerKind.InnoSetup => ["/VERYSILENT", "/NORESTART", "/SUPPRESSMSGBOXES"],
        _ => [],
    };

    private static int IndexOfAscii(byte[] haystack, string needle)
    {
        var n = needle.Length;
        if (haystack.Length < n)
        {
            return -1;
        }
        var first = (byte)needle[0];
        // The upper bound keeps offset + i inside the array.
        for (var offset = 0; offset <= haystack.Length - n; offset++)
        {
            if (haystack[offset] != first)
            {
                continue;
            }
            var match = true;
            for (var i = 1; i < n; i++)
            {
                if (haystack[offset + i] != (byte)needle[i])
                {
                    match = false;
                    break;
                }
            }
            if (match)
            {
                return offset;
            }
        }
        return -1;
    }
}
