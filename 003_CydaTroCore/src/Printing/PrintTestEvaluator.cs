namespace CydaTro.Core.Printing;

/// <summary>
/// Zet de ruwe toestand van een opdracht om in een oordeel over een testafdruk.
/// Het hoogste oordeel dat we uitspreken is dat de opdracht in de wachtrij staat,
/// niet dat het papier ook echt uit de printer rolde; dat bevestigt alleen een mens.
/// </summary>
public static class PrintTestEvaluator
{
    public static PrintTestOutcome Evaluate(
        bool jobSubmitted,
        string spoolerStatus,
        string printerStatus,
        bool workOffline)
    {
        // A null status becomes empty, matches none of the checks below, and ends as JobCreated.
        string spooler = (spoolerStatus ?? string.Empty).ToLowerInvariant();
        string printer = (printerStatus ?? string.Empty).ToLowerInvariant();

        if (!jobSubmitted)
        {
            return new PrintTestOutcome(
                PrintTestVerdict.NotSubmitted,
                "De printopdracht is niet aangemaakt.",
                PhysicalVerificationRequired: true);
        }

        // Offline is tested before errors, so a status containing both "offline" and "error"
        // reports Offline. The spooler status must match exactly, while the printer status only
        // needs to contain the text.
        if (workOffline || spooler == "stopped" || spooler == "unsupported" || printer.Contains("offline"))
        {
            return new PrintTestOutcome(
                PrintTestVerdict.Offline,
                "De printer of de Windows-wachtrij staat offline.",
                PhysicalVerificationRequired: true);
        }

        if (printer.Contains("error") || printer.Contains("jam")
            || printer.Contains("out of paper") || printer.Contains("fout")
            || printer.Contains("papier op"))
        {
            return new PrintTestOutcome(
                PrintTestVerdict.PrinterError,
                $"De printer meldt een fout: {printerStatus}.",
                PhysicalVerificationRequired: true);
        }

        // Any status text not recognised above, including empty, is read as a queued job.
        return new PrintTestOutcome(
            PrintTestVerdict.JobCreated,
            "Opdracht staat in de wachtrij. Controleer de afdruk zelf op de printer.",
            PhysicalVerificationRequired: true);
    }
}
