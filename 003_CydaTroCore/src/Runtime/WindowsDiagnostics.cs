using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace CydaTro.Core.Runtime;

/// <summary>One coarse snapshot of the host the native app runs on. Every field is
/// independently nullable so a single failing read (an access-denied drive, an unavailable
/// network query) cannot blank the whole snapshot — a partial device card is strictly more
/// useful than none.</summary>
public sealed record WindowsDiagnosticsSnapshot
{
    /// <summary>How long a snapshot counts as "fresh": one younger than this is reported with
    /// fresh = true in its telemetry.</summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(3);

    public required DateTimeOffset CollectedAt { get; init; }

    /// <summary>e.g. "Microsoft Windows 11 Pro". Null when the OS query is unavailable (the
    /// field stays nullable for the same diagnostics-must-never-throw reason as the rest).</summary>
    public string? OsDescription { get; init; }

    public string? OsVersion { get; init; }
    public string? AppVersion { get; init; }
    /// <summary>
    /// Whole seconds, truncated: 90,061,500 ms since boot gives 90,061.
    /// </summary>
    public long? UptimeSeconds { get; init; }
    public int? LogicalCpus { get; init; }

    /// <summary>Working set of THIS app process — the honest "the app isn't eating my
    /// machine" number.</summary>
    public long? ProcessWorkingSetMb { get; init; }

    /// <summary>GC's view of how much physical memory the process can use before it is
    /// considered under pressure. Not host-wide free memory; the label says so.</summary>
    public long? MemoryAvailableToProcessMb { get; init; }

    /// <summary>
    /// TotalMb and FreeMb are whole mebibytes, truncated by integer division.
    /// </summary>
    public sealed record DiskFacts(string Root, long TotalMb, long FreeMb);
    public IReadOnlyList<DiskFacts> Disks { get; init; } = Array.Empty<DiskFacts>();

    /// <summary>
    /// Null means the query failed, which is distinct from false (no network).
    /// </summary>
    public bool? NetworkAvailable { get; init; }

    /// <summary>"Ethernet" / "Wireless80211" (interface kind names) for operational,
    /// non-loopback interfaces. Bounded and content-blind by construction — interface
    /// kind only, never an address or SSID.</summary>
    public IReadOnlyList<string> ActiveNetworkKinds { get; init; } = Array.Empty<string>();

    /// <summary>Which sub-reads failed (e.g. "disks:UnauthorizedAccessException") — fixed
    /// tokens only: an exception's Message can embed a path.</summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    /// <summary>The anonymous telemetry shape of this snapshot.</summary>
    public object ToTelemetry(DateTimeOffset now) => new
    {
        collected_at = CollectedAt,
        fresh = now - CollectedAt <= FreshFor,
        platform = "native_app",
        os_description = OsDescription,
        os_version = OsVersion,
        app_version = AppVersion,
        uptime_s = UptimeSeconds,
        logical_cpus = LogicalCpus,
        process_working_set_mb = ProcessWorkingSetMb,
        memory_available_to_process_mb = MemoryAvailableToProcessMb,
        disks = Disks.Select(d => new { root = d.Root, total_mb = d.TotalMb, free_mb = d.FreeMb }),
        network_available = NetworkAvailable,
        active_network_kinds = ActiveNetworkKinds,
        errors = Errors,
    };
}

/// <summary>The one collection point for a diagnostics snapshot.</summary>
public static class WindowsDiagnostics
{
    /// <summary>Never throws: every individual read is independently guarded, and a failure
    /// lands in the snapshot's errors list as a fixed token.</summary>
    public static WindowsDiagnosticsSnapshot Collect(DateTimeOffset now, string appVersion)
    {
        var errors = new List<string>();
        // Failures are caught here and recorded as "name:ExceptionTypeName", never ex.Message. A
        // failed read returns default(T), so value reads are cast to a nullable type to come back
        // as null rather than 0.
        T? Guard<T>(string name, Func<T> f)
        {
            try { return f(); }
            catch (Exception ex) { errors.Add(name + ":" + ex.GetType().Name); return default; }
        }

        // Only fixed, ready drives are listed, at most 8, with integer MB truncation:
        // 500,107,862,016 bytes gives 476,940 MB. One throwing drive fails the whole query,
        // leaving an empty list and a single "disks:..." token.
        var disks = Guard("disks", () => DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Take(8)
            .Select(d => new WindowsDiagnosticsSnapshot.DiskFacts(
                d.RootDirectory.FullName, d.TotalSize / 1_048_576L, d.AvailableFreeSpace / 1_048_576L))
            .ToList()) ?? new();

        // Distinct runs before Take, so two Ethernet adapters yield one "Ethernet" entry and the
        // cap is 8 distinct kinds. A failure leaves an empty list, not null.
        var nets = Guard("network", () => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                     && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.NetworkInterfaceType.ToString())
            .Distinct()
            .Take(8)
            .ToList()) ?? new();

        // Errors is the same list every Guard call appends to, so tokens from reads inside this
        // initializer still end up in the snapshot.
        return new WindowsDiagnosticsSnapshot
        {
            CollectedAt = now,
            OsDescription = Guard("os", () => RuntimeInformation.OSDescription),
            OsVersion = Guard("os_version", () => Environment.OSVersion.Version.ToString()),
            AppVersion = appVersion,
            // Environment.TickCount64 is ms since boot, monotonic, no WMI — the cheapest
            // honest uptime there is.
            UptimeSeconds = Guard("uptime", () => (long?)(Environment.TickCount64 / 1000L)),
            LogicalCpus = Environment.ProcessorCount,
            ProcessWorkingSetMb = Guard("process", () => (long?)(Environment.WorkingSet / 1_048_576L)),
            MemoryAvailableToProcessMb = Guard("memory",
                () => (long?)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1_048_576L)),
            Disks = disks,
            NetworkAvailable = Guard("network_available", () => (bool?)NetworkInterface.GetIsNetworkAvailable()),
            ActiveNetworkKinds = nets,
            Errors = errors,
        };
    }
}
