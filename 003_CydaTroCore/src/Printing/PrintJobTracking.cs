namespace CydaTro.Core.Printing;

/// Eén opdracht uit de Windows-printspooler.
public sealed record PrintQueueJob(int JobId, string Document, string Status, int PagesPrinted, int TotalPages);

/// Het eindbeeld van een afdrukpoging, zoals de app het aan de operator meldt.
public sealed record PrintJobReport(PrintJobState State, string Message, bool PhysicalVerificationRequired, bool CanReprint);

/// Laagste laag van het afdrukgedeelte: beslist wat er is gedrukt, welke fout er is opgetreden
/// en of opnieuw afdrukken veilig is. Puur — geen driver-aanroepen.
public static class PrintJobTracking
{
    /// Eindbeeld uit teken- en spoolerresultaat. `job` is de opdracht uit de echte wachtrij,
    /// of null als die niet uitleesbaar was of al verdween. Een opdracht die in de wachtrij
    /// zichtbaar is, is bewijs dat Windows hem heeft aangenomen; ontbreekt hij dan is hij verwerkt.
    public static PrintJobReport Evaluate(
        bool apiReportedSuccess, bool jobSeenInQueue, string spoolerStatus, string printerStatus,
        bool workOffline, PrintQueueJob? job = null)
    {
        // Null statuses become empty, so the Contains checks simply fail. Lowercasing makes the
        // matching case-insensitive.
        var spooler = (spoolerStatus ?? string.Empty).ToLowerInvariant();
        var printer = (printerStatus ?? string.Empty).ToLowerInvariant();
        var status = (job?.Status ?? string.Empty).ToLowerInvariant();
        // For example, printer "Ready" and job "Paper Out" give "ready paper out", which reports
        // PaperProblem.
        var combined = $"{printer} {status}";

        // Offline is checked before paper and paper before error, and all of these before
        // apiReportedSuccess. A printer fault is reported even when the API call failed.
        if (workOffline || spooler is "stopped" or "unsupported" || combined.Contains("offline"))
        {
            return new PrintJobReport(PrintJobState.Offline, "De printer of de Windows-wachtrij staat offline. De afdruk is niet gemaakt.", true, true);
        }
        if (combined.Contains("paper out") || combined.Contains("paper jam") || combined.Contains("papier"))
        {
            return new PrintJobReport(PrintJobState.PaperProblem, "Papierprobleem: vul papier bij of verhelp de storing en druk opnieuw af.", true, true);
        }
        if (combined.Contains("error") || combined.Contains("fout"))
        {
            return new PrintJobReport(PrintJobState.Error, $"De printer meldt een fout: {printerStatus}.", true, true);
        }
        if (!apiReportedSuccess)
        {
            return new PrintJobReport(PrintJobState.Error, "De printopdracht kon niet worden aangemaakt.", true, true);
        }

        // API zei OK: eerst bevestigd in wachtrij, daarna wachtrij leeg als voltooid gelezen.
        if (jobSeenInQueue)
        {
            // Both of these states block AllowReprint.
            return new PrintJobReport(status.Contains("printing") ? PrintJobState.Printing : PrintJobState.SpooledToWindowsQueue, "De opdracht staat in de Windows-wachtrij. Controleer de afdruk zelf op de printer.", true, false);
        }
        if (job is null)
        {
            // Niet gezien: verwerkt, of verstuurd zonder spooler-bewijs.
            return new PrintJobReport(PrintJobState.Completed, "De wachtrij is leeg en de printer meldt geen fout. Controleer de afdruk zelf.", true, true);
        }
        // This is reached only when a job is passed but jobSeenInQueue is false.
        return new PrintJobReport(PrintJobState.Submitted, "Opdracht verstuurd, maar nog niet zichtbaar in de wachtrij.", true, false);
    }

    /// Opnieuw afdrukken is niet veilig zolang een opdracht verstuurd, in de wachtrij of bezig met afdrukken is.
    public static bool AllowReprint(PrintJobState state)
        => state is not (PrintJobState.Submitted or PrintJobState.SpooledToWindowsQueue or PrintJobState.Printing);
}
