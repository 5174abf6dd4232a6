/*
 * Picks the monitor for the guest view. Each connected screen is described by device name, primary
 * flag, adapter name and device ID, and the list goes to GuestScreenPolicy, whose result indexes
 * Screen.AllScreens. Adapter details come from the Win32 EnumDisplayDevices call and stay null
 * when the lookup fails.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CydaTro.Core.Display;

namespace CydaTro.App;

internal static class PhysicalScreens
{
    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevices", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DISPLAY_DEVICE info, uint flags);

    /// <summary>
    /// Returns null when the policy yields no index.
    /// </summary>
    public static Screen? GuestScreen(int requestedIndex)
    {
        var screens = Screen.AllScreens;
        var index = GuestScreenPolicy.SelectGuestOrHeadless(screens.Select(Describe).ToList(), requestedIndex);
        return index is int selected ? screens[selected] : null;
    }

    /// <summary>
    /// A negative index from the policy gives null.
    /// </summary>
    public static Screen? ExactGuestScreenForRotation(int requestedIndex)
    {
        var screens = Screen.AllScreens;
        var index = GuestScreenPolicy.SelectExactForRotation(screens.Select(Describe).ToList(), requestedIndex);
        return index >= 0 ? screens[index] : null;
    }

    /// <summary>
    /// Walks display devices from index 0 until the call returns false. It takes the adapter string
    /// and device ID of the entry whose name matches the screen's, ignoring case; no match or any
    /// exception leaves both null.
    /// </summary>
    private static ScreenInfo Describe(Screen screen)
    {
        string? adapter = null;
        string? deviceId = null;
        try
        {
            for (uint index = 0; ; index++)
            {
                // The Win32 API requires cb to hold the structure size before each call.
                var info = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
                if (!EnumDisplayDevices(null, index, ref info, 0))
                {
                    break;
                }

                if (string.Equals(info.DeviceName, screen.DeviceName, StringComparison.OrdinalIgnoreCase))
                {
                    adapter = info.DeviceString;
                    deviceId = info.DeviceID;
                    break;
                }
            }
        }
        catch
        {
        }

        return new ScreenInfo(screen.DeviceName, screen.Primary, adapter, deviceId);
    }

    /// <summary>
    /// Unicode layout of the Win32 DISPLAY_DEVICE structure, with fixed buffers of 32 and 128
    /// characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }
}
