namespace CydaTro.Setup;

/// <summary>
/// Wat deze setup-build meelevert. <see cref="Version"/> komt uit de assemblyversie en moet gelijk
/// zijn aan major.minor.build van de FileVersion van de geïnstalleerde binaries.
/// </summary>
internal static class BuildInfo
{
    internal static string Version { get; } = ReadVersion();

    /// <summary>Installatierol als niets anders gekozen of opgeslagen is.</summary>
    internal static string Edition => "booth";

    internal static string DefaultLanguage => "nl";

    /// <summary>De payload bevat het portable OpenRGB-pakket (TORRINIA_INSTALL_OPENRGB).</summary>
    internal static bool IncludesOpenRgb => true;

    static string ReadVersion()
    {
        var v = typeof(BuildInfo).Assembly.GetName().Version ?? new Version(0, 0, 0);
        return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }
}
