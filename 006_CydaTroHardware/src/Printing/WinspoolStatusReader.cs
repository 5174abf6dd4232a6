/*
 * Reads one printer's device status from winspool level-2 printer info and turns it into a
 * PrinterDeviceStatus via PrinterStatusFlags. Read opens the queue with an explicit access mask,
 * then sizes and fills an unmanaged buffer. It checks that the returned printer name matches the
 * requested queue and passes the raw status, the work-offline attribute, job count, driver and
 * port to FromRaw. Every failure path returns a ReadFailed status with a reason string instead of
 * throwing, and the handle and buffer are released in finally blocks.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CydaTro.Core.Printing;

namespace CydaTro.Hardware.Printing;

/// <summary>Opens with minimum rights; does not forward or start a job.</summary>
public static class WinspoolStatusReader
{
    private const uint PrinterAttributeWorkOffline = 0x00000400;
    [StructLayout(LayoutKind.Sequential)]
    private struct PRINTER_DEFAULTS { public nint pDatatype, pDevMode; public int DesiredAccess; }
    /// <summary>
    /// Sequential layout must match the native structure, so that Attributes, Status, cJobs and the
    /// name pointers are read at the right offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2 { public nint pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation, pDevMode, pSepFile, pPrintProcessor, pDatatype, pParameters, pSecurityDescriptor; public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM; }
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string name, out nint handle, ref PRINTER_DEFAULTS defaults);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool GetPrinterW(nint handle, int level, nint buffer, int size, out int needed);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);
    public static PrinterDeviceStatus Read(string queue, DateTimeOffset now)
    {
        // Off Windows, the failure is returned with State set to "unsupported".
        if (!OperatingSystem.IsWindows()) return PrinterStatusFlags.ReadFailed(queue, "unsupported_os", now) with { State = "unsupported" };
        // Only the access mask is set; pDatatype and pDevMode stay zero.
        var defaults = new PRINTER_DEFAULTS { DesiredAccess = 0x8 };
        if (!OpenPrinterW(queue, out var handle, ref defaults)) return PrinterStatusFlags.ReadFailed(queue, Win32(), now);
        try
        {
            GetPrinterW(handle, 2, 0, 0, out var needed);
            // The size is capped at 4 MiB (4,194,304 bytes) before allocating; a zero or negative
            // size also fails.
            if (needed <= 0 || needed > 4 * 1024 * 1024) return PrinterStatusFlags.ReadFailed(queue, "printer_info_size_invalid", now);
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetPrinterW(handle, 2, buffer, needed, out _)) return PrinterStatusFlags.ReadFailed(queue, Win32(), now);
                var info = Marshal.PtrToStructure<PRINTER_INFO_2>(buffer);
                var name = Marshal.PtrToStringUni(info.pPrinterName);
                // Case-insensitive comparison, like the job reader. Asking for "lab" when the
                // spooler reports "Lab" matches.
                if (!string.Equals(name, queue, StringComparison.OrdinalIgnoreCase)) return PrinterStatusFlags.ReadFailed(queue, "queue_mismatch:" + name, now);
                // cJobs is unsigned, so a value above int.MaxValue, e.g. 3,000,000,000, is passed
                // as null instead of wrapping to a negative int.
                int? jobs = info.cJobs <= int.MaxValue ? (int)info.cJobs : null;
                return PrinterStatusFlags.FromRaw(queue, info.Status, (info.Attributes & PrinterAttributeWorkOffline) != 0, jobs, Marshal.PtrToStringUni(info.pDriverName), Marshal.PtrToStringUni(info.pPortName), now);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { ClosePrinter(handle); }
    }
    /// <summary>
    /// Formats the last Win32 error as win32_{code}:{message}, so it must be called straight after
    /// the failing call.
    /// </summary>
    private static string Win32() { var e = Marshal.GetLastWin32Error(); return $"win32_{e}:{new Win32Exception(e).Message}"; }
}
