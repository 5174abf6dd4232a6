using System.IO;
using Microsoft.Win32;

namespace CydaTro.Core.Payments;

public static class Ci2VendorContract
{
    public const string SettingsKey = @"SOFTWARE\bksoft\CI2 keystroke";
    public const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    public const string BlockOn = "TOTALBLOCKING_ON";
    public const string BlockOff = "TOTALBLOCKING_OFF";
    public const string RemoteTool = "ci2remote.exe";
    /// <summary>Grace period of 45 seconds for the vendor's own autostart.</summary>
    public static readonly TimeSpan VendorAutostartGrace = TimeSpan.FromSeconds(45);

    /// <summary>Only the two blocking commands are passed on; anything else yields null.</summary>
    public static string? Allowed(string command) =>
        command == BlockOn || command == BlockOff ? command : null;

    /// <summary>
    /// The autostart value must point to exactly the validated executable, not merely contain it.
    /// </summary>
    public static bool RunEntryTargets(string? runValue, string validatedExe)
    {
        if (string.IsNullOrWhiteSpace(runValue) || validatedExe == null) return false;
        var trimmed = runValue.Trim();
        // A quoted value yields the text up to the closing quote; an unquoted one yields its first
        // space-separated word. Without a closing quote the token is empty, GetFullPath throws and
        // the catch returns false.
        var token = trimmed.StartsWith('"')
            ? trimmed.Substring(1, Math.Max(1, trimmed.IndexOf('"', 1)) - 1)
            : trimmed.Split(' ', 2)[0];
        // Both sides become full paths, so relative or dotted forms of the same file match; case
        // is ignored.
        try { return string.Equals(Path.GetFullPath(token), Path.GetFullPath(validatedExe), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Whether to keep waiting for the vendor's autostart: only when it is configured and the
    /// grace period has not yet passed.
    /// </summary>
    public static bool WaitForVendorAutostart(
        bool vendorAutostart,
        TimeSpan sinceLogonOrAppStart) =>
        vendorAutostart && sinceLogonOrAppStart < VendorAutostartGrace;

    /// <summary>
    /// Blocking is on unless payment is allowed, so false or an unset flag keeps intake blocked.
    /// </summary>
    public static string DesiredBlock(bool paymentAllowed) => paymentAllowed ? BlockOff : BlockOn;

    /// <summary>
    /// The vendor tools live next to the executable under validation, never "next to the
    /// binary this process is running from".
    /// </summary>
    public static bool IsSiblingTool(string? toolPath, string? validatedExe, string expectedFile)
    {
        // A missing path on either side never counts as a sibling.
        if (toolPath == null || validatedExe == null) return false;
        return string.Equals(Path.GetFileName(toolPath), expectedFile, StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                Path.GetDirectoryName(Path.GetFullPath(toolPath)),
                Path.GetDirectoryName(Path.GetFullPath(validatedExe)),
                StringComparison.OrdinalIgnoreCase);
    }
}
