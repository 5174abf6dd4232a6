/*
 * Reads USB joystick button reports through Windows Raw Input and hands them to a HidPulseSource,
 * which turns them into pulses. Connect checks the config, forwards the source's Pulse and
 * Diagnostic events through this listener's own events, then starts a background thread and waits
 * for it to signal readiness. That thread owns a hidden message-only window. Its message loop
 * routes WM_INPUT to OnRawInput, device changes to RefreshDevices, and a 50 ms timer to the
 * source's Tick. The _devices cache, guarded by _gate, maps raw handles to paths and holds
 * unmanaged preparsed data only for the bound path; that data must be freed when a handle
 * disappears and in Disconnect.
 */
using System.Runtime.InteropServices;
using CydaTro.Core.Hardware;

namespace CydaTro.Hardware.Devices;

/// <summary>
/// USB joystick pulsen via Windows Raw Input HID, gebonden aan een exact interfacepad.
/// </summary>
public sealed class RawInputHidListener : IPulseInputListener
{
    /// <summary>
    /// Timer period in milliseconds; each WM_TIMER calls the source's Tick with the current
    /// monotonic time.
    /// </summary>
    private const int TickMs = 50;
    /// <summary>
    /// Millisecond clock used for every report and tick timestamp; it defaults to
    /// Environment.TickCount64 unless a caller injects one.
    /// </summary>
    private readonly Func<long> _monotonicNow;
    private Thread? _thread;
    private nint _hwnd;
    /// <summary>
    /// Held in a field so the delegate stays reachable while the window still calls the function
    /// pointer made from it; a delegate that is only held locally could be collected while native
    /// code still uses it.
    /// </summary>
    private WndProc? _wndProc;
    private HidPulseSource? _source;

    public RawInputHidListener(Func<long>? monotonicNow = null)
    {
        _monotonicNow = monotonicNow ?? (() => Environment.TickCount64);
    }

    public event EventHandler<LocalInputEvent>? InputObserved;
    public event EventHandler<HidPulseObservation>? HidPulse;
    public event EventHandler<HidSourceDiagnostic>? Diagnostic;

    /// <summary>
    /// False when no source exists, so it is false both before Connect and after Disconnect.
    /// </summary>
    public bool Connected => _source?.Connected == true;
    public string? LastError { get; private set; }
    public long? LastEventAtMs => _source?.LastEventAtMonotonicMs;

    public bool Connect(LocalInputConfig config)
    {
        // Tearing down first means a repeated Connect stops the previous thread and window and
        // frees cached preparsed buffers before building new ones.
        Disconnect();
        if (!OperatingSystem.IsWindows()) { LastError = "alleen beschikbaar op Windows"; return false; }
        // Fails when the config is not a joystick config or when the contract reports any missing
        // field.
        if (!LocalInputContract.IsJoystick(config) || LocalInputContract.Missing(config).Count > 0)
        {
            LastError = "configuratie onvolledig (HID-interfacepad, knop en pulsvenster vereist)";
            return false;
        }
        // Each connection gets a fresh session id in the "n" format: 32 hex digits without dashes.
        var source = new HidPulseSource(config, Guid.NewGuid().ToString("n"));
        // Every pulse is raised twice: once as a generic LocalInputEvent and once as the raw
        // HidPulseObservation.
        source.Pulse += (_, p) =>
        {
            // Pulsen gaan als LocalInputEvent met source "joystick".
            InputObserved?.Invoke(this, new LocalInputEvent("joystick", p.DurationMs, p.MonotonicAtMs, p.Sequence, p.BridgeSession, "joystick"));
            HidPulse?.Invoke(this, p);
        };
        source.Diagnostic += (_, d) => Diagnostic?.Invoke(this, d);
        _source = source;
        // The wait is bounded at five seconds; after it, Connect fails only if Run has already
        // reported an error through the callback.
        var ready = new ManualResetEventSlim();
        string? startError = null;
        _thread = new Thread(() => Run(ready, e => startError = e)) { IsBackground = true, Name = "torrinia-rawinput-hid" };
        _thread.Start();
        ready.Wait(TimeSpan.FromSeconds(5));
        // Disconnect joins the thread and drops the source, so a failed Connect leaves no state
        // behind.
        if (startError is not null) { LastError = startError; Disconnect(); return false; }
        // A successful Connect can still carry the source's last error.
        LastError = source.LastError;
        return true;
    }

    public void Disconnect()
    {
        var hwnd = _hwnd;
        if (hwnd != nint.Zero)
        {
            // Posting WM_CLOSE lets the window's own thread stop the timer, unregister Raw Input
            // and destroy the window; WM_DESTROY then posts WM_QUIT so Run's loop ends.
            // DestroyWindow must be called from the thread that owns the window.
            PostMessage(hwnd, WM_CLOSE, nint.Zero, nint.Zero);
        }
        // The join is bounded at two seconds, and the fields are reset either way.
        _thread?.Join(TimeSpan.FromSeconds(2));
        _thread = null;
        _hwnd = nint.Zero;
        // Only entries with a nonzero pointer own a preparsed buffer; the gate keeps this from
        // racing RefreshDevices or OnRawInput on the message thread.
        lock (_gate) { foreach (var entry in _devices.Values) { if (entry.Preparsed != nint.Zero) Marshal.FreeHGlobal(entry.Preparsed); } _devices.Clear(); }
        // Handlers read _source and return early on null, so clearing it stops further forwarding.
        _source = null;
    }

    public void Dispose() => Disconnect();

    /// <summary>Somt HID-joysticks op; gelijke controllers krijgen elk hun eigen padentry.</summary>
    public static IReadOnlyList<LocalDeviceInfo> Discover()
    {
        // Returns an empty list on non-Windows systems or when user32 or hid entry points cannot
        // be loaded.
        var list = new List<LocalDeviceInfo>();
        if (!OperatingSystem.IsWindows()) return list;
        try
        {
            var found = EnumerateJoysticks();
            foreach (var joy in found)
            {
                // Two identical sticks both get a count of 2 and a hint to pick the right path,
                // because only the interface path tells them apart.
                var same = found.Count(o => o.Vid == joy.Vid && o.Pid == joy.Pid);
                list.Add(new LocalDeviceInfo(
                    "hid-joystick",
                    joy.Path,
                    $"VID_{joy.Vid:X4} PID_{joy.Pid:X4}",
                    string.IsNullOrWhiteSpace(joy.Product) ? "HID joystick" : joy.Product!,
                    same > 1 ? $"USB HID - {same} gelijke apparaten, kies het juiste pad" : "USB HID"));
            }
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        return list;
    }

    private static List<RawJoystick> EnumerateJoysticks()
    {
        var result = new List<RawJoystick>();
        uint count = 0, size = (uint)Marshal.SizeOf<RAWINPUTDEVICELIST>();
        // First call of the two-call pattern: with no buffer it only fills count; a nonzero return
        // or zero devices gives an empty list.
        if (GetRawInputDeviceList(null!, ref count, size) != 0 || count == 0) return result;
        var buffer = new RAWINPUTDEVICELIST[count];
        // uint.MaxValue signals an error, for example when devices arrived between the two calls
        // and the buffer became too small.
        if (GetRawInputDeviceList(buffer, ref count, size) == uint.MaxValue) return result;
        // Take(count) uses only the entries the second call actually filled.
        foreach (var entry in buffer.Take((int)count))
        {
            if (entry.dwType != RIM_TYPEHID) continue;
            var info = DeviceInfo(entry.hDevice);
            // Keeps Generic Desktop (page 0x01) devices whose usage is Joystick (0x04) or Game Pad
            // (0x05).
            if (info is null || info.Value.UsagePage != 0x01 || (info.Value.Usage != 0x04 && info.Value.Usage != 0x05)) continue;
            var name = DeviceName(entry.hDevice);
            // A device without a readable name is skipped, because the path is the binding key.
            if (string.IsNullOrWhiteSpace(name)) continue;
            result.Add(new RawJoystick(entry.hDevice, name!, info.Value.VendorId, info.Value.ProductId, ProductString(name!)));
        }
        return result;
    }

    private void Run(ManualResetEventSlim ready, Action<string> fail)
    {
        try
        {
            _wndProc = WindowProc;
            var cls = new WNDCLASSEX
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
                hInstance = GetModuleHandle(null!),
                lpszClassName = "TorriniaRawInputHid_" + Guid.NewGuid().ToString("n")
            };
            // Every failure path reports through fail before ready.Set, so Connect sees the error
            // when its wait returns.
            if (RegisterClassEx(ref cls) == 0) { fail("venster niet geregistreerd"); ready.Set(); return; }
            // Passing HWND_MESSAGE as the parent creates a message-only window that receives
            // messages but is never shown.
            _hwnd = CreateWindowEx(0, cls.lpszClassName, string.Empty, 0, 0, 0, 0, 0, HWND_MESSAGE, nint.Zero, cls.hInstance, nint.Zero);
            if (_hwnd == nint.Zero) { fail("venster niet aangemaakt"); ready.Set(); return; }

            // RIDEV_INPUTSINK delivers input even when the process is not in the foreground, and
            // RIDEV_DEVNOTIFY adds WM_INPUT_DEVICE_CHANGE on arrival and removal; both flags
            // require a target window.
            var devices = new[]
            {
                new RAWINPUTDEVICE { usUsagePage = 0x01, usUsage = 0x04, dwFlags = RIDEV_INPUTSINK | RIDEV_DEVNOTIFY, hwndTarget = _hwnd },
                new RAWINPUTDEVICE { usUsagePage = 0x01, usUsage = 0x05, dwFlags = RIDEV_INPUTSINK | RIDEV_DEVNOTIFY, hwndTarget = _hwnd }
            };
            if (RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf<RAWINPUTDEVICE>()) == false)
            {
                fail($"Raw Input niet geregistreerd ({Marshal.GetLastWin32Error()})");
                ready.Set();
                return;
            }
            // Fills the cache and tells the source which devices are present before the first
            // report arrives.
            RefreshDevices();
            // Timer id 1 is the same id that WM_CLOSE kills.
            SetTimer(_hwnd, 1, TickMs, nint.Zero);
            ready.Set();
            // GetMessage returns 0 on WM_QUIT and -1 on error, and either value ends the loop.
            while (GetMessage(out var msg, nint.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        }
        catch (Exception ex) { fail(ex.GetType().Name); ready.Set(); }
    }

    /// <summary>
    /// Exceptions are swallowed so none escapes into the native callback; the message then falls
    /// through to DefWindowProc.
    /// </summary>
    private nint WindowProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        try
        {
            switch (msg)
            {
                case WM_INPUT: OnRawInput(lParam); break;
                case WM_INPUT_DEVICE_CHANGE: RefreshDevices(); break;
                case WM_TIMER: _source?.Tick(_monotonicNow()); break;
                case WM_CLOSE:
                    // WM_CLOSE returns zero without calling DefWindowProc. The removal entries use
                    // a null target, as RIDEV_REMOVE requires.
                    KillTimer(hwnd, 1);
                    var removal = new[]
                    {
                        new RAWINPUTDEVICE { usUsagePage = 0x01, usUsage = 0x04, dwFlags = RIDEV_REMOVE, hwndTarget = nint.Zero },
                        new RAWINPUTDEVICE { usUsagePage = 0x01, usUsage = 0x05, dwFlags = RIDEV_REMOVE, hwndTarget = nint.Zero }
                    };
                    RegisterRawInputDevices(removal, 2, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
                    DestroyWindow(hwnd);
                    return nint.Zero;
                // PostQuitMessage makes GetMessage return 0 and ends Run.
                case WM_DESTROY: PostQuitMessage(0); return nint.Zero;
            }
        }
        catch { }
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Brings the cache in line with a fresh enumeration, then passes every present path to the
    /// source.
    /// </summary>
    private void RefreshDevices()
    {
        var source = _source;
        if (source is null) return;
        var found = EnumerateJoysticks();
        lock (_gate)
        {
            // ToList copies the stale keys first, because removing from a dictionary while
            // enumerating it throws. Each removed entry's preparsed buffer is freed.
            foreach (var handle in _devices.Keys.Where(h => found.All(f => f.Handle != h)).ToList()) { if (_devices[handle].Preparsed != nint.Zero) Marshal.FreeHGlobal(_devices[handle].Preparsed); _devices.Remove(handle); }
            // Existing entries are left as they are, so only newly seen handles get preparsed
            // data, and only when their path matches BoundPath.
            foreach (var joy in found.Where(f => !_devices.ContainsKey(f.Handle)))
                _devices[joy.Handle] = (joy.Path, HidPulseSource.SamePath(joy.Path, source.BoundPath) ? Preparsed(joy.Handle) : nint.Zero);
        }
        source.UpdatePresentDevices(found.Select(f => f.Path), _monotonicNow());
        LastError = source.LastError;
    }

    /// <summary>
    /// Fetches WM_INPUT data with two calls: the first returns only the size, and a size of 0 or
    /// over 64 KiB is ignored.
    /// </summary>
    private void OnRawInput(nint lParam)
    {
        var source = _source;
        if (source is null) return;
        uint size = 0, header = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
        GetRawInputData(lParam, RID_INPUT, nint.Zero, ref size, header);
        if (size == 0 || size > 65536) return;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            // The second call returns the bytes copied; any other count discards the input.
            if (GetRawInputData(lParam, RID_INPUT, buffer, ref size, header) != size) return;
            var head = Marshal.PtrToStructure<RAWINPUTHEADER>(buffer);
            if (head.dwType != RIM_TYPEHID) return;
            (string Path, nint Preparsed) device;
            lock (_gate)
            {
                // A handle that is not cached yet, because its report arrived before a refresh, is
                // looked up and cached on the spot.
                if (!_devices.TryGetValue(head.hDevice, out device))
                {
                    var path = DeviceName(head.hDevice) ?? string.Empty;
                    device = (path, HidPulseSource.SamePath(path, source.BoundPath) ? Preparsed(head.hDevice) : nint.Zero);
                    _devices[head.hDevice] = device;
                }
            }
            long now = _monotonicNow();
            // Reports from other devices, or from the bound device without preparsed data, still
            // reach the source with its path but an empty button list.
            if (!HidPulseSource.SamePath(device.Path, source.BoundPath) || device.Preparsed == nint.Zero)
            {
                source.OnReport(device.Path, Array.Empty<int>(), now);
                return;
            }
            // The RAWHID data follows the header: report size, report count, then the raw reports.
            // With a 24-byte header on 64-bit, those fields sit at offsets 24 and 28 and the
            // reports start at 32.
            int offset = (int)header;
            uint inputSize = (uint)Marshal.ReadInt32(buffer, offset);
            uint inputCount = (uint)Marshal.ReadInt32(buffer, offset + 4);
            var report = buffer + offset + 8;
            // Each packed report is decoded separately, and all of them share one timestamp.
            for (int i = 0; i < (long)inputCount; i++)
            {
                var item = report + (int)(i * (long)inputSize);
                // Room for 32 usages; usageCount goes in as the capacity and comes back as the
                // number filled.
                var usages = new ushort[32];
                uint usageCount = (uint)usages.Length;
                // Report type 0 is Input and usage page 0x09 is Button, so the call returns the
                // usages of the buttons currently pressed.
                int status = HidP_GetUsages(0, 0x09, 0, usages, ref usageCount, device.Preparsed, item, inputSize);
                var values = status == HIDP_STATUS_SUCCESS
                    ? usages.Take((int)usageCount).Select(u => (int)u).ToArray()
                    : Array.Empty<int>();
                // USAGE_NOT_FOUND means the report has no button data and is forwarded as an empty
                // list; any other status, such as a too-small buffer when more than 32 buttons are
                // down, skips the report.
                if (status == HIDP_STATUS_SUCCESS || status == HIDP_STATUS_USAGE_NOT_FOUND)
                    source.OnReport(device.Path, values, now);
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// RIDI_DEVICENAME gives its size in characters, hence the doubling to bytes; names over 1024
    /// characters are rejected.
    /// </summary>
    private static string? DeviceName(nint handle)
    {
        uint size = 0;
        GetRawInputDeviceInfo(handle, RIDI_DEVICENAME, nint.Zero, ref size);
        if (size == 0 || size > 1024) return null;
        var buffer = Marshal.AllocHGlobal((int)size * 2);
        try { return GetRawInputDeviceInfo(handle, RIDI_DEVICENAME, buffer, ref size) > 0 ? Marshal.PtrToStringUni(buffer) : null; }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Returns an unmanaged buffer the caller owns, or zero on failure; RefreshDevices or
    /// Disconnect frees it.
    /// </summary>
    private static nint Preparsed(nint handle)
    {
        uint size = 0;
        GetRawInputDeviceInfo(handle, RIDI_PREPARSEDDATA, nint.Zero, ref size);
        if (size == 0 || size > 65536) return nint.Zero;
        var buffer = Marshal.AllocHGlobal((int)size);
        if (GetRawInputDeviceInfo(handle, RIDI_PREPARSEDDATA, buffer, ref size) > 0) return buffer;
        Marshal.FreeHGlobal(buffer);
        return nint.Zero;
    }

    private static RID_DEVICE_INFO? DeviceInfo(nint handle)
    {
        // cbSize must already be in the buffer before the call, so the struct is marshalled in
        // first.
        var info = new RID_DEVICE_INFO { cbSize = (uint)Marshal.SizeOf<RID_DEVICE_INFO>() };
        uint size = info.cbSize;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            Marshal.StructureToPtr(info, buffer, false);
            return GetRawInputDeviceInfo(handle, RIDI_DEVICEINFO, buffer, ref size) == uint.MaxValue
                ? null : Marshal.PtrToStructure<RID_DEVICE_INFO>(buffer);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static string? ProductString(string path)
    {
        // Access 0 opens the device for queries only, without read or write rights.
        var handle = CreateFile(path, 0, FILE_SHARE_READ | FILE_SHARE_WRITE, nint.Zero, OPEN_EXISTING, 0, nint.Zero);
        if (handle == nint.Zero || handle == new nint(-1)) return null;
        try
        {
            var buffer = new byte[256];
            // 256 bytes hold up to 127 UTF-16 characters plus a terminator; trailing nulls are
            // trimmed.
            return HidD_GetProductString(handle, buffer, (uint)buffer.Length) ? System.Text.Encoding.Unicode.GetString(buffer).TrimEnd('\0') : null;
        }
        finally { CloseHandle(handle); }
    }

    private sealed record RawJoystick(nint Handle, string Path, uint Vid, uint Pid, string? Product);

    /// <summary>
    /// Special parent handle that makes CreateWindowEx build a message-only window.
    /// </summary>
    private static readonly nint HWND_MESSAGE = new(-3);
    private const uint RIM_TYPEHID = 2;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIDI_DEVICENAME = 0x20000007;
    private const uint RIDI_DEVICEINFO = 0x2000000B;
    private const uint RIDI_PREPARSEDDATA = 0x20000005;
    private const uint RIDEV_INPUTSINK = 0x00000100;
    private const uint RIDEV_DEVNOTIFY = 0x00002000;
    private const uint RIDEV_REMOVE = 0x00000001;
    private const uint WM_INPUT = 0x00FF;
    private const uint WM_INPUT_DEVICE_CHANGE = 0x00FE;
    private const uint WM_TIMER = 0x0113;
    private const uint WM_CLOSE = 0x0010;
    private const uint WM_DESTROY = 0x0002;
    private const uint FILE_SHARE_READ = 0x00000001;
    private const uint FILE_SHARE_WRITE = 0x00000002;
    private const uint OPEN_EXISTING = 3;
    /// <summary>
    /// HID parser status codes that OnRawInput compares against the result of HidP_GetUsages.
    /// </summary>
    private const int HIDP_STATUS_SUCCESS = 0x00110000;
    private const int HIDP_STATUS_USAGE_NOT_FOUND = unchecked((int)0xC0110004);

    [DllImport("user32.dll", SetLastError = true)] private static extern uint GetRawInputDeviceList([Out] RAWINPUTDEVICELIST[] list, ref uint count, uint size);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern uint GetRawInputDeviceInfo(nint device, uint command, nint data, ref uint size);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterRawInputDevices([In] RAWINPUTDEVICE[] devices, uint count, uint size);
    [DllImport("user32.dll")] private static extern uint GetRawInputData(nint rawInput, uint command, nint data, ref uint size, uint headerSize);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern ushort RegisterClassEx(ref WNDCLASSEX cls);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint CreateWindowEx(uint exStyle, string cls, string name, uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int code);
    [DllImport("user32.dll")] private static extern nint SetTimer(nint hwnd, nint id, uint ms, nint proc);
    [DllImport("user32.dll")] private static extern bool KillTimer(nint hwnd, nint id);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint CreateFile(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("hid.dll")] private static extern bool HidD_GetProductString(nint handle, byte[] buffer, uint length);
    [DllImport("hid.dll")] private static extern int HidP_GetUsages(int reportType, ushort usagePage, ushort linkCollection, [Out] ushort[] usageList, ref uint usageLength, nint preparsed, nint report, uint reportLength);

    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Guards _devices, which both the message thread and the thread calling Disconnect touch.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<nint, (string Path, nint Preparsed)> _devices = new();

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE { public ushort usUsagePage, usUsage; public uint dwFlags; public nint hwndTarget; }
    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICELIST { public nint hDevice; public uint dwType; }
    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTHEADER { public uint dwType, dwSize; public nint hDevice, wParam; }
    /// <summary>
    /// Explicit offsets cover only the HID variant of the union, which is the only part read here.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    private struct RID_DEVICE_INFO
    {
        [FieldOffset(0)] public uint cbSize;
        [FieldOffset(4)] public uint dwType;
        [FieldOffset(8)] public uint VendorId;
        [FieldOffset(12)] public uint ProductId;
        [FieldOffset(16)] public uint VersionNumber;
        [FieldOffset(20)] public ushort UsagePage;
        [FieldOffset(22)] public ushort Usage;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string? lpszClassName;
        public nint hIconSm;
    }
    private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int ptX, ptY; }
}
