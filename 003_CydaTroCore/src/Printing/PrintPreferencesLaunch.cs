using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CydaTro.Core.Printing;

/// <summary>What we ask Windows to open for the driver settings dialog.
/// Pure data.</summary>
public sealed record PrintPreferencesCommand(string FileName, IReadOnlyList<string> Arguments);

/// <summary>Pure builder for the printer driver "Preferences" button.
///
/// Windows printui.dll can open the driver's own settings page for a queue:
///   rundll32 %SystemRoot%\System32\printui.dll,PrintUIEntry /e /n "<queue>"
/// That dialog holds border printing / print for entire paper and the rest of the
/// driver's own printing options. We only build that one fixed command shape. It
/// never uses a shell, never mutates registry state, and deliberately
/// has no /y verb.
///
/// Validation rejects characters in the queue name that would break argv quoting.
/// </summary>
public static class PrintPreferencesLaunch
{
    /// <summary>Build the settings-dialog command for an installed printer queue.
    /// Order of checks: empty → invalid characters (control or ") → queue not
    /// among `installedQueues` → invalid windows_dir → missing binaries.</summary>
    public static (PrintPreferencesCommand? Cmd, string? Reason) Build(
        string windowsDir, string queueName,
        IEnumerable<string> installedQueues, Func<string, bool> fileExists)
    {
        if (string.IsNullOrWhiteSpace(queueName))
            return (null, "no_queue");
        // Reject control characters and double quotes because either one would break the quoting
        // of the queue-name argument. Such names are refused, not escaped.
        if (queueName.Any(c => char.IsControl(c) || c == '"'))
            return (null, "queue_name_invalid");
        // Exact ordinal match with no case folding, so "Printer" does not match an installed
        // "printer".
        var canonical = installedQueues.FirstOrDefault(
            q => string.Equals(q, queueName, StringComparison.Ordinal));
        if (canonical is null)
            return (null, "queue_not_installed");
        // Requiring a rooted path stops System32 from being resolved against the current working
        // directory.
        if (string.IsNullOrWhiteSpace(windowsDir) || !Path.IsPathRooted(windowsDir))
            return (null, "windows_dir_invalid");

        var sys = Path.Combine(windowsDir, "System32");
        var rundll32 = Path.Combine(sys, "rundll32.exe");
        if (!fileExists(rundll32) || !fileExists(Path.Combine(sys, "printui.dll")))
            return (null, "system_binary_missing");

        // The queue name is passed as one separate argument after /n, and no shell ever parses it.
        return (new PrintPreferencesCommand(rundll32,
            ["printui.dll,PrintUIEntry", "/e", "/n", canonical]), null);
    }
}
