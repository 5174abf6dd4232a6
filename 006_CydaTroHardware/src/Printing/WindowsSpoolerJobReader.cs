/*
 * Looks up one spooler job by printer name and id through winspool and reports it as Found,
 * NotFound or Unreadable, together with whether the printer is offline. Read opens the printer and
 * checks its offline state via PrinterOffline. It then calls GetJobW twice: first with no buffer
 * to learn the size, then into an unmanaged buffer that is freed before the handle is closed. The
 * decoded JOB_INFO_1W must echo the requested job id and printer name before its status is
 * trusted. Win32 failures become PrintFault values built by Fault.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CydaTro.Core.Printing;

namespace CydaTro.Hardware.Printing;

/// <summary>Owns only bounded read-only spooler APIs; no Postscript or job commands are invoked.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsSpoolerJobReader
{
    private const int ErrorInvalidParameter = 87;
    private const int ErrorInsufficientBuffer = 122;
    private const uint PrinterStatusOffline = 0x00000080;
    private const uint PrinterAttributeWorkOffline = 0x00000400;

    /// <summary>
    /// Field order and types must match the native level-1 job structure, because PtrToStructure
    /// reads the buffer sequentially; only JobId, pPrinterName and Status are used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOB_INFO_1W
    {
        public uint JobId;
        public nint pPrinterName, pMachineName, pUserName, pDocument, pDatatype, pStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public SYSTEMTIME Submitted;
    }

    private struct SYSTEMTIME { public ushort Y, M, Dow, D, H, Min, S, Ms; }

    /// <summary>
    /// Mirrors the level-2 printer structure. Only Status and Attributes are read, so every field
    /// before them must keep its native size and order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2W
    {
        public nint pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation;
        public nint pDevMode, pSepFile, pPrintProcessor, pDatatype, pParameters, pSecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint cJobs;
        public uint AveragePPM;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string name, out nint handle, nint defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetJobW(nint handle, int jobId, int level, nint buffer, int size, out int needed);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinterW(nint handle, int level, nint buffer, int size, out int needed);

    public static SpoolerJobRead Read(string printerName, int jobId)
    {
        var now = DateTimeOffset.UtcNow;
        if (string.IsNullOrWhiteSpace(printerName) || jobId <= 0)
            return SpoolerJobRead.Unreadable(new("torrinia.args", 0, "invalid printer or job id", now));
        // Passing 0 for defaults supplies no PRINTER_DEFAULTS structure. On failure, Fault reads
        // the last Win32 error right after this call.
        if (!OpenPrinterW(printerName, out var handle, 0))
            return SpoolerJobRead.Unreadable(Fault("winspool.OpenPrinterW"));
        try
        {
            // Offline state is read once up front, so both NotFound and Found results carry it.
            var offline = PrinterOffline(handle);
            // The return value is ignored and the last error decides the outcome: 87 means
            // NotFound, and only 122 with a positive needed size lets the read continue.
            GetJobW(handle, jobId, 1, 0, 0, out var needed);
            var lastError = Marshal.GetLastWin32Error();
            if (lastError == ErrorInvalidParameter) return SpoolerJobRead.NotFound(offline);
            if (lastError != ErrorInsufficientBuffer || needed <= 0) return SpoolerJobRead.Unreadable(Fault("winspool.GetJobW", lastError));
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetJobW(handle, jobId, 1, buffer, needed, out _))
                {
                    var failed = Marshal.GetLastWin32Error();
                    // The second call repeats the 87 check, so a job missing at this point is also
                    // reported as NotFound.
                    return failed == ErrorInvalidParameter ? SpoolerJobRead.NotFound(offline) : SpoolerJobRead.Unreadable(Fault("winspool.GetJobW", failed));
                }
                var info = Marshal.PtrToStructure<JOB_INFO_1W>(buffer);
                var queue = Marshal.PtrToStringUni(info.pPrinterName) ?? string.Empty;
                // A record for another job or queue, e.g. asking Lab for job 7 and getting job 7
                // on lab2, is reported as Unreadable, not Found.
                if (info.JobId != jobId || !string.Equals(queue, printerName, StringComparison.OrdinalIgnoreCase))
                    return SpoolerJobRead.Unreadable(new("winspool.GetJobW.identity", 0, "job/printer mismatch", now));
                return SpoolerJobRead.Found((Win32JobStatus)info.Status, offline);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { ClosePrinter(handle); }
    }

    /// <summary>
    /// Any failure here, such as a zero size or a failed second call, yields "not offline" rather
    /// than an error.
    /// </summary>
    private static bool PrinterOffline(nint handle)
    {
        GetPrinterW(handle, 2, 0, 0, out var needed);
        if (needed <= 0) return false;
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!GetPrinterW(handle, 2, buffer, needed, out _)) return false;
            var info = Marshal.PtrToStructure<PRINTER_INFO_2W>(buffer);
            return (info.Status & PrinterStatusOffline) != 0 || (info.Attributes & PrinterAttributeWorkOffline) != 0;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// With no code given, the last Win32 error is read, so this must run before any other P/Invoke
    /// can overwrite it.
    /// </summary>
    private static PrintFault Fault(string source, int? code = null)
    {
        var value = code ?? Marshal.GetLastWin32Error();
        return new(source, value, new System.ComponentModel.Win32Exception(value).Message, DateTimeOffset.UtcNow);
    }
}
