namespace CydaTro.Core.Payments;


/// <summary>Pure decisions for launching the operator's own CI2 keystroke
/// client so the key bridge (spec §4.4) works unattended.</summary>
public static class Ci2KeystrokeProgram
{
    public static readonly TimeSpan LaunchBackoff = TimeSpan.FromSeconds(30);

    /// <summary>The documented executable in the vendor's own zip; any other
    /// file now requires explicit operator approval.</summary>
    public const string VendorExeName = "ci2.exe";

    /// <summary>Exact file name first, then the shortest .exe whose name
    /// contains "keystroke". setup/unins/install are always rejected.</summary>
    public static string? PickExecutable(IEnumerable<string> files)
    {
        var list = files.ToList();
        // Compares only the file name, case-insensitively. Among several matches the first in
        // input order wins, regardless of folder.
        var exact = list.FirstOrDefault(f => string.Equals(
            Path.GetFileName(f), VendorExeName, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            return exact;
        }

        return list
            .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .Where(f =>
            {
                var stem = Path.GetFileNameWithoutExtension(f);
                // "uninstall" is also caught by the "install" test; e.g. "keystroke_setup.exe" is
                // rejected.
                return stem.Contains("keystroke", StringComparison.OrdinalIgnoreCase)
                    && !stem.Contains("unins", StringComparison.OrdinalIgnoreCase)
                    && !stem.Contains("setup", StringComparison.OrdinalIgnoreCase)
                    && !stem.Contains("install", StringComparison.OrdinalIgnoreCase);
            })
            .OrderBy(f => Path.GetFileName(f).Length)
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>With a validated executable only its exact file name counts;
    /// otherwise "ci2" or any name containing "keystroke" could plausibly be
    /// the vendor client. The main-UI / driver-installer exclusion is
    /// computed where the PID is known.</summary>
    public static bool IsKeystrokeProcessName(string processName, string? validatedExe = null)
    {
        if (validatedExe is not null)
        {
            // With a validated executable, "ci2" matches only if that executable's stem is "ci2".
            return string.Equals(processName,
                Path.GetFileNameWithoutExtension(validatedExe), StringComparison.OrdinalIgnoreCase);
        }
        // Any process whose name contains "keystroke" matches, case-insensitively.
        return string.Equals(processName, "ci2", StringComparison.OrdinalIgnoreCase)
            || processName.Contains("keystroke", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Reference row for the unvalidated fallback (pre-3.0 check
    /// signature) with the fixed 30 s cooldown.</summary>
    public static bool ShouldLaunch(
        bool keystrokeConfigured,
        bool running,
        string? executable,
        DateTimeOffset? lastAttempt,
        DateTimeOffset now)
    {
        return keystrokeConfigured
            && !running
            && !string.IsNullOrEmpty(executable)
            && (lastAttempt is null || now - lastAttempt.Value >= LaunchBackoff);
    }

    /// <summary>Exit watchdog (spec §7.3): only a process object from our own
    /// StartInfo launch may ever be stopped.</summary>
    public static bool MayStop(int? ownedPid, int pid)
    {
        // Without an owned PID nothing may ever be stopped.
        return ownedPid is not null && ownedPid.Value == pid;
    }

    /// <summary>The Booth-styled payment page may only appear when the vendor
    /// itself is configured to talk to CydaTro, payments are allowed and
    /// no guest session is running: it is just a screen about money and never
    /// a payment path (spec §4.5).</summary>
    public static bool ShowPriceWindow(bool keystrokeConfigured, bool paymentAllowed, bool guestSessionActive, bool serviceMenuOpen)
    {
        return keystrokeConfigured && paymentAllowed && !guestSessionActive && !serviceMenuOpen;
    }

    /// <summary>30 s after the first attempt, doubling per consecutive
    /// failure up to 10 min (spec §7.3 v3.0); the attempt time is persistent
    /// so a crash loop cannot spam writes.</summary>
    public static TimeSpan BackoffFor(int consecutiveFailures)
    {
        // Negative counts act as 0. 0→30 s, 1→60, 2→120, 3→240, 4→480; 5 would be 960, so it is
        // capped at 600.
        var exponent = Math.Clamp(consecutiveFailures, 0, 5);
        return TimeSpan.FromSeconds(Math.Min(
            LaunchBackoff.TotalSeconds * Math.Pow(2, exponent), 600));
    }

    /// <summary>Same gate with the failure-dependent backoff (3.0).</summary>
    public static bool ShouldLaunch(
        bool keystrokeConfigured,
        bool running,
        string? executable,
        DateTimeOffset? lastAttempt,
        DateTimeOffset now,
        int consecutiveFailures)
    {
        return keystrokeConfigured
            && !running
            && !string.IsNullOrEmpty(executable)
            && (lastAttempt is null || now - lastAttempt.Value >= BackoffFor(consecutiveFailures));
    }

    public static bool ShouldLaunchPinned(
        bool configured,
        bool running,
        string? executable,
        bool trusted,
        DateTimeOffset? lastAttempt,
        DateTimeOffset now,
        int failures)
    {
        // An untrusted executable never launches, whatever the backoff says.
        return trusted && ShouldLaunch(configured, running, executable, lastAttempt, now, failures);
    }

    /// <summary>Exit authority for an UNTRUSTED process: its full image path
    /// must equal the validated executable and it must run in our own
    /// session.</summary>
    public static bool IsValidatedProcess(string? processPath, string? validatedExe, int processSession, int ownSession)
    {
        // Relative paths are resolved against the current directory before the case-insensitive
        // comparison. A process in another session never counts.
        return !string.IsNullOrEmpty(processPath)
            && !string.IsNullOrEmpty(validatedExe)
            && processSession == ownSession
            && string.Equals(
                Path.GetFullPath(processPath),
                Path.GetFullPath(validatedExe),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The Booth's own CI2 settings screen may only be opened by the
    /// staff service-menu path (password mode is required for keystrokes);
    /// never from a guest session or an unlocked kiosk (spec CI2 4.4).</summary>
    public static bool MayOpenSettings(bool keystrokeConfigured, bool serviceMenuUnlocked, bool guestSessionActive)
    {
        return keystrokeConfigured && serviceMenuUnlocked && !guestSessionActive;
    }
}
