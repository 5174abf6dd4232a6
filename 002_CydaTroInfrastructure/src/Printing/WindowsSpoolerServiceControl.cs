using System.Runtime.InteropServices;
using System.ServiceProcess;
using CydaTro.Core.Printing;

namespace CydaTro.Infrastructure.Printing;

/// <summary>Jobs in the Windows print queues at ReadAt, summed over Printers queues.</summary>
public sealed record SpoolerQueueJobs(int TotalJobs, int Printers, DateTimeOffset ReadAt);

/// <summary>
/// The Windows print spooler service ("Spooler") and read-only facts about its queues, for the
/// app's elevated spooler-restart helper and the watchdog's remote spooler restart.
/// </summary>
public sealed class WindowsSpoolerServiceControl : ISpoolerServiceControl
{
    private const uint PrinterEnumLocal = 0x2;
    private const uint PrinterEnumConnections = 0x4;

    public SpoolerState Query()
    {
        try
        {
            using var controller = new ServiceController("Spooler");
            // Status throws InvalidOperationException when the service does not exist, which maps
            // to Missing.
            return controller.Status switch
            {
                ServiceControllerStatus.Running => SpoolerState.Running,
                ServiceControllerStatus.Stopped => SpoolerState.Stopped,
                ServiceControllerStatus.Paused => SpoolerState.Paused,
                ServiceControllerStatus.StartPending => SpoolerState.StartPending,
                ServiceControllerStatus.StopPending => SpoolerState.StopPending,
                _ => SpoolerState.Unknown,
            };
        }
        catch (InvalidOperationException) { return SpoolerState.Missing; }
    }

    /// <summary>
    /// Only issues the request; it does not wait for the status to change.
    /// </summary>
    public void RequestStop()
    {
        using var controller = new ServiceController("Spooler");
        controller.Stop();
    }

    public void RequestStart()
    {
        using var controller = new ServiceController("Spooler");
        controller.Start();
    }

    /// <summary>Jobs over all local and connected queues; null when the spooler cannot be read.</summary>
    public static SpoolerQueueJobs? QueueJobs()
    {
        if (!OperatingSystem.IsWindows()) return null;
        const uint flags = PrinterEnumLocal | PrinterEnumConnections;
        EnumPrintersW(flags, null, 2, 0, 0, out var needed, out _);
        if (needed <= 0) return new SpoolerQueueJobs(0, 0, DateTimeOffset.UtcNow);
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrintersW(flags, null, 2, buffer, needed, out _, out var count)) return null;
            var size = Marshal.SizeOf<PRINTER_INFO_2W>();
            long jobs = 0;
            for (var i = 0; i < count; i++)
                jobs += Marshal.PtrToStructure<PRINTER_INFO_2W>(buffer + i * size).cJobs;
            return new SpoolerQueueJobs((int)Math.Min(jobs, int.MaxValue), count, DateTimeOffset.UtcNow);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>Spool files (*.SPL) waiting in %SystemRoot%\System32\spool\PRINTERS; null when unreadable.</summary>
    public static int? SpoolQueueFiles()
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "spool", "PRINTERS");
            return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.SPL").Count() : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Native PRINTER_INFO_2 layout; only cJobs is read.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTER_INFO_2W
    {
        public nint pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation;
        public nint pDevMode, pSepFile, pPrintProcessor, pDatatype, pParameters, pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrintersW(uint flags, string? name, int level, nint buffer, int size, out int needed, out int returned);
}
