using Microsoft.Win32;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// The installation role that setup writes to HKLM\SOFTWARE\TORRINIA Tech\CydaTro
/// (InstallationRole: booth, share_station or display). Without a value the install is a booth.
/// </summary>
public static class InstallationRole
{
    public const string LocalBooth = "booth";
    internal const string RegistryRoot = "SOFTWARE\\TORRINIA Tech\\CydaTro";

    public static string Resolve()
    {
        if (!OperatingSystem.IsWindows()) return LocalBooth;
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(RegistryRoot);
        return key?.GetValue("InstallationRole") is string { Length: > 0 } role ? role.Trim().ToLowerInvariant() : LocalBooth;
    }

    /// <summary>The web booth page of a role on the kiosk web host the booth allows: /booth/ for a booth.</summary>
    public static Uri OnlineUri(string role) =>
        new(new Uri("https://app.kiosk-vendor.example"), "/" + role.Replace('_', '-') + "/");
}

/// <summary>Managed install choice for the greenscreen beta (default off).</summary>
public static class GreenscreenInstallChoice
{
    public const string ValueName = "GreenscreenBeta";

    /// <summary>Optional in-memory override for tests; production code leaves this null.</summary>
    public static bool? TestOverride { get; set; }

    public static bool Enabled()
    {
        if (TestOverride is { } forced) return forced;
        if (InstallationRole.Resolve() != InstallationRole.LocalBooth || !OperatingSystem.IsWindows()) return false;
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(InstallationRole.RegistryRoot);
        return Parse(key?.GetValue(ValueName));
    }

    /// <summary>Setup stores the flag as DWORD 1; anything else, or no value, is off.</summary>
    public static bool Parse(object? value) => value is int flag && flag == 1;
}
