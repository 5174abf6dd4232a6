namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// On-disk layout for the lockout-recovery commands: the shared machine store
/// (AppPaths.SharedDataDirectory) holds the public key + binding; the machine root
/// (AppPaths.SharedRootDirectory) holds the private key + its completed-commands journal.
/// </summary>
public static class RecoveryPaths
{
    public const string DefaultApiBase = "https://app.kiosk-service.example";
    /// <summary>
    /// Both API paths start with a slash and are joined to a base without a trailing slash, such as
    /// DefaultApiBase.
    /// </summary>
    public const string PollPath = "/api/public/booth/recovery/poll";
    public const string RegisterPath = "/api/public/booth/device/recovery-key";

    /// <summary>
    /// Each path is recomputed from AppPaths on every read rather than cached.
    /// </summary>
    public static string PublicKeyPath => Path.Combine(AppPaths.SharedDataDirectory, "recovery-public.key");
    public static string BindingPath => Path.Combine(AppPaths.SharedDataDirectory, "recovery-binding.json");
    public static string PrivateDirectory => Path.Combine(AppPaths.SharedRootDirectory, "Recovery");
    public static string PrivateKeyPath => Path.Combine(PrivateDirectory, "recovery.key");
    /// <summary>
    /// The completed-commands journal sits beside the private key under PrivateDirectory.
    /// </summary>
    public static string DoneCommandsPath => Path.Combine(PrivateDirectory, "done-commands.txt");
}
