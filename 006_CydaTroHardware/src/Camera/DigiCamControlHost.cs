/*
 * Decides who owns the digiCamControl GUI process and keeps it usable. EnsureAsync checks in turn
 * for a conflicting command-line process, a tracked own instance and a foreign running GUI;
 * otherwise, on the Auto route, it launches the GUI and polls the supplied ping until it answers.
 * Every outcome is stored in State through Set. The donation window is closed by enumerating
 * top-level windows of CameraControl processes and posting a message to each one whose title
 * starts with the donation prefix. StopOwn ends only the process this class started, and _lock
 * serialises launching and stopping.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CydaTro.Core.Cameras;

namespace CydaTro.Hardware.Camera;

[SupportedOSPlatform("windows")]
public sealed class DigiCamControlHost
{
    public const string DonationTitlePrefix = "digiCamControl by Duka";
    /// <summary>
    /// Only these two folders are searched for CameraControl.exe, and the first one containing it
    /// wins.
    /// </summary>
    private static readonly string[] InstallDirs =
        [@"C:\Program Files (x86)\digiCamControl", @"C:\Program Files\digiCamControl"];

    private readonly object _lock = new();
    private Process? _own;
    /// <summary>
    /// Start time recorded at launch; OwnAlive requires the tracked process to still report this
    /// value.
    /// </summary>
    private DateTime _ownStart;

    public DccOwnerState State { get; private set; } = DccOwnerState.NotRunning;

    public string? GuiPath =>
        InstallDirs.Select(d => Path.Combine(d, "CameraControl.exe")).FirstOrDefault(File.Exists);

    public bool IsInstalled => GuiPath is not null;

    public static bool GuiRunning() => Count("CameraControl") > 0;
    public static bool CliRunning() => Count("CameraControlCmd") > 0;

    public async Task<DccOwnerState> EnsureAsync(DccRoute route, Func<CancellationToken, Task<bool>> ping, CancellationToken ct)
    {
        // A running CameraControlCmd wins over everything, even a healthy own instance.
        if (CliRunning())
        {
            return Set(DccOwnerState.Conflict);
        }

        if (OwnAlive())
        {
            return Set(await ping(ct) ? DccOwnerState.OwnInstance : DccOwnerState.NotResponding);
        }

        // A GUI not launched here is treated as existing; a failed ping gives NotResponding, not a
        // relaunch.
        if (GuiRunning())
        {
            DismissDonationPrompt();
            return Set(await ping(ct) ? DccOwnerState.ExistingInstance : DccOwnerState.NotResponding);
        }

        var gui = GuiPath;
        if (gui is null)
        {
            return Set(DccOwnerState.NotInstalled);
        }
        // Only the Auto route may start the GUI; any other route expects it to be running already.
        if (route is not DccRoute.Auto)
        {
            return Set(DccOwnerState.NotRunning);
        }

        lock (_lock)
        {
            // Rechecked under the lock so that concurrent callers start at most one process. If
            // Process.Start returns null, _ownStart stays default and the loop below still polls.
            if (!OwnAlive())
            {
                var psi = new ProcessStartInfo
                {
                    FileName = gui,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(gui)!,
                };
                _own = Process.Start(psi);
                _ownStart = _own?.StartTime ?? default;
            }
        }

        // Polls up to 30 times with 500 ms pauses, about 15 seconds in total; cancellation during
        // a delay throws out of this method.
        for (var i = 0; i < 30; i++)
        {
            DismissDonationPrompt();
            if (await ping(ct))
            {
                // Not awaited: this keeps closing the donation prompt for about ten more seconds,
                // in case it appears after the first successful ping.
                _ = DismissLateAsync(ct);
                return Set(DccOwnerState.OwnInstance);
            }

            await Task.Delay(500, ct);
        }

        return Set(DccOwnerState.NotResponding);
    }

    public void StopOwn()
    {
        lock (_lock)
        {
            if (!OwnAlive())
            {
                _own = null;
                return;
            }

            try
            {
                // If CloseMainWindow returns false, the process is killed at once; otherwise it
                // gets five seconds to exit before Kill.
                if (!_own!.CloseMainWindow() || !_own.WaitForExit(5000))
                {
                    _own.Kill();
                }
            }
            catch (InvalidOperationException)
            {
                // Already exited between the check and close.
            }

            _own = null;
            // State is reset only when an own instance was actually stopped.
            State = DccOwnerState.NotRunning;
        }
    }

    public static bool IsDonationTitle(string? title)
        => title is not null && title.StartsWith(DonationTitlePrefix, StringComparison.OrdinalIgnoreCase);

    private static async Task DismissLateAsync(CancellationToken ct)
    {
        try
        {
            for (var i = 0; i < 20; i++)
            {
                DismissDonationPrompt();
                await Task.Delay(500, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Next operation absorbs the still-open prompt again.
        }
    }

    public static void DismissDonationPrompt()
    {
        // Each process handle is disposed right after its id is taken; with no CameraControl
        // process, no windows are enumerated.
        var pids = new HashSet<uint>();
        foreach (var p in Process.GetProcessesByName("CameraControl"))
        {
            pids.Add((uint)p.Id);
            p.Dispose();
        }

        if (pids.Count == 0)
        {
            return;
        }

        // The callback always returns true, so enumeration covers every top-level window, but only
        // visible windows of the collected processes are inspected.
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out var pid);
            if (!pids.Contains(pid) || !IsWindowVisible(h))
            {
                return true;
            }

            var sb = new System.Text.StringBuilder(256);
            // Titles are read into a 256-character buffer; a longer title is truncated, which
            // still leaves its prefix intact for the check.
            GetWindowText(h, sb, sb.Capacity);
            if (IsDonationTitle(sb.ToString()))
            {
                // Posted rather than sent, so this call does not wait on the target window.
                PostMessage(h, 0x0010, IntPtr.Zero, IntPtr.Zero);
            }

            return true;
        }, IntPtr.Zero);
    }

    private bool OwnAlive()
    {
        try
        {
            // Reading HasExited or StartTime on a handle with no process throws
            // InvalidOperationException, which is reported here as not alive.
            return _own is { HasExited: false } p && p.StartTime == _ownStart;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Disposes every handle returned and keeps only the count.
    /// </summary>
    private static int Count(string name)
    {
        var list = Process.GetProcessesByName(name);
        foreach (var p in list)
        {
            p.Dispose();
        }

        return list.Length;
    }

    private DccOwnerState Set(DccOwnerState state)
    {
        State = state;
        return state;
    }

    private delegate bool EnumProc(IntPtr h, IntPtr l);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc cb, IntPtr l);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr h);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr h, System.Text.StringBuilder s, int n);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr h, uint m, IntPtr w, IntPtr l);
}
