/*
 * Detects, installs and removes the virtual display device node through SetupAPI and newdev
 * P/Invoke. Detect and Uninstall enumerate every device class and match nodes whose hardware-ID
 * list contains HardwareId. Install first calls Detect and proceeds only on a definite "not
 * installed". It then copies the settings file, creates and registers a node with that hardware
 * ID, and binds the .inf to it. Uninstall calls Detect for the .inf name before enumerating,
 * removes only caller-owned instances, and uninstalls the .inf only when no other matching node
 * remains. Each device-info list is destroyed in a finally block.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace CydaTro.Core.Tools.Windows;

/// <summary>
/// SetupAPI/newdev-aanroepen voor detectie, installatie en verwijdering van het
/// virtuele beeldscherm. Alle P/Invoke-declaraties staan hier.
///
/// <para><see cref="Detect"/> is een puur read-only apparaatenumeratie: geen driver
/// laden/verwijderen, en bij falen <i>null</i> — nooit een valse negatieve.
/// <see cref="Install"/> bouwt de hardwarenaam als dubbelNUL-UTF-16, registreert het
/// apparaat, koppelt de .inf met controle van het resultaat en kopieert het
/// instellingenbestand alleen als het nog niet bestaat. <see cref="Uninstall"/> raakt
/// uitsluitend de opgegeven instance-ids aan.</para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsVirtualDisplayRunner : IVirtualDisplayDriverRunner
{
    // API-constanten — waarden uit setupapi.h/cfgmgr32.h/winreg.h/winerror.h.
    private const int DICD_GENERATE_ID = 0x1;
    /// <summary>
    /// Without a present-only flag, enumeration includes devices that are not currently connected.
    /// </summary>
    private const int DIGCF_ALLCLASSES = 0x4;          // alle classes, ook niet-present
    private const int SPDRP_HARDWAREID = 0x1;
    private const int DIF_REGISTERDEVICE = 0x19;
    private const int DIF_REMOVE = 0x5;
    private const int DICS_FLAG_GLOBAL = 0x1;
    private const int DIREG_DRV = 0x2;
    private const int KEY_READ = 0x20019;
    private const int ERROR_NO_MORE_ITEMS = 259;
    private const string HardwareId = @"Root\MttVDD";
    private const string InstalledSettings = @"C:\VirtualDisplayDriver\vdd_settings.xml";
    /// <summary>
    /// Past 8192 enumerated devices, Matching throws instead of continuing.
    /// </summary>
    internal const int MaxDevices = 8192;               // veiligheid: nooit ongebonden enumeratie
    /// <summary>
    /// Hardware-ID property sizes above 65536 bytes are rejected before any buffer is allocated.
    /// </summary>
    internal const int MaxPropertyBytes = 64 * 1024;   // veiligheid: geen onbegrensde buffer

    /// <summary>
    /// Handles returned by SetupDiGetClassDevs, SetupDiCreateDeviceInfoList and
    /// SetupDiOpenDevRegKey are compared against -1 to detect failure.
    /// </summary>
    private static readonly nint Invalid = new(-1);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetINFClass(
        string infName, out Guid classGuid, [Out] char[] className, int size, out int required);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern nint SetupDiCreateDeviceInfoList(ref Guid classGuid, nint hwnd);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiCreateDeviceInfo(
        nint set, string name, ref Guid classGuid, string? desc, nint hwnd, int flags, ref SP_DEVINFO_DATA data);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiSetDeviceRegistryProperty(
        nint set, ref SP_DEVINFO_DATA data, int prop, byte[] buffer, int size);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(int dif, nint set, ref SP_DEVINFO_DATA data);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevs(nint classGuid, string? enumerator, nint hwnd, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(nint set, int index, ref SP_DEVINFO_DATA data);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceId(
        nint set, ref SP_DEVINFO_DATA data, [Out] char[] buffer, int size, out int required);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryProperty(
        nint set, ref SP_DEVINFO_DATA data, int prop, out int regType, byte[]? buffer, int size, out int required);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern nint SetupDiOpenDevRegKey(
        nint set, ref SP_DEVINFO_DATA data, int scope, int profile, int keyType, int sam);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupUninstallOEMInf(string infFileName, int flags, nint reserved);

    [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool UpdateDriverForPlugAndPlayDevices(
        nint hwnd, string hardwareId, string infPath, int flags, [MarshalAs(UnmanagedType.Bool)] out bool reboot);

    [DllImport("newdev.dll", SetLastError = true)]
    private static extern bool DiUninstallDevice(
        nint hwnd, nint set, ref SP_DEVINFO_DATA data, int flags, [MarshalAs(UnmanagedType.Bool)] out bool reboot);

    /// <summary>
    /// cbSize must be set before each SetupAPI call. With Marshal.SizeOf it is 32 on a 64-bit
    /// process (4 + 16 + 4 + 8) and 28 on a 32-bit one.
    /// </summary>
    private static SP_DEVINFO_DATA NewData() => new() { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };

    /// <summary>
    /// Reads the thread's last Win32 error, so it must run directly after the failing call, before
    /// any other P/Invoke can overwrite it.
    /// </summary>
    private static string Err(string step) =>
        $"{step}: {new Win32Exception(Marshal.GetLastWin32Error()).Message}";

    private static string? InstanceId(nint set, ref SP_DEVINFO_DATA data)
    {
        var buf = new char[512];
        // Instance IDs longer than the 512-char buffer make the call fail, and the result is then
        // null. Trailing NULs in the buffer are trimmed off.
        return SetupDiGetDeviceInstanceId(set, ref data, buf, buf.Length, out _)
            ? new string(buf).TrimEnd('\0')
            : null;
    }

    /// <summary>
    /// Returns every node in set whose hardware-ID list contains HardwareId, with its instance ID,
    /// in enumeration order. Enumeration stops normally only on ERROR_NO_MORE_ITEMS; any other
    /// failure throws.
    /// </summary>
    private static List<(SP_DEVINFO_DATA Data, string Id)> Matching(nint set)
    {
        // Eindige veiligheidsgrens: nooit ongebonden enumereren.
        var matches = new List<(SP_DEVINFO_DATA, string)>();
        for (var i = 0; ; i++)
        {
            if (i >= MaxDevices)
            {
                throw new InvalidOperationException(
                    $"meer dan {MaxDevices} apparaten; detectie afgebroken");
            }
            var data = NewData();
            if (!SetupDiEnumDeviceInfo(set, i, ref data))
            {
                if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                {
                    break;
                }
                throw new InvalidOperationException(Err("SetupDiEnumDeviceInfo"));
            }
            // The first call only asks for the required size, so its failure is expected and
            // ignored.
            _ = SetupDiGetDeviceRegistryProperty(set, ref data, SPDRP_HARDWAREID, out _, null, 0, out var sz);
            // A size of zero means the node has no hardware-ID property, so it cannot match.
            if (sz <= 0)
            {
                continue;
            }
            if (sz > MaxPropertyBytes)
            {
                throw new InvalidOperationException(
                    $"hardware-ID-buffer te groot ({sz})");
            }
            var buf = new byte[sz];
            if (!SetupDiGetDeviceRegistryProperty(set, ref data, SPDRP_HARDWAREID, out _, buf, buf.Length, out _))
            {
                throw new InvalidOperationException(Err("SetupDiGetDeviceRegistryProperty"));
            }
            // The property is a UTF-16 multi-string; for example, "Root\MttVDD\0\0" splits to the
            // single entry Root\MttVDD, and the empty tail entries are dropped.
            var ids = Encoding.Unicode.GetString(buf).Split('\0', StringSplitOptions.RemoveEmptyEntries);
            if (ids.Any(id => string.Equals(id, HardwareId, StringComparison.OrdinalIgnoreCase)))
            {
                var inst = InstanceId(set, ref data)
                    ?? throw new InvalidOperationException(Err("SetupDiGetDeviceInstanceId"));
                matches.Add((data, inst));
            }
        }
        return matches;
    }

    /// <summary>PnP-apparaatenumeratie op hardware-ID (non-remote); geen driver laden/verwijderen, geen willekeurige code.</summary>
    public VirtualDisplayDetection Detect()
    {
        // Passing no class GUID with DIGCF_ALLCLASSES enumerates nodes of all classes.
        var set = SetupDiGetClassDevs(nint.Zero, null, nint.Zero, DIGCF_ALLCLASSES);
        if (set == Invalid)
        {
            // Installed is null here, meaning unknown, so callers cannot read a failed enumeration
            // as "not installed".
            return new VirtualDisplayDetection(null, null, null, Err("SetupDiGetClassDevs"));
        }
        try
        {
            var matches = Matching(set);
            if (matches.Count == 0)
            {
                return new VirtualDisplayDetection(false, null, null, null);
            }
            // Driver version and .inf path come only from the first match, while InstanceIds lists
            // all of them.
            var data = matches[0].Data;
            string? driverVersion = null;
            string? infPath = null;
            // A missing driver key is not an error; the version and .inf path then stay null.
            var regKey = SetupDiOpenDevRegKey(set, ref data, DICS_FLAG_GLOBAL, 0, DIREG_DRV, KEY_READ);
            if (regKey != Invalid)
            {
                // The SafeRegistryHandle owns the native key, so disposing the RegistryKey closes
                // it.
                using var key = RegistryKey.FromHandle(new SafeRegistryHandle(regKey, ownsHandle: true));
                driverVersion = key.GetValue("DriverVersion") as string;
                infPath = key.GetValue("InfPath") as string;
            }
             return new VirtualDisplayDetection(true, driverVersion, infPath, null)
                    {
                        InstanceIds = matches.Select(m => m.Id).ToList()
                    };
        }
        catch (Exception ex)
        {
            // Exceptions from Matching, such as exceeding the device limit, also become an unknown
            // result rather than false.
            return new VirtualDisplayDetection(null, null, null, ex.Message);
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
    }

    /// <summary>
    /// Installeert de bundel-.inf idempotent: niets gebeurt als de
    /// node al aanwezig is. De hardwarenaam tweemaal nul-getermineerd als
    /// UTF-16LE (SPDRP_HARDWAREID, maakt het apparaat ontdekbaar/verwijderbaar), de
    /// .inf-koppeling met controle van het resultaat en native instellingen
    /// alleen wanneer er nog geen instellingenbestand staat (bewaart de config).
    /// Mislukt de .inf-koppeling, dan volgt een corrigerende remove.
    /// </summary>
    public DriverActionOutcome Install(string infPath, string settingsSource)
    {
        // Installation proceeds only when Detect reports false; both true and null return without
        // changing anything.
        var before = Detect();
        if (before.Installed != false)
        {
            return new DriverActionOutcome(
                false,
                false,
                before.Installed == null ? "detectie onbekend: " + before.Error : "al aanwezig");
        }

        // Reads the device class GUID and name from the .inf; the class name is later also used as
        // the new node's name.
        var nameChars = new char[256];
        if (!SetupDiGetINFClass(infPath, out var classGuid, nameChars, nameChars.Length, out _))
        {
            return new DriverActionOutcome(false, false, Err("SetupDiGetINFClass"));
        }
        var className = new string(nameChars).TrimEnd('\0');

        try
        {
            // The settings file is placed before any node is created, so a copy failure leaves no
            // device behind. An existing file is kept unchanged.
            if (!File.Exists(InstalledSettings))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(InstalledSettings)!);
                File.Copy(settingsSource, InstalledSettings, overwrite: false);
            }
        }
        catch (Exception ex)
        {
            return new DriverActionOutcome(false, false, $"instellingenbestand: {ex.Message}");
        }

        var set = SetupDiCreateDeviceInfoList(ref classGuid, nint.Zero);
        if (set == Invalid)
        {
            return new DriverActionOutcome(false, false, Err("SetupDiCreateDeviceInfoList"));
        }
        var data = NewData();
        try
        {
            // DICD_GENERATE_ID lets SetupAPI derive a unique instance ID from the given name.
            if (!SetupDiCreateDeviceInfo(set, className, ref classGuid, null, nint.Zero, DICD_GENERATE_ID, ref data))
            {
                return new DriverActionOutcome(false, false, Err("SetupDiCreateDeviceInfo"));
            }
            // Appends two NULs to form a multi-string: 11 characters plus 2 NULs encode to 26
            // UTF-16LE bytes.
            var hw = Encoding.Unicode.GetBytes(HardwareId + "\0\0");
            if (!SetupDiSetDeviceRegistryProperty(set, ref data, SPDRP_HARDWAREID, hw, hw.Length))
            {
                return new DriverActionOutcome(false, false, Err("SetupDiSetDeviceRegistryProperty"));
            }
            // Registration turns the in-memory entry into a real device node that later
            // enumeration can find.
            if (!SetupDiCallClassInstaller(DIF_REGISTERDEVICE, set, ref data))
            {
                return new DriverActionOutcome(false, false, Err("DIF_REGISTERDEVICE"));
            }
            // Binds the driver to devices that carry HardwareId; the reboot flag reported here is
            // returned to the caller.
            if (!UpdateDriverForPlugAndPlayDevices(nint.Zero, HardwareId, infPath, 0, out var reboot))
            {
                // The error text is captured before the cleanup call so that DIF_REMOVE cannot
                // overwrite the last Win32 error.
                var error = Err("UpdateDriverForPlugAndPlayDevices");
                SetupDiCallClassInstaller(DIF_REMOVE, set, ref data);
                return new DriverActionOutcome(false, false, error);
            }
            // InstanceId may be null if reading it fails, even though installation succeeded.
            return new DriverActionOutcome(true, reboot, null) { InstanceId = InstanceId(set, ref data) };
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
    }

    /// <summary>
    /// Verwijdert alleen de opgegeven eigen instance-ids — nooit elk apparaat met de
    /// hardware-ID. De .inf-koppeling wordt alleen opgeruimd wanneer geen vreemde
    /// node meer over is en de naam het oemN.inf-patroon volgt.
    /// </summary>
    public DriverActionOutcome Uninstall(IReadOnlyCollection<string> instanceIds)
    {
        // An empty list is refused outright, so nothing is removed without an explicit owned ID.
        if (instanceIds.Count == 0)
        {
            return new DriverActionOutcome(false, false, "geen eigen TORRINIA-node opgegeven");
        }
        // Comparison is case-insensitive, matching how hardware IDs are compared in Matching.
        var owned = new HashSet<string>(instanceIds, StringComparer.OrdinalIgnoreCase);
        // The .inf name is read before any removal, while a matching node still exists to report
        // it.
        var oemInf = Detect().OemInf;
        var set = SetupDiGetClassDevs(nint.Zero, null, nint.Zero, DIGCF_ALLCLASSES);
        if (set == Invalid)
        {
            return new DriverActionOutcome(false, false, Err("SetupDiGetClassDevs"));
        }
        var changed = false;
        var removed = 0;
        try
        {
            foreach (var (rec, id) in Matching(set))
            {
                // Nodes not in the owned set are counted and left untouched; the counter gates
                // .inf removal below.
                if (!owned.Contains(id))
                {
                    removed++;
                    continue;
                }
                var data = rec;
                // The loop stops at the first failed removal, and nodes already removed stay
                // removed.
                if (!DiUninstallDevice(nint.Zero, set, ref data, 0, out var need))
                {
                    return new DriverActionOutcome(false, changed, Err("DiUninstallDevice"));
                }
                // changed accumulates the reboot-required flags reported for each removed node.
                changed |= need;
            }
        }
        catch (Exception ex)
        {
            return new DriverActionOutcome(false, changed, ex.Message);
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }
        // The .inf is uninstalled only when no foreign node was seen and the name has the form
        // oem<N>.inf, such as oem42.inf. Short-circuiting means SetupUninstallOEMInf runs only
        // when every earlier condition holds.
        if (removed == 0
            && oemInf is { Length: > 0 }
            && oemInf.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
            && oemInf.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)
            && !SetupUninstallOEMInf(oemInf, 0, nint.Zero))
        {
            return new DriverActionOutcome(false, changed, Err("SetupUninstallOEMInf"));
        }
        return new DriverActionOutcome(true, changed, null);
    }

    /// <summary>
    /// Layout must match the native SP_DEVINFO_DATA; Reserved is pointer-sized, so the struct size
    /// differs between 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid ClassGuid;
        public int DevInst;
        public nint Reserved;
    }
}
