/*
 * Tracks one Windows spooler job as an immutable record that moves forward only through pure state
 * transitions. Start creates a Submitted job, and each poll result goes through Observe, which
 * returns a new record. Expire forces Uncertain once a deadline passes, and Wire turns a state
 * into a lowercase token. Terminal records are frozen, so Observe and Expire hand them back
 * unchanged. No transition resends the job: AllowAutomaticResend is always false, and only fault
 * or Deleted states let an operator reprint.
 */
using System.Runtime.InteropServices;

namespace CydaTro.Core.Printing;

/// Levende bewaking van één Windows-spooleropdracht.
/// Van wachtrij → levering/fout; nooit een vermoede automatische her-print.
public sealed record MonitoredPrintJob(
    int JobId,
    string Printer,
    MonitoredPrintState State,
    bool SeenInQueue,
    DateTimeOffset SubmittedUtc,
    DateTimeOffset UpdatedUtc,
    string Reason,
    PrintFault? Fault = null,
    Win32JobStatus RawStatus = Win32JobStatus.None)
{
    /// Eindstatus: spooler voltooid, verdwenen, verwijderd, bevestigd of onzeker; geen verdere her-print.
    public bool Terminal => State is MonitoredPrintState.SpoolerCompleted
        or MonitoredPrintState.QueueGone or MonitoredPrintState.Deleted
        or MonitoredPrintState.PhysicallyConfirmed or MonitoredPrintState.Uncertain;

    /// Onveilig om automatisch te herhalen: dubbele-print-risico. Spooler-afgehandeld ≠ papier geven.
    public bool AllowAutomaticResend => false;

    /// Veilig opnieuw afdrukken (handmatig/opt-in): printerstoring of verwijderde opdracht.
    public bool OperatorMayReprint =>
        State is MonitoredPrintState.PaperOut or MonitoredPrintState.Offline or MonitoredPrintState.Error
        || State is MonitoredPrintState.Deleted;
}

/// <summary>
/// The class holds no state, so callers must keep the latest returned record and pass it to the
/// next Observe call. Some transitions depend on the previous State, such as Deleted versus
/// QueueGone.
/// </summary>
public static class PrintJobMonitor
{
    /// <summary>
    /// Both timestamps start at nowUtc, and SeenInQueue stays false until an observation carries a
    /// JobStatus.
    /// </summary>
    public static MonitoredPrintJob Start(int jobId, string printer, DateTimeOffset nowUtc) =>
        new(jobId, printer, MonitoredPrintState.Submitted, SeenInQueue: false, nowUtc, nowUtc,
            "Spooler-job aangemaakt (StartDoc).");

    /// Pure waarneming van opdrachtstatus; papier, Offline en Error gaan voor printing.
    /// Niet meer in de wachtrij telt als afgehandeld, of als verwijderd na een storing. Eén observatie, geen her-print.
    public static MonitoredPrintJob Observe(MonitoredPrintJob job, PrintJobObservation o)
    {
        // Once a job reaches SpoolerCompleted, QueueGone, Deleted or Uncertain, a late queue
        // reading cannot reopen it.
        if (job.Terminal)
        {
            return job;
        }

        // A failed queue read is checked before everything else, so it gives Unreadable rather
        // than being taken for a vanished job. Unreadable is not terminal, so the next readable
        // observation moves on.
        if (o.ReadFault is { } fault)
        {
            return job with { State = MonitoredPrintState.Unreadable, UpdatedUtc = o.AtUtc,
                Fault = fault, Reason = $"Wachtrij niet leesbaar ({fault.Source} {fault.Code})." };
        }
        // A stopped spooler gives Offline without touching SeenInQueue or RawStatus. Because
        // Offline counts as a fault, a later observation with no job turns it into Deleted.
        if (!o.SpoolerRunning)
        {
            return job with { State = MonitoredPrintState.Offline, UpdatedUtc = o.AtUtc,
                Reason = "De Windows-printspooler draait niet." };
        }
        if (o.JobStatus is { } raw)
        {
            // This shared base marks the job as seen, stores the raw flags and clears any Fault
            // left from an Unreadable observation.
            var evolved = job with { SeenInQueue = true, UpdatedUtc = o.AtUtc, RawStatus = raw, Fault = null };
            // Flags are checked in priority order: PaperOut, Offline,
            // Error/Blocked/UserIntervention, Deleted/Deleting, Printed/Complete, then Printing.
            // For example, Printing|PaperOut gives PaperOut.
            if (raw.HasFlag(Win32JobStatus.PaperOut))
            {
                return evolved with { State = MonitoredPrintState.PaperOut, Reason = "Papier op of papierstoring (spooler)." };
            }
            // The observation's PrinterOffline also counts, even when the job's own flags don't
            // show Offline.
            if (raw.HasFlag(Win32JobStatus.Offline) || o.PrinterOffline)
            {
                return evolved with { State = MonitoredPrintState.Offline, Reason = "Printer staat offline." };
            }
            if (raw.HasFlag(Win32JobStatus.Error) || raw.HasFlag(Win32JobStatus.Blocked) || raw.HasFlag(Win32JobStatus.UserIntervention))
            {
                return evolved with { State = MonitoredPrintState.Error, Reason = "Printer meldt een fout; handeling op de printer nodig." };
            }
            // Deletion is checked after the faults, so Error|Deleting reports Error, which is not
            // terminal.
            if (raw.HasFlag(Win32JobStatus.Deleted) || raw.HasFlag(Win32JobStatus.Deleting))
            {
                return evolved with { State = MonitoredPrintState.Deleted, Reason = "Opdracht is uit de wachtrij verwijderd." };
            }
            if (raw.HasFlag(Win32JobStatus.Printed) || raw.HasFlag(Win32JobStatus.Complete))
            {
                // SpoolerCompleted is terminal but rests only on the spooler's word, not on paper
                // output.
                return evolved with { State = MonitoredPrintState.SpoolerCompleted,
                    Reason = "Spooler meldt voltooid. Fysieke afdruk niet bevestigd." };
            }
            // With no other flag set, including None, the job counts as Queued.
            return evolved with { State = raw.HasFlag(Win32JobStatus.Printing)
                ? MonitoredPrintState.Printing : MonitoredPrintState.Queued,
                Reason = raw.HasFlag(Win32JobStatus.Printing) ? "Wordt afgedrukt." : "Staat in de wachtrij." };
        }

        // Niet (meer) in wachtrij, geen leesfout: na storing → verwijderd; anders → verdwenen. Geen her-print.
        if (job.State is MonitoredPrintState.PaperOut or MonitoredPrintState.Offline or MonitoredPrintState.Error)
        {
            // A job that vanishes while in a fault state becomes terminal Deleted, and the
            // operator may reprint it.
            return job with { State = MonitoredPrintState.Deleted, UpdatedUtc = o.AtUtc, Fault = null,
                Reason = "Opdracht verdween na een printerfout; niet afgedrukt bevestigd." };
        }
        // SeenInQueue is not consulted here, so a Submitted job that was never seen also ends as
        // QueueGone, which blocks operator reprint.
        return job with { State = MonitoredPrintState.QueueGone, UpdatedUtc = o.AtUtc, Fault = null,
            Reason = "Opdracht staat niet meer in de wachtrij (afgehandeld of verwijderd); niet als afgedrukt bevestigd." };
    }

    /// Deadline: niet-terminal → Uncertain (bewaking voorbij — nooit automatisch opnieuw drukken).
    public static MonitoredPrintJob Expire(MonitoredPrintJob job, DateTimeOffset nowUtc) =>
        job.Terminal ? job : job with { State = MonitoredPrintState.Uncertain, UpdatedUtc = nowUtc,
            Reason = "Bewaking verlopen zonder eindstatus; niet automatisch opnieuw afgedrukt." };

    /// <summary>
    /// Any state without its own arm, including Uncertain, maps to "uncertain".
    /// </summary>
    public static string Wire(MonitoredPrintState state) => state switch
    {
        MonitoredPrintState.Submitted => "submitted",
        MonitoredPrintState.Queued => "queued",
        MonitoredPrintState.Printing => "printing",
        MonitoredPrintState.SpoolerCompleted => "spooler_completed",
        MonitoredPrintState.PaperOut => "paper_out",
        MonitoredPrintState.Offline => "offline",
        MonitoredPrintState.Error => "error",
        MonitoredPrintState.Unreadable => "unreadable",
        MonitoredPrintState.QueueGone => "queue_gone",
        MonitoredPrintState.Deleted => "deleted",
        MonitoredPrintState.PhysicallyConfirmed => "physically_confirmed",
        _ => "uncertain"
    };
}
