using Microsoft.Win32;

namespace CydaTro.Infrastructure.Storage;

/// <summary>Managed install choice for the native pilot feature flag (default off).</summary>
public static class NativePilotInstallChoice
{
    public const string ValueName = "NativePilot";

    /// <summary>Optional in-memory override for tests;
    /// production code leaves this null and reads the registry alone.</summary>
    public static bool? TestOverride { get; set; }

    public static bool Enabled()
    {
        // The override wins over the role, platform and registry checks.
        if (TestOverride is { } forced) return forced;
        // Only a booth install on Windows reads the registry. Every other combination is off.
        if (InstallationRole.Resolve() != "booth" || !OperatingSystem.IsWindows()) return false;
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\TORRINIA Tech\\CydaTro");
        // A missing key or value passes null to the shared parser.
        return GreenscreenInstallChoice.Parse(key?.GetValue(ValueName));
    }
}
