/*
 * Reads a named Windows monitor's current display mode through user32, rotates it by writing back
 * a changed DEVMODE, and keeps a JSON map from monitor name to orientation name so the next start
 * can reapply it. Apply parses the request, reads the mode, swaps width and height when needed,
 * changes the settings and then remembers the result. RestoreRemembered reads the map and calls
 * Apply only when the stored name differs from Current. The position in Names is the DEVMODE
 * orientation value, and Parse, Current and Apply all rely on that.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CydaTro.Core.Runtime;

/// <summary>Outcome of a rotation request for the guest screen.</summary>
public sealed record DisplayRotationResult(bool Ok, string? Orientation, string? Reason, string? Monitor);

/// <summary>
/// Rotates a Windows display (landscape, portrait and their flipped forms) and remembers the last
/// applied orientation per monitor, so it is restored at the next start.
/// </summary>
public static class DisplayOrientation
{
    /// <summary>
    /// Order matches dmDisplayOrientation values 0 to 3 (default, 90, 180, 270 degrees), so an
    /// index into this array doubles as the value written to the display.
    /// </summary>
    private static readonly string[] Names = ["landscape", "portrait", "landscape-flipped", "portrait-flipped"];

    /// <summary><c>%ProgramData%\CydaTro\Data\display-orientation.json</c>.</summary>
    public static string RememberedPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CydaTro", "Data", "display-orientation.json");

    /// <summary>The monitor's orientation name; null without a monitor or when Windows cannot say.</summary>
    public static string? Current(string? monitor)
        => monitor is not null && OperatingSystem.IsWindows() && TryRead(monitor, out var mode)
           && mode.dmDisplayOrientation is >= 0 and < 4
            ? Names[mode.dmDisplayOrientation]
            : null;

    /// <summary>
    /// Accepts the four names (also with '_') or 0/90/180/270. Width and height swap when the
    /// orientation turns between landscape and portrait. A success is remembered for the monitor.
    /// </summary>
    public static DisplayRotationResult Apply(string orientation, string? monitor)
    {
        var index = Parse(orientation);
        // Invalid input is checked before the monitor, so even with a bad name the caller still
        // learns the screen's present orientation.
        if (index < 0) return new(false, Current(monitor), "invalid_orientation", monitor);
        if (monitor is null) return new(false, null, "no_guest_display", null);
        if (!OperatingSystem.IsWindows()) return new(false, null, "unsupported_platform", monitor);
        if (!TryRead(monitor, out var mode)) return new(false, null, "display_unreadable", monitor);
        if (mode.dmDisplayOrientation != index)
        {
            // Even indices are landscape forms and odd ones portrait: going from 0 at 1920x1080 to
            // 1 gives 1080x1920, while going from 0 to 2 keeps 1920x1080.
            if ((mode.dmDisplayOrientation % 2) != (index % 2))
                (mode.dmPelsWidth, mode.dmPelsHeight) = (mode.dmPelsHeight, mode.dmPelsWidth);
            mode.dmDisplayOrientation = index;
            // Only these three fields are flagged, so the driver changes orientation and size and
            // takes no other field from this struct.
            mode.dmFields = DmDisplayOrientation | DmPelsWidth | DmPelsHeight;
            // CDS_UPDATEREGISTRY applies the mode and also stores it for the display; a non-zero
            // return is a DISP_CHANGE code and becomes part of the reason.
            var change = ChangeDisplaySettingsEx(monitor, ref mode, IntPtr.Zero, CdsUpdateRegistry, IntPtr.Zero);
            if (change != 0) return new(false, Current(monitor), "display_change_" + change, monitor);
        }
        // Also reached when the screen already has the requested orientation, so a no-change
        // request is still remembered.
        Remember(monitor, Names[index]);
        return new(true, Names[index], null, monitor);
    }

    /// <summary>Applies the monitor's remembered orientation, if any; failures leave the screen as it is.</summary>
    public static void RestoreRemembered(string? monitor)
    {
        if (monitor is null || !File.Exists(RememberedPath)) return;
        try
        {
            var remembered = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(RememberedPath));
            // A monitor absent from the map, or already in its stored orientation, leaves the
            // screen untouched.
            if (remembered?.GetValueOrDefault(monitor) is { } orientation && orientation != Current(monitor))
                Apply(orientation, monitor);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Null input reaches the discard arm through the null-conditional chain and yields -1.
    /// </summary>
    private static int Parse(string? value) => value?.Trim().ToLowerInvariant().Replace('_', '-') switch
    {
        "landscape" or "0" => 0,
        "portrait" or "90" => 1,
        "landscape-flipped" or "180" => 2,
        "portrait-flipped" or "270" => 3,
        _ => -1,
    };

    private static void Remember(string monitor, string orientation)
    {
        try
        {
            // A file holding JSON null starts a fresh map; malformed JSON throws and is swallowed
            // below, so nothing is remembered.
            var all = File.Exists(RememberedPath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(RememberedPath)) ?? new()
                : new Dictionary<string, string>();
            all[monitor] = orientation;
            Directory.CreateDirectory(Path.GetDirectoryName(RememberedPath)!);
            // Writing a temporary file and moving it over the old one means a reader sees either
            // the old map or the new one, never half of it.
            var tmp = RememberedPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(all));
            File.Move(tmp, RememberedPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    private static bool TryRead(string monitor, out DevMode mode)
    {
        // dmSize must be set before the call because Windows uses it to tell which DEVMODE layout
        // it was handed.
        mode = new DevMode { dmSize = (short)Marshal.SizeOf<DevMode>() };
        return EnumDisplaySettingsEx(monitor, EnumCurrentSettings, ref mode, 0);
    }

    /// <summary>
    /// -1 asks for the mode currently in effect rather than an entry from the list of supported
    /// modes.
    /// </summary>
    private const int EnumCurrentSettings = -1;
    private const int CdsUpdateRegistry = 0x01;
    private const int DmDisplayOrientation = 0x80;
    private const int DmPelsWidth = 0x80000;
    private const int DmPelsHeight = 0x100000;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsEx(string deviceName, int modeNum, ref DevMode devMode, int flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string deviceName, ref DevMode devMode, IntPtr hwnd, int flags, IntPtr param);

    /// <summary>The display form of DEVMODEW; the layout must match it field for field.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        /// <summary>
        /// With CharSet.Unicode this is 32 UTF-16 characters, the fixed device-name width of
        /// DEVMODEW.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        /// <summary>
        /// These display fields share their place with the printer fields of DEVMODEW's union, so
        /// their offsets must stay exactly here.
        /// </summary>
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }
}
