using System.Security;
using Microsoft.Win32;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// The language setup chose for the pairing screen, service menu and guest screen, stored as
/// InstallLanguage under HKLM\SOFTWARE\TORRINIA Tech\CydaTro. Without a usable value it is "nl",
/// setup's default.
/// </summary>
public static class InstallLanguage
{
    public const string ValueName = "InstallLanguage";
    public const string Default = "nl";
    private static readonly string[] Supported = ["nl", "en", "de", "fr"];
    /// <summary>A choice made in this run, kept even when the registry refuses the write.</summary>
    private static string? s_chosen;

    /// <summary>The lower-case code when it is one of nl, en, de or fr; otherwise null.</summary>
    public static string? Normalize(string? code)
    {
        var trimmed = code?.Trim().ToLowerInvariant();
        return trimmed is not null && Supported.Contains(trimmed) ? trimmed : null;
    }

    /// <summary>The preferred code if usable, else this run's choice, else the stored value, else nl.</summary>
    public static string Resolve(string? preferred = null)
        => Normalize(preferred) ?? Volatile.Read(ref s_chosen) ?? Normalize(ReadStored()) ?? Default;

    /// <summary>
    /// Remembers the choice for this run and writes it where setup keeps it. A kiosk account
    /// without write access to HKLM keeps the choice for this run only.
    /// </summary>
    public static void Save(string code)
    {
        var normalized = Normalize(code) ?? throw new ArgumentException("unsupported_language", nameof(code));
        Volatile.Write(ref s_chosen, normalized);
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(InstallationRole.RegistryRoot);
            key.SetValue(ValueName, normalized, RegistryValueKind.String);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException or IOException) { }
    }

    private static string? ReadStored()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.LocalMachine.OpenSubKey(InstallationRole.RegistryRoot);
        return key?.GetValue(ValueName) as string;
    }
}
