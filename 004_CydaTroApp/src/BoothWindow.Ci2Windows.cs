using System.Runtime.InteropServices;

namespace CydaTro.App;

/// <summary>Win32 window calls the Cash2 supervision uses to find, classify and hide the vendor program's windows.</summary>
public partial class BoothWindow
{
    private const int SwHide = 0;
    private const uint GwOwner = 4;

    /// <summary>Screen rectangle of a window, as GetWindowRect fills it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Ci2Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProcKs callback, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(IntPtr hwnd, [Out] char[] className, int maxCount);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hwnd, uint command);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out Ci2Rect rect);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);

    /// <summary>The foreground window, for the keystroke supervision's focus checks.</summary>
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindowKs();

    /// <summary>Cash2 settings windows hidden outside the service menu since start (the smoke reads it).</summary>
    internal int Ci2SettingsConcealed { get; private set; }

    /// <summary>Keystroke-program launches done by this booth since start (the smoke reads it).</summary>
    internal int Ci2SmokeLaunchCount { get; private set; }
}
