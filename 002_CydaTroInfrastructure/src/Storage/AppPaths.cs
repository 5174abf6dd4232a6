namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// The booth's folders and files. The app's own data lives in the user's profile
/// (%LocalAppData%\CydaTro, or the folder that TORRINIA_DATA_ROOT names); what the app shares with
/// the watchdog, the bridge service and the elevated helpers lives under %ProgramData%\CydaTro.
/// Each path is recomputed on every read.
/// </summary>
public static class AppPaths
{
    /// <summary>The user root set through TORRINIA_DATA_ROOT, or null when none is set.</summary>
    public static string? ConfiguredRoot =>
        Environment.GetEnvironmentVariable("TORRINIA_DATA_ROOT") is { Length: > 0 } root ? root : null;

    public static string Root => ConfiguredRoot ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydaTro");

    public static string DataDirectory => Path.Combine(Root, "Data");
    public static string LogsDirectory => Path.Combine(Root, "Logs");
    public static string MediaDirectory => Path.Combine(Root, "Media");
    public static string CapturesDirectory => Path.Combine(Root, "Captures");
    public static string PrintSpoolDirectory => Path.Combine(Root, "PrintSpool");

    public static string DatabasePath => Path.Combine(DataDirectory, "cydatro.db");
    /// <summary>The DPAPI-protected Ed25519 device key (DeviceIdentityService, DeviceRequestSigner).</summary>
    public static string DevicePrivateKeyPath => Path.Combine(DataDirectory, "device.key");
    public static string HeartbeatPath => Path.Combine(DataDirectory, "heartbeat.txt");
    public static string ButtonOverridePath => Path.Combine(DataDirectory, "button-override.json");
    public static string PrinterProofPath => Path.Combine(DataDirectory, "printer-proof.json");

    /// <summary>%ProgramData%\CydaTro, the machine root (recovery private key, state).</summary>
    public static string SharedRootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CydaTro");

    /// <summary>%ProgramData%\CydaTro\Data, where setup also writes dependency-status.json.</summary>
    public static string SharedDataDirectory => Path.Combine(SharedRootDirectory, "Data");

    /// <summary>%ProgramData%\CydaTro\state: the app/watchdog status files and the operator hold.</summary>
    private static string SharedStateDirectory => Path.Combine(SharedRootDirectory, "state");

    public static string AppStatusPath => Path.Combine(SharedStateDirectory, "app-status.json");
    public static string WatchdogStatusPath => Path.Combine(SharedStateDirectory, "watchdog-status.json");
    public static string OperatorHoldPath => Path.Combine(SharedStateDirectory, "operator-hold.json");

    public static string DependencyStatusPath => Path.Combine(SharedDataDirectory, "dependency-status.json");
    public static string ToolStatusPath => Path.Combine(SharedDataDirectory, "tool-status.json");
    public static string SpoolerRestartResultPath => Path.Combine(SharedDataDirectory, "spooler-restart-result.json");
    public static string VcRuntimeResultPath => Path.Combine(SharedDataDirectory, "vc-runtime-result.json");
    public static string VirtualDisplayResultPath => Path.Combine(SharedDataDirectory, "virtual-display-result.json");
    /// <summary>The machine-DPAPI bridge token (BridgeTokenStore).</summary>
    public static string SharedBridgeSecretPath => Path.Combine(SharedDataDirectory, "bridge-token.bin");

    /// <summary>Creates the user folders.</summary>
    public static void EnsureCreated()
    {
        foreach (var directory in new[] { DataDirectory, LogsDirectory, MediaDirectory, CapturesDirectory, PrintSpoolDirectory })
            Directory.CreateDirectory(directory);
    }

    /// <summary>Creates the shared folders under ProgramData.</summary>
    public static void EnsureSharedCreated()
    {
        Directory.CreateDirectory(SharedDataDirectory);
        Directory.CreateDirectory(SharedStateDirectory);
    }
}
