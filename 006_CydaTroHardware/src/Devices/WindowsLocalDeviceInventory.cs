/*
 * Builds a read-only list of local serial, HID, USB and keyboard devices on Windows by merging the
 * OS's COM port names with Win32_PnPEntity rows from WMI. Discover calls each source once and
 * emits one serial entry per port, filled in from a matching PnP row when one is found. It then
 * appends every PnP row whose path is not yet listed. Both default sources catch failures and
 * return empty lists, so a failing query yields fewer entries instead of an exception. The
 * unique-ID capability of each WMI row is read through cfgmgr32 while the row is converted.
 */
using System.IO.Ports;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CydaTro.Core.Serial;

namespace CydaTro.Hardware.Devices;

/// <summary>Windows read-only PnP/COM discovery; no raw access.</summary>
public sealed class WindowsLocalDeviceInventory
{
    /// <summary>
    /// Source of COM port names; the default returns a distinct, sorted list.
    /// </summary>
    readonly Func<IReadOnlyList<string>> _portNames;
    readonly Func<IReadOnlyList<LocalDeviceInfo>> _pnpDevices;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern uint CM_Locate_DevNodeW(out uint node, string id, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern uint CM_Get_DevNode_Registry_PropertyW(uint node, uint property, out uint type, out uint buffer, ref uint length, uint flags);

    /// <summary>
    /// The caller can supply either source; null falls back to the live OS queries below.
    /// </summary>
    public WindowsLocalDeviceInventory(Func<IReadOnlyList<string>>? portNames = null,
        Func<IReadOnlyList<LocalDeviceInfo>>? pnpDevices = null)
    {
        _portNames = portNames ?? SafePortNames;
        _pnpDevices = pnpDevices ?? SafePnpDevices;
    }

    public IReadOnlyList<LocalDeviceInfo> Discover()
    {
        var pnp = _pnpDevices();
        var output = new List<LocalDeviceInfo>();
        foreach (var port in _portNames())
        {
            // A port matches a PnP row by equal path or by a model name containing "(COMn)", and
            // only the first match is used. Without a match, the entry keeps the port name as its
            // model and "COM" as its connection.
            var match = pnp.FirstOrDefault(device =>
                device.DevicePath.Equals(port, StringComparison.OrdinalIgnoreCase) ||
                device.Model.Contains("(" + port + ")", StringComparison.OrdinalIgnoreCase));
            output.Add(new LocalDeviceInfo("serial", port,
                match?.Manufacturer ?? "onbekend",
                match?.Model ?? port,
                match?.Connection ?? "COM",
                match?.Status,
                match?.InstanceId,
                match?.UniqueId ?? false));
        }
        // Serial PnP rows already use their COM name as path, so they are skipped here; HID, USB
        // and keyboard rows carry "HID:"-prefixed paths and are appended. Each row is checked by a
        // linear scan of the output.
        foreach (var device in pnp)
        {
            if (!output.Any(known => known.DevicePath.Equals(device.DevicePath, StringComparison.OrdinalIgnoreCase)))
                output.Add(device);
        }
        return output;
    }

    static IReadOnlyList<string> SafePortNames()
    {
        try
        {
            // Names that differ only in case collapse to one, and default string order puts COM10
            // before COM2.
            return SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x).ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    [SupportedOSPlatform("windows")]
    static IReadOnlyList<LocalDeviceInfo> QueryWmi()
    {
        var output = new List<LocalDeviceInfo>();
        using var query = new ManagementObjectSearcher(
            "SELECT Name, Manufacturer, DeviceID, PNPClass, Status FROM Win32_PnPEntity WHERE " +
            "PNPClass = 'Ports' OR PNPClass = 'HIDClass' OR PNPClass = 'USB' OR PNPClass = 'Keyboard'");
        foreach (ManagementBaseObject item in query.Get())
        {
            string name = item["Name"]?.ToString() ?? string.Empty;
            string manufacturer = item["Manufacturer"]?.ToString() ?? "onbekend";
            string id = item["DeviceID"]?.ToString() ?? string.Empty;
            string pnp = item["PNPClass"]?.ToString() ?? string.Empty;
            string? status = item["Status"]?.ToString();
            // Rows without a DeviceID are dropped, since the ID becomes both the instance id and
            // part of the path.
            if (id.Length == 0) continue;
            string kind = pnp switch { "Ports" => "serial", "HIDClass" => "hid", "Keyboard" => "keyboard", _ => "usb" };
            string? com = kind == "serial" ? ExtractComPort(name) : null;
            // A Ports row whose name has no "(COMn)" falls back to the same "HID:" path form as
            // the other classes.
            string path = kind == "serial" ? com ?? "HID:" + id : "HID:" + id;
            output.Add(new LocalDeviceInfo(kind, path, manufacturer, name, pnp, status, id, HasUniqueId(id)));
        }
        return output;
    }

    static IReadOnlyList<LocalDeviceInfo> SafePnpDevices()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<LocalDeviceInfo>();
        try { return QueryWmi(); } catch { return Array.Empty<LocalDeviceInfo>(); }
    }

    internal static string? ExtractComPort(string name)
    {
        // Only the last parenthesised group counts: "USB Serial Device (com5)" yields "COM5",
        // while "Printer (LPT1)" or a name missing either bracket yields null.
        int open = name.LastIndexOf('('), close = name.LastIndexOf(')');
        if (open < 0 || close < open) return null;
        string range = name.Substring(open + 1, close - open - 1).Trim();
        return range.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ? range.ToUpperInvariant() : null;
    }

    static bool HasUniqueId(string id)
    {
        const uint propCapabilities = 16u;
        const uint uniqueDeviceIdFlag = 0x10u;
        // length is the byte size of the uint output. The result is true only when both cfgmgr32
        // calls return 0 and the capabilities word has the uniqueDeviceIdFlag bit set.
        uint length = 4;
        return CM_Locate_DevNodeW(out uint node, id, 0u) == 0u &&
               CM_Get_DevNode_Registry_PropertyW(node, propCapabilities, out _, out uint capabilities, ref length, 0u) == 0u &&
               (capabilities & uniqueDeviceIdFlag) != 0u;
    }

    /// <summary>Serial devices with a COM path, as identities for the serial bridge.</summary>
    public IReadOnlyList<SerialDeviceIdentity> SerialIdentities()
        => Discover().Where(d => d.Kind == "serial" && d.DevicePath.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                     .Select(d => new SerialDeviceIdentity(d.DevicePath, d.InstanceId, d.UniqueId)).ToArray();
}
