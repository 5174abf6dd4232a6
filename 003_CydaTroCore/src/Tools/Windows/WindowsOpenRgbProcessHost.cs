/*
 * Starts OpenRGB as a hidden child process and later checks, reads the exit code of, or stops only
 * that same process. Start records PID, UTC start time and full exe path in an OwnedProcess and
 * keeps the Process handle in a static dictionary shared by all instances. ExitCode and Stop
 * remove that handle, while IsAlive and Stop re-identify the live process through Match so that a
 * reused PID is never treated as the started one. WindowsRgbConflictDetector separately reports
 * the first known RGB program found running.
 */
namespace CydaTro.Core.Tools.Windows;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;

/// <summary>
/// Eigen OpenRGB-proces opstarten; identiteit via PID + StartTime + exe-pad.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsOpenRgbProcessHost : IOpenRgbProcessHost
{
    // Handles of started processes, kept so that the exit code stays readable after exit, until
    // the exit code is read or the process is stopped.
    private static readonly ConcurrentDictionary<(int Pid, DateTime StartTimeUtc), Process> Started = new();

    public OwnedProcess Start(string exePath, IReadOnlyList<string> arguments, string workingDirectory)
    {
        var psi = new ProcessStartInfo(exePath)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        foreach (var a in arguments) psi.ArgumentList.Add(a);
        // Process.Start can return null; that case becomes an exception rather than an
        // OwnedProcess with no PID.
        var p = Process.Start(psi) ?? throw new InvalidOperationException("OpenRGB niet gestart");
        // The start time is stored in UTC and the path made absolute, because Match later compares
        // exactly these values against the live process.
        var owned = new OwnedProcess(p.Id, p.StartTime.ToUniversalTime(), Path.GetFullPath(exePath));
        // Keyed by PID plus start time, so a later process that reuses the same PID gets a
        // different key.
        Started[(owned.Pid, owned.StartTimeUtc)] = p;
        return owned;
    }

    /// <summary>Identiteitscheck: PID + StartTime + exe-pad; null bij mismatch.</summary>
    private static Process? Match(OwnedProcess o)
    {
        // Any failure, such as no process with that PID or no access to its start time or modules,
        // yields null instead of throwing.
        try
        {
            var p = Process.GetProcessById(o.Pid);
            if (p.HasExited) { p.Dispose(); return null; }
            var st = p.StartTime.ToUniversalTime();
            // Start times less than one second apart count as equal: a stored 10:00:00.2 against a
            // read 10:00:00.9 differs by 0.7 s and matches, while 1.0 s or more does not. The main
            // module path must equal the stored full path ignoring case, and a null MainModule
            // fails the match.
            if (Math.Abs((st - o.StartTimeUtc).TotalSeconds) >= 1 ||
                !string.Equals(p.MainModule?.FileName, o.ExePath, StringComparison.OrdinalIgnoreCase))
            { p.Dispose(); return null; }
            return p;
        }
        catch { return null; }
    }

    public bool IsAlive(OwnedProcess p) { using var h = Match(p); return h is not null; }

    public int? ExitCode(OwnedProcess p)
    {
        // The handle is removed whether or not the process has exited, so a second call returns
        // null, and a still-running process also yields null.
        if (!Started.TryRemove((p.Pid, p.StartTimeUtc), out var h)) return null;
        try { using (h) return h.HasExited ? h.ExitCode : null; }
        catch { return null; }
    }

    public bool Stop(OwnedProcess p)
    {
        // The stored handle is released first; the kill then goes through a freshly matched
        // handle.
        if (Started.TryRemove((p.Pid, p.StartTimeUtc), out var started)) started.Dispose();
        using var h = Match(p);
        if (h is null) return false; // pid opnieuw gebruikt → nooit doden
        // Only the matched process is killed, not its children; it waits up to 5 s but returns
        // true even if the exit has not completed by then.
        try { h.Kill(entireProcessTree: false); h.WaitForExit(5000); return true; }
        catch { return false; }
    }
}

/// <summary>
/// Bestaande RGB-software detecteren; alleen melden, nooit automatisch beëindigen.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsRgbConflictDetector
{
    /// <summary>
    /// Names as passed to GetProcessesByName, without the .exe extension; order matters because
    /// Detect returns the first entry found.
    /// </summary>
    private static readonly (string Exe, string Name)[] Known =
    {
        ("iCUE", "Corsair iCUE"), ("ArmouryCrate", "ASUS Armoury Crate"),
        ("LightingService", "ASUS Aura (LightingService)"), ("SignalRgb", "SignalRGB"),
        ("NZXT CAM", "NZXT CAM"), ("RazerAppEngine", "Razer Synapse"),
        ("MysticLight", "MSI Mystic Light"), ("LGHUB", "Logitech G HUB"),
    };

    public static string? Detect()
    {
        foreach (var (exe, name) in Known)
        {
            var procs = Process.GetProcessesByName(exe);
            bool any = procs.Length > 0;
            // Every returned Process is disposed right after counting, whether or not a match was
            // found.
            foreach (var p in procs) p.Dispose();
            if (any) return name;
        }
        return null;
    }
}
