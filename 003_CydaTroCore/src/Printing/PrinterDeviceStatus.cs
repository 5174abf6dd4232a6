/*
 * Builds immutable printer status snapshots from a WinSpool status bitmask and reduces them to one
 * severity state plus a Dutch operator sentence. FromRaw walks the flag table, collecting the code
 * of each set flag and keeping the most severe state through Worse. ReadFailed builds the snapshot
 * used when the read itself fails. WithMedia copies a snapshot with a media reading attached, and
 * OperatorText checks a failed read and staleness before it looks at any condition.
 */
namespace CydaTro.Core.Printing;

/// <summary>Eén WinSpool-Status-snapshot. Geen legacy-spoolerstatusstring, geen rauw property-blob.</summary>
public sealed record PrinterDeviceStatus
{
    /// <summary>
    /// IsStale uses a strict comparison, so a snapshot that is exactly 60 seconds old still counts
    /// as fresh.
    /// </summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromSeconds(60);

    public required string Queue { get; init; }
    /// <summary>Bijvoorbeeld "winspool.PRINTER_INFO_2.Status".</summary>
    public required string Source { get; init; }
    public required DateTimeOffset ReadAtUtc { get; init; }
    public required string State { get; init; }
    public uint? RawStatus { get; init; }
    public IReadOnlyList<string> Conditions { get; init; } = [];
    public int? QueuedJobs { get; init; }
    public string? DriverName { get; init; }
    public string? PortName { get; init; }
    public string? LastError { get; init; }
    public int? RemainingPrints { get; init; }
    public string? RemainingSource { get; init; }
    public PrinterMediaReading? Media { get; init; }
    /// <summary>
    /// Remaining prints and their source are copied only when the reading's state is Read; any
    /// other state, or a null reading, clears both, so they never outlive the reading they came
    /// from.
    /// </summary>
    public PrinterDeviceStatus WithMedia(PrinterMediaReading? media) => this with { Media=media,RemainingPrints=media is { State:PrinterMediaState.Read }?media.Remaining:null,RemainingSource=media is { State:PrinterMediaState.Read }?media.Source:null };
    public bool IsStale(DateTimeOffset now) => now - ReadAtUtc > Ttl;
}

/// <summary>WINSPOOL-statusvlaggen naar semantische hoofdtoestand.</summary>
public static class PrinterStatusFlags
{
    /// <summary>PRINTER_STATUS_* (WINSPOOL.H) in prioriteitsvolgorde.</summary>
    private static readonly (uint Flag,string Code,string State)[] Map =
    [
        (0x00000001,"paused","attention"), (0x00000002,"error","error"),
        (0x00000004,"pending_deletion","attention"), (0x00000008,"paper_jam","error"),
        (0x00000010,"paper_out","error"), (0x00000020,"manual_feed","attention"),
        (0x00000040,"paper_problem","error"), (0x00000080,"offline","offline"),
        (0x00000100,"io_active","info"), (0x00000200,"busy","info"),
        (0x00000400,"printing","info"), (0x00000800,"output_bin_full","error"),
        (0x00001000,"not_available","offline"), (0x00002000,"waiting","info"),
        (0x00004000,"processing","info"), (0x00008000,"initializing","info"),
        (0x00010000,"warming_up","info"), (0x00020000,"toner_low","attention"),
        (0x00040000,"no_toner","error"), (0x00080000,"page_punt","error"),
        (0x00100000,"user_intervention","error"), (0x00200000,"out_of_memory","error"),
        (0x00400000,"door_open","error"), (0x00800000,"server_unknown","error"),
        (0x01000000,"power_save","info"), (0x02000000,"server_offline","offline"),
        (0x04000000,"driver_update_needed","attention"),
    ];
    /// <summary>Laagste prioriteit eerst; de zwaarste toestand wint.</summary>
    private static readonly string[] Order = ["ready","printing","attention","offline","error"];

    public static PrinterDeviceStatus FromRaw(string queue, uint raw, bool workOffline, int? queuedJobs, string? driver, string? port, DateTimeOffset now)
    {
        var conditions = new List<string>();
        // With raw 0 and workOffline false, the result is "ready" with no conditions.
        var state = "ready";
        foreach (var (flag,code,mapped) in Map)
        {
            // Codes are added in table order, not in order of severity.
            if ((raw & flag) == 0) continue;
            conditions.Add(code);
            // Info flags are split here: printing, busy and processing raise the state to
            // "printing", while others such as io_active or power_save map to "ready" and so never
            // change the state.
            var itemState = mapped == "info" ? (code is "printing" or "busy" or "processing" ? "printing" : "ready") : mapped;
            state = Worse(state, itemState);
        }
        // The OR of every table flag; any bits outside it become one unknown code in hex. For
        // example, raw 0x10000010 gives paper_out plus unknown_0x10000000, and the state stays
        // "error" because "attention" ranks lower.
        var known = Map.Aggregate(0u, (a,m) => a | m.Flag);
        if ((raw & ~known) != 0)
        {conditions.Add($"unknown_0x{raw & ~known:X8}");state = Worse(state,"attention");}
        // The work-offline setting adds "offline" only when bit 0x80 has not already added it, and
        // it raises the state to at least "offline".
        if (workOffline) { if (!conditions.Contains("offline")) conditions.Add("offline"); state = Worse(state,"offline"); }
        return new()
        {
            Queue=queue, Source="winspool.PRINTER_INFO_2.Status", ReadAtUtc=now,
            State=state, RawStatus=raw, Conditions=conditions, QueuedJobs=queuedJobs,
            DriverName=driver, PortName=port
        };
    }

    /// <summary>
    /// "read_failed" is not in Order, so it never passes through Worse; OperatorText checks for it
    /// before staleness.
    /// </summary>
    public static PrinterDeviceStatus ReadFailed(string queue, string error, DateTimeOffset now) => new()
    {
        Queue=queue, Source="winspool.PRINTER_INFO_2.Status", ReadAtUtc=now,
        State="read_failed", LastError=error
    };

    /// <summary>
    /// A name missing from Order gets index -1 and loses to any listed state; on equal rank, a is
    /// kept. For example, Worse("attention","printing") returns "attention".
    /// </summary>
    private static string Worse(string a, string b) => Array.IndexOf(Order,b) > Array.IndexOf(Order,a) ? b : a;

    /// <summary>Operatorzin op basis van gestructureerde status.</summary>
    public static string OperatorText(PrinterDeviceStatus? s, DateTimeOffset now) => s is null ? "Printerstatus nog niet uitgelezen." :
        s.State == "read_failed" ? "Printerstatus kon niet worden gelezen (" + s.LastError + "). Controleer de printerverbinding." :
        s.IsStale(now) ? $"Printerstatus verouderd (laatst {s.ReadAtUtc.ToLocalTime():HH:mm:ss}).":
        s.Conditions.Contains("paper_out") ? ServiceStatusText.Get("cond_paper_out"):
        s.Conditions.Contains("door_open") ? "Printerklep open: sluit de klep.":
        s.Conditions.Contains("paper_jam") ? "Papierstoring: verwijder vastgelopen papier.":
        s.Conditions.Contains("no_toner") ? ServiceStatusText.Get("cond_no_toner"):
        s.State == "offline" ? "Printer offline: controleer stroom en kabel.":
        s.State == "error" ? "Printerfout (" + string.Join(", ", s.Conditions) + ").":
        s.Conditions.Contains("toner_low") ? ServiceStatusText.Get("cond_toner_low"):
        s.State == "attention" ? "Printer vraagt aandacht (" + string.Join(", ", s.Conditions) + ").":
        s.State == "printing" ? "Printer is bezig.":
        "Printer gereed volgens Windows-spooler (geen mediaresterend gemeld).";
}
