using Microsoft.Win32;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// The cloud API base the booth's clients use, from the ApiBase value beside setup's other
/// settings under HKLM\SOFTWARE\TORRINIA Tech\CydaTro (e.g. http://127.0.0.1:5080 for the local
/// stand-in). Without a usable http(s) value it is null, and each client keeps its own host.
/// </summary>
public static class CloudApiBase
{
    public const string ValueName = "ApiBase";

    public static Uri? Resolve()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(InstallationRole.RegistryRoot);
        return key?.GetValue(ValueName) is string text && Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https" ? uri : null;
    }
}
