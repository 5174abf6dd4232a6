/*
 * Pins one downloadable OpenRGB Windows build: the archive address, the expected SHA-256 digests
 * for the archive and for each extracted file, the loopback SDK endpoint, and the arguments that
 * start it as a server. Every value is a constant or is derived from an install folder, so the
 * code that downloads, checks, places and launches the package reads the same values.
 */
namespace CydaTro.Core.Tools;

/// <summary>
/// Fixed OpenRGB release.
/// </summary>
public static class OpenRgbPackage
{
    public const string Release = "1.0";
    public const string ReleaseCommit = "81bbe18a84c2e507006f19dd252e397e40a56bfe";
    /// <summary>
    /// IsAllowedOrigin compares against this exact string ordinally, so any difference in case,
    /// scheme or query makes a URL rejected.
    /// </summary>
    public const string AssetUrl = "https://codeberg.org/OpenRGB/OpenRGB/releases/download/release_1.0/OpenRGB_1.0_Windows_64_81bbe18.zip";
    public const string AssetSha256 = "182a52a3c97c4c4ae52c80286b4260c9666c51c3447dbc416ee8945f66192e90";
    /// <summary>
    /// Same digest as the OpenRGB.exe entry in Files, so changing the executable means updating
    /// both.
    /// </summary>
    public const string ExeSha256 = "86a88b99f60a086e13e6f6ecfb8260a94dbcd598ddeabffda7070d78c97d7e95";
    /// <summary>
    /// Protocol number paired with this release; separately, the supervisor reads controllers only
    /// when the probed protocol is at least 6.
    /// </summary>
    public const int SdkProtocol = 6;
    /// <summary>
    /// Host and port are reused in ServerArguments, so the launched server listens exactly where
    /// these constants say.
    /// </summary>
    public const string SdkHost = "127.0.0.1";
    public const int SdkPort = 6742;
    /// <summary>
    /// Backslash-separated relative form of the folder that PackageDirectory builds with
    /// Path.Combine from the same two segments.
    /// </summary>
    public const string RelativeDirectory = "tools\\openrgb";

    /// <summary>Every verified file under the extracted folder; no partial trust.</summary>
    public static readonly IReadOnlyDictionary<string, string> Files = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["LedsValve.bin"] = "1c1809281ae6f3e3c5b362f1536c0e6706013e6e33bfba66cad74636e61436d6",
        ["LpcIO.bin"] = "b3896a1cab0d808fca31fe2ebcae045d59dac690da87b17c858bb8da357eb45e",
        ["OpenRGB.exe"] = "86a88b99f60a086e13e6f6ecfb8260a94dbcd598ddeabffda7070d78c97d7e95",
        ["PawnIOLib.dll"] = "c6e7c2f54643ef9cb51b9a3ec7b0efc9e204803c206f33014e39f281546ea9b4",
        ["Qt6Core.dll"] = "8632f4a9f57355680f1b0de5013eb4657b1038b0cedc7c0534db827f73162014",
        ["Qt6Core5Compat.dll"] = "0d949a077144cfe2fecd4a030a3a6fbf0d651501e1b39bbdaaa11f56c74c25a2",
        ["Qt6Gui.dll"] = "1c6ab7a785ade7a8964f67cce21e6099b1209301498726019189ea0023e6f24c",
        ["Qt6OpenGL.dll"] = "bfb1be764c0e9d75682319b14d8ba0493d89a52d1680e1cc914525ea1ad944fb",
        ["Qt6Widgets.dll"] = "baf97dfdb7fe72a14e1675f37b21cc8634c7ec26cc9082f4883aa7492292a1db",
        ["SmbusI801.bin"] = "a0f7d066e7efda28c0e754c1f52dbd8dc280d388ba8575b514a80cb67490530c",
        ["SmbusIntelSkylakeIMC.bin"] = "2e2d6c1e541fdfe598aa8df4d334e11c491c8a84f23e8256dd18119dd420dbd2",
        ["SmbusNCT6793.bin"] = "db068c6a87c0066ebfb7f691d88422fee8af350898e7a7f0db100fd6632bab17",
        ["SmbusPIIX4.bin"] = "91f9b4b1c39e3d399ce48477a89d8f6bd3e58a2241064a4daec3a1513dff56e5",
        ["dxcompiler.dll"] = "6ec587d1952778a41a5a90647b39d0c86958e7dabf87fa1cf2b14408bfe1e8de",
        ["dxil.dll"] = "a0cfaf3e930894e9b5d48efcacaed6ace5c645bad3c4e99b4a23c9831a078120",
        ["hidapi-hotplug.dll"] = "263a662b014a7082871bb3e46f4d3c4790d7ed253768dcd585264fd598892dfb",
        ["imageformats/qgif.dll"] = "9cb2a7645576e72db54f957e9431b6145daf55bb83f4879cc01f864d4af96621",
        ["imageformats/qico.dll"] = "41038802daf3a01d4701f88e2c7730c41a9e7e63fa8c985e2ef4a9a9370b2d6e",
        ["imageformats/qjpeg.dll"] = "c6d100f40b051a1750cda26c46b66694b8854eae01de45a0d4510b779b5ea88d",
        ["libusb-1.0.dll"] = "a8c91f0ff68fb7802a9f4416728f0eeb4d99af4ceaa4ef7dfe9374e76e375018",
        ["platforms/qwindows.dll"] = "d858a41e1617052f113442ea755696bc6dbe8030e64266e3ff3dc27fddea6bef",
        ["styles/qmodernwindowsstyle.dll"] = "518118bbe1eba484b431a5eff1a212a1ffe8b92305db18a3476a6a6217a78c9f",
    };

    /// <summary>
    /// The VC++ runtime files OpenRGB needs.
    /// </summary>
    public static readonly IReadOnlyList<string> VcRuntimeDlls = ["MSVCP140.dll", "MSVCP140_CODECVT_IDS.dll", "VCRUNTIME140.dll", "VCRUNTIME140_1.dll"];

    public static readonly IReadOnlyList<string> ServerArguments =
    [
        "--server", "--server-host", SdkHost, "--server-port", SdkPort.ToString(),
        "--noautoconnect",
    ];

    /// <summary>
    /// Appends tools and openrgb to the install folder, so folder X gives X\tools\openrgb on
    /// Windows; the supervisor also uses it as the working directory.
    /// </summary>
    public static string PackageDirectory(string installFolder) => Path.Combine(installFolder, "tools", "openrgb");
    /// <summary>
    /// Full path of the executable inside PackageDirectory; the supervisor starts the server from
    /// here.
    /// </summary>
    public static string ExePath(string installFolder) => Path.Combine(PackageDirectory(installFolder), "OpenRGB.exe");

    /// <summary>Only this exact origin may ever be downloaded.</summary>
    public static bool IsAllowedOrigin(string url) => string.Equals(url, AssetUrl, StringComparison.Ordinal);
}
