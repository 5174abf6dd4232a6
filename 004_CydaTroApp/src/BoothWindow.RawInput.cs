/*
 * Declares the user32 entry points and message ids for reading raw input from registered devices,
 * listing those devices, and finding, reading and placing top-level windows; the declarations hold
 * no state.
 */
using System.Runtime.InteropServices;

namespace CydaTro.App;

/// <summary>Win32 raw-input and window-position calls used by the button mapping and the kiosk window.</summary>
public partial class BoothWindow
{
    /// <summary>
    /// Win32 window messages: device arrival or removal, and one raw-input packet.
    /// </summary>
    private const int WmInputDeviceChange = 0x00FE;
    private const int WmInput = 0x00FF;
    /// <summary>
    /// GetRawInputData command that asks for the whole packet, header and device data.
    /// </summary>
    private const uint RidInput = 0x10000003;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint count, uint size);

    /// <summary>
    /// With data zero, Win32 writes the needed byte count into size; a second call with a buffer of
    /// that size fills it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputData(nint rawInput, uint command, nint data, ref uint size, uint headerSize);

    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW", SetLastError = true)]
    private static extern uint GetRawInputDeviceInfo(nint device, uint command, nint data, ref uint size);

    /// <summary>
    /// A null array reports the device count only.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceList(RawInputDeviceList[]? devices, ref uint count, uint size);

    [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? className, string? windowName);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);
}
