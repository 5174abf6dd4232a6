/*
 * Builds a point-in-time view of the Windows printers by querying WMI for print jobs, printers and
 * the Spooler service. Each printer is then enriched with a winspool device reading and, for
 * non-virtual queues, a media reading. GetCurrent collects job counts first so that GetPrinters
 * can fill in per-queue counts. WindowsPrinterSelectionResolver then matches a configured printer
 * name against a snapshot and reduces it to one coarse status, where spooler and device state can
 * override the WMI status. On non-Windows hosts an empty snapshot with spooler status
 * "unsupported" is returned.
 */
using System.Management;
using System.Runtime.Versioning;
using CydaTro.Core.Printing;

namespace CydaTro.Hardware.Printing;

public sealed record WindowsPrinterInfo(
    string Name,
    string? DriverName,
    string? PortName,
    string Status,
    int? JobCount,
    bool IsDefault,
    bool IsVirtual,
    bool WorkOffline)
{
    /// <summary>
    /// Defaults to an empty array, so readers of a record built without paper sizes get no null.
    /// </summary>
    public IReadOnlyList<string> PaperSizes { get; init; } = Array.Empty<string>();

    public PrinterDeviceStatus? Device { get; init; }
}

public sealed record WindowsPrinterInventorySnapshot(
    string SpoolerStatus,
    IReadOnlyList<WindowsPrinterInfo> Printers)
{
    /// <summary>
    /// Builds a new array on each access and keeps the order of Printers, so physical queues stay
    /// sorted by name.
    /// </summary>
    public IReadOnlyList<WindowsPrinterInfo> PhysicalPrinters =>
        Printers.Where(printer => !printer.IsVirtual).ToArray();

    /// <summary>
    /// Null when no queue reports IsDefault; if several do, the first in sorted order wins.
    /// </summary>
    public WindowsPrinterInfo? DefaultPrinter =>
        Printers.FirstOrDefault(printer => printer.IsDefault);
}

/// <summary>
/// Enumerates Windows printers without changing the operator's OS default printer.
/// </summary>
public sealed class WindowsPrinterInventory
{
    public WindowsPrinterInventorySnapshot GetCurrent()
    {
        if (!OperatingSystem.IsWindows())
            return new WindowsPrinterInventorySnapshot("unsupported", Array.Empty<WindowsPrinterInfo>());

        // Jobs are read before printers because GetPrinters needs the counts; null here means the
        // job query failed, not that there are no jobs.
        var jobs = GetPrintJobs();
        var printers = GetPrinters(jobs);
        return new WindowsPrinterInventorySnapshot(GetSpoolerStatus(), printers);
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<WindowsPrinterInfo> GetPrinters(
        IReadOnlyDictionary<string, int>? jobs)
    {
        var printers = new List<WindowsPrinterInfo>();
        using var searcher = new ManagementObjectSearcher("""
            SELECT
                Name,
                DriverName,
                PortName,
                PrinterStatus,
                WorkOffline,
                Default,
                PrinterPaperNames
            FROM Win32_Printer
            """);
        using var results = searcher.Get();

        foreach (ManagementObject printer in results)
        {
            // Queues without a usable name are skipped, since the name is the key for jobs,
            // winspool and selection.
            var name = Convert.ToString(printer["Name"])?.Trim();
            if (string.IsNullOrWhiteSpace(name))
                continue;

            var driverName = Convert.ToString(printer["DriverName"])?.Trim();
            var portName = Convert.ToString(printer["PortName"])?.Trim();
            // Missing WMI values are read as false or 0, so a null PrinterStatus ends up as
            // "unknown".
            var workOffline = Convert.ToBoolean(printer["WorkOffline"] ?? false);
            var isDefault = Convert.ToBoolean(printer["Default"] ?? false);
            var status = NormalizeStatus(
                Convert.ToUInt16(printer["PrinterStatus"] ?? 0),
                workOffline);
            // There are three outcomes: null when job data is unavailable, the counted jobs when
            // the queue has any, and 0 when the query worked but listed none for this queue.
            int? queuedJobs = jobs is not null
                ? jobs.TryGetValue(name, out var count) ? count : 0
                : null;
            var physicalDevice = WinspoolStatusReader.Read(name, DateTimeOffset.UtcNow);
            // If winspool reports a driver or port that differs (case-sensitively) from the WMI
            // values, the queue changed between the two reads. For example, WMI port USB001
            // against winspool USB002 replaces the reading with a read_failed status.
            if (physicalDevice.DriverName is not null &&
                (!string.Equals(physicalDevice.DriverName, driverName, StringComparison.Ordinal) ||
                    !string.Equals(physicalDevice.PortName, portName, StringComparison.Ordinal)))
            {
                physicalDevice = PrinterStatusFlags.ReadFailed(
                    name,
                    "queue_driver_port_changed_during_inventory",
                    DateTimeOffset.UtcNow);
            }
            // Media is read only for successful readings of non-virtual queues, with a 3-second
            // limit passed to the shared coordinator.
            if (physicalDevice.State is not "read_failed" and not "unsupported"
                && !IsVirtualPrinter(name, driverName, portName))
            {
                physicalDevice = physicalDevice.WithMedia(
                    PrinterMediaCoordinator.Shared.Read(
                        name,
                        physicalDevice.DriverName,
                        physicalDevice.PortName,
                        DateTimeOffset.UtcNow,
                        TimeSpan.FromSeconds(3)));
            }
            // A successful winspool queue count takes precedence over the WMI job count.
            if (physicalDevice.State != "read_failed" && physicalDevice.QueuedJobs is { } queueCount)
                queuedJobs = queueCount;

            // A whitespace-only driver or port is stored as null, but IsVirtual is computed from
            // the raw trimmed values.
            printers.Add(new WindowsPrinterInfo(
                Name: name,
                DriverName: string.IsNullOrWhiteSpace(driverName) ? null : driverName,
                PortName: string.IsNullOrWhiteSpace(portName) ? null : portName,
                Status: status,
                JobCount: queuedJobs,
                IsDefault: isDefault,
                IsVirtual: IsVirtualPrinter(name, driverName, portName),
                WorkOffline: workOffline)
            {
                PaperSizes = ReadPaperSizes(printer),
                Device = physicalDevice
            });
        }

        // false sorts before true, so physical printers come first, each group ordered by name.
        return printers
            .OrderBy(printer => printer.IsVirtual)
            .ThenBy(printer => printer.Name)
            .ToArray();
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<string> ReadPaperSizes(ManagementObject printer)
    {
        try
        {
            if (printer["PrinterPaperNames"] is string[] names)
            {
                return names
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Select(name => name.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        }
        catch
        {
        }

        return Array.Empty<string>();
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyDictionary<string, int>? GetPrintJobs()
    {
        var jobs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PrintJob");
            using var results = searcher.Get();

            foreach (var value in results)
            {
                var job = (ManagementObject)value;
                var name = Convert.ToString(job["Name"]);
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                var separator = name.LastIndexOf(',');
                // Skips names with no comma or with the comma at the start, since no printer name
                // could precede it.
                if (separator <= 0)
                    continue;

                var printerName = name[..separator].Trim();
                if (printerName.Length == 0)
                    continue;

                jobs[printerName] = jobs.TryGetValue(printerName, out var count) ? count + 1 : 1;
            }
        }
        catch
        {
            return null;
        }

        return jobs;
    }

    [SupportedOSPlatform("windows")]
    private static string GetSpoolerStatus()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("""
                SELECT State
                FROM Win32_Service
                WHERE Name = 'Spooler'
                """);
            using var results = searcher.Get();
            var service = results.Cast<ManagementObject>().FirstOrDefault();
            var state = Convert.ToString(service?["State"])?.ToLowerInvariant();
            return state switch
            {
                "running" => "running",
                "stopped" => "stopped",
                "paused" => "paused",
                "start pending" => "starting",
                "stop pending" => "stopping",
                _ => "unknown"
            };
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// WorkOffline wins over the code, so status 3 with WorkOffline set gives "offline". Only codes
    /// 3 to 7 map to specific states.
    /// </summary>
    private static string NormalizeStatus(ushort printerStatus, bool workOffline)
    {
        if (workOffline)
            return "offline";

        return printerStatus switch
        {
            3 => "ready",
            4 => "printing",
            5 => "warming_up",
            6 => "stopped",
            7 => "offline",
            1 or 2 => "unknown",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Matches substrings over name, driver and port joined by spaces, so any queue whose text
    /// contains "fax" counts as virtual. The two port names must match exactly, ignoring case.
    /// </summary>
    public static bool IsVirtualPrinter(string name, string? driverName, string? portName)
    {
        var searchable = string.Join(' ', name, driverName ?? "", portName ?? "").ToLowerInvariant();
        return searchable.Contains("microsoft print to pdf")
            || searchable.Contains("onenote")
            || searchable.Contains("adobe pdf")
            || searchable.Contains("xps document")
            || searchable.Contains("fax")
            || string.Equals(portName, "PORTPROMPT:", StringComparison.OrdinalIgnoreCase)
            || string.Equals(portName, "nul:", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed record SelectedPrinterState(
    string? Name,
    string? Status,
    int? QueuePending)
{
    public PrinterDeviceStatus? Device { get; init; }
}

public static class WindowsPrinterSelectionResolver
{
    /// <summary>
    /// Precedence runs as follows: a blank configured name gives no selection with 0 pending; a
    /// name absent from the snapshot gives "offline" with 0; a spooler that is not running gives
    /// "error"; then device state, and finally the WMI status.
    /// </summary>
    public static SelectedPrinterState Resolve(
        string? configuredPrinterName,
        WindowsPrinterInventorySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var configuredName = configuredPrinterName?.Trim();
        if (string.IsNullOrWhiteSpace(configuredName))
            return new SelectedPrinterState(null, null, 0);

        var printer = snapshot.Printers.FirstOrDefault(item =>
            string.Equals(item.Name, configuredName, StringComparison.OrdinalIgnoreCase));
        if (printer is null)
            return new SelectedPrinterState(configuredName, "offline", 0);

        if (!string.Equals(snapshot.SpoolerStatus, "running", StringComparison.OrdinalIgnoreCase))
            return new SelectedPrinterState(printer.Name, "error", printer.JobCount);

        var device = printer.Device;
        // A failed or unsupported device reading gives "unknown"; error or attention gives
        // "error"; offline gives "offline". Otherwise the WMI status is mapped, with "stopped"
        // reported as "error" and "warming_up" falling through to "unknown".
        var status = device is { State: "read_failed" or "unsupported" }
            ? "unknown"
            : device?.State is "error" or "attention"
                ? "error"
                : device?.State == "offline"
                    ? "offline"
                    : printer.Status switch
                    {
                        "ready" => "ready",
                        "printing" => "printing",
                        "offline" => "offline",
                        "stopped" => "error",
                        _ => "unknown"
                    };

        // Device is attached only on this path; the earlier returns leave it null.
        return new SelectedPrinterState(printer.Name, status, printer.JobCount)
        {
            Device = device
        };
    }
}

public sealed class PrintQueueUnreadableException : Exception
{
    /// <summary>
    /// inner is optional, so the exception can be thrown with only a message.
    /// </summary>
    public PrintQueueUnreadableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
