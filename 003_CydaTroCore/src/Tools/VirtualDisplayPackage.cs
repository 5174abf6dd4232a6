namespace CydaTro.Core.Tools;

/// <summary>
/// De vastgepinde SignPath-release: bestandsnaam → SHA256. Geen wildcard, geen
/// "laatste versie".
/// </summary>
public static class VirtualDisplayPackage
{
    /// <summary>
    /// This release also appears in AssetUrl. Changing it means updating the URL, AssetSha256 and
    /// every hash in Files together.
    /// </summary>
    public const string Release = "25.7.23";
    public const string AssetUrl = "https://github.com/VirtualDrivers/Virtual-Display-Driver/releases/download/25.7.23/VirtualDisplayDriver-x86.Driver.Only.zip";
    public const string AssetSha256 = "e24210692b442b39af763536330ce78b423f19342b7a7792c26de3944e418b3a";
    public const string DriverVersion = "11.30.4.434";
    public const string HardwareId = "Root\\MttVDD";
    public const string InfFile = "MttVDD.inf";
    public const string SignerCommonName = "SignPath Foundation";
    public const string SettingsPath = @"C:\VirtualDisplayDriver\vdd_settings.xml";
    public const string RelativeDirectory = @"tools\virtual-display";

    /// <summary>De enige bron waar het pakket vandaan mag komen.</summary>
    public static bool IsAllowedOrigin(string url) => string.Equals(url, AssetUrl, StringComparison.Ordinal);

    /// <summary>
    /// Pakketmap afgeleid uit de installatiemap + het vaste contract.
    /// </summary>
    public static string PackageDirectory(string installFolder)
    {
        // Blank folders and folders containing quote, pipe, ampersand, angle bracket or line-break
        // characters throw ArgumentException instead of producing a path.
        if (string.IsNullOrWhiteSpace(installFolder)
            || installFolder.IndexOfAny(['"', '|', '&', '<', '>', '\n', '\r']) >= 0)
            throw new ArgumentException("invalid install folder", nameof(installFolder));
        // Uses the same segments as RelativeDirectory, so keep both in step.
        return Path.Combine(installFolder, "tools", "virtual-display");
    }

    /// <summary>Vast contract: exact deze bestanden.</summary>
    public static readonly IReadOnlyDictionary<string, string> Files = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["MttVDD.dll"] = "c9ca837f57a98fbd43bc416a7f535a95843626e7759eaf85cf0cd7ce334dbb05",
        ["MttVDD.inf"] = "550d211fe481e74dfe3f9d724ed78be48b3a9113405965d683d9373e8d672f5d",
        ["mttvdd.cat"] = "08a0093fc9b2e32b287a6f8a77ca4de0a31830d29fc33d2b13a918dc859468f6",
        ["vdd_settings.xml"] = "edb2501d6d5da17f66d15d4b97a6f4a3f0d8963165ac4a6a6259d95118288020",
    };

    /// <summary>Bestanden waarvan de signature door de ondertekenaar bevestigd moet zijn.</summary>
    public static readonly IReadOnlyList<string> SignedFiles = ["MttVDD.dll", "mttvdd.cat"];
}
