/*
 * Reads the Windows print queue for one named printer through WMI and returns its jobs as
 * PrintQueueJob values, without acting on any job. GetJobs checks the platform and the name, then
 * hands the trimmed name to ReadJobs. ReadJobs queries every Win32_PrintJob and keeps only those
 * whose WMI Name parses, via TryParseJobName, to a queue equal to the printer, ignoring case. Any
 * failure during the query or the iteration surfaces as PrintQueueUnreadableException.
 */
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;
using CydaTro.Core.Printing;

namespace CydaTro.Hardware.Printing;

/// <summary>Read-only queue observation; never starts, cancels, posts, or forwards a job.</summary>
public sealed class WindowsPrintQueueReader
{
    public IReadOnlyList<PrintQueueJob> GetJobs(string printerName)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (string.IsNullOrWhiteSpace(printerName)) throw new ArgumentException("printer_required", nameof(printerName));
        // The name is trimmed before matching, so "  Lab " matches jobs queued on "Lab".
        return ReadJobs(printerName.Trim());
    }

    /// <summary>WMI names jobs as Queue, JobId; the queue is everything before the final delimiter.</summary>
    public static bool TryParseJobName(string? wmiName, out string printer, out int jobId)
    {
        (printer, jobId) = (string.Empty, 0);
        if (string.IsNullOrEmpty(wmiName)) return false;
        // Splitting at the last ", " keeps queue names that themselves contain commas: "Lab, Main,
        // 7" gives printer "Lab, Main" and job 7.
        var split = wmiName.LastIndexOf(", ", StringComparison.Ordinal);
        // A split of -1 (no delimiter) or 0 (empty queue name) fails. A non-numeric or
        // non-positive id also fails, so "Lab, 0" is rejected.
        if (split <= 0 || !int.TryParse(wmiName[(split + 2)..], out jobId) || jobId <= 0) return false;
        printer = wmiName[..split];
        return true;
    }

    public static bool IsExactPrinter(string? wmiName, string printerName) =>
        TryParseJobName(wmiName, out var queue, out _) && string.Equals(queue, printerName, StringComparison.OrdinalIgnoreCase);

    [SupportedOSPlatform("windows")]
    [SuppressMessage("Reliability", "CA1416:Validate platform compatibility", Justification = "Guarded by the supported-platform annotation and runtime OS check.")]
    private static IReadOnlyList<PrintQueueJob> ReadJobs(string printerName)
    {
        var jobs = new List<PrintQueueJob>();
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT JobId, Name, Document, JobStatus, Status, PagesPrinted, TotalPages FROM Win32_PrintJob");
            using var collection = searcher.Get();
            foreach (System.Management.ManagementObject item in collection)
            {
                using (item)
                {
                    var wmiName = Convert.ToString(item["Name"]) ?? string.Empty;
                    if (!IsExactPrinter(wmiName, printerName)) continue;
                    var status = Convert.ToString(item["JobStatus"]);
                    // When JobStatus is null or blank, the Status property is used instead, and
                    // "unknown" only when Status is null too.
                    if (string.IsNullOrWhiteSpace(status)) status = Convert.ToString(item["Status"]) ?? "unknown";
                    jobs.Add(new(ToInt(item["JobId"]), Convert.ToString(item["Document"]) ?? wmiName, status, ToInt(item["PagesPrinted"]), ToInt(item["TotalPages"])));
                }
            }
        }
        catch (Exception exception)
        {
            // The message carries only the exception type name, e.g.
            // print_queue_unreadable:ManagementException; the details stay in the inner exception.
            throw new PrintQueueUnreadableException("print_queue_unreadable:" + exception.GetType().Name, exception);
        }
        return jobs;
    }

    /// <summary>
    /// Missing or unconvertible WMI values become 0, so one bad field does not fail the whole read.
    /// </summary>
    private static int ToInt(object? value)
    {
        try { return value is null ? 0 : Convert.ToInt32(value); }
        catch { return 0; }
    }
}
