/*
 * Builds agent printer facts from the current Windows printer inventory. Each non-virtual printer
 * is enriched with the paper sizes and default paper read through System.Drawing, and with the cut
 * feature from the injected discoverCut delegate. A driver signature combines name, driver, port
 * and the paper list, so a change in any of them gives a different signature.
 */
namespace CydaTro.Hardware.Printing;

using System.ComponentModel;
using System.Linq;
using CydaTro.Core.Printing;
using CydaTro.Core.Printing.Agent;

/// <summary>Zet de Windows-printerinventaris om in agent-facts, aangevuld met de
/// papierformaten en het standaardpapier die de driver opgeeft.</summary>
public sealed class WindowsPrinterFactsSource(System.Func<string, CutTicketFeature?> discoverCut) : IPrinterFactsSource
{
    public PrinterFactsSnapshot Discover()
    {
        var current = new WindowsPrinterInventory().GetCurrent();
        // One inventory snapshot feeds both the printer list and the spooler flag, which is true
        // only for the status running, compared without regard to case.
        return new([.. current.Printers.Select(ToFacts)], string.Equals(current.SpoolerStatus, "running", System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Papierformaten met een naam zoals de driver ze opgeeft; leeg als de
    /// printer niet te lezen is.</summary>
    private static AgentDriverPaper[] ReadDriverPapers(string name)
    {
        try
        {
            var settings = new System.Drawing.Printing.PrinterSettings { PrinterName = name };
            // Papers without a name are skipped, and PaperSize widths and heights are in
            // hundredths of an inch.
            return [.. settings.PaperSizes.Cast<System.Drawing.Printing.PaperSize>()
                .Where(paper => !string.IsNullOrWhiteSpace(paper.PaperName))
                .Select(paper => new AgentDriverPaper(paper.PaperName, paper.Width, paper.Height))];
        }
        catch (System.Exception ex) when (ex is System.Drawing.Printing.InvalidPrinterException or Win32Exception)
        {
            // Only invalid-printer and Win32 errors are caught here; any other exception
            // propagates to Discover.
            return [];
        }
    }

    private static AgentDriverPaper? ReadDefaultPaper(string name)
    {
        try
        {
            var settings = new System.Drawing.Printing.PrinterSettings { PrinterName = name };
            if (!settings.IsValid)
            {
                return null;
            }
            var page = settings.DefaultPageSettings.PaperSize;
            // A default paper with a zero size or no name counts as none.
            return page.Width > 0 && page.Height > 0 && !string.IsNullOrWhiteSpace(page.PaperName) ? new(page.PaperName, page.Width, page.Height) : null;
        }
        catch (System.Exception ex) when (ex is System.Drawing.Printing.InvalidPrinterException or Win32Exception)
        {
            return null;
        }
    }

    public bool SpoolerRunning()
        => string.Equals(new WindowsPrinterInventory().GetCurrent().SpoolerStatus, "running", System.StringComparison.OrdinalIgnoreCase);

    private AgentPrinterFacts ToFacts(WindowsPrinterInfo p)
    {
        // Virtual printers skip all driver queries and the cut discovery.
        var papers = p.IsVirtual ? [] : ReadDriverPapers(p.Name);
        var defaultPaper = p.IsVirtual ? null : ReadDefaultPaper(p.Name);
        // The default paper is appended only when no listed paper has the same name, ignoring
        // case.
        if (defaultPaper is not null && !papers.Any(paper => string.Equals(paper.Name, defaultPaper.Name, System.StringComparison.OrdinalIgnoreCase)))
        {
            papers = [.. papers, defaultPaper];
        }
        return new AgentPrinterFacts
        {
            Name = p.Name,
            DriverName = p.DriverName,
            PortName = p.PortName,
            PaperSizes = papers.Length > 0 ? [.. papers.Select(paper => paper.Name).Distinct()] : p.PaperSizes,
            DriverPapers = papers,
            DefaultPaper = defaultPaper,
            IsVirtual = p.IsVirtual,
            Status = p.Status,
            WorkOffline = p.WorkOffline,
            Device = p.Device,
            CutTicket = p.IsVirtual ? null : discoverCut(p.Name),
            DriverSignature = AgentPrinterFacts.Signature(p.Name, p.DriverName, p.PortName, [.. papers.Select(paper => $"{paper.Name}:{paper.Width}x{paper.Height}"), $"default:{defaultPaper?.Name}:{defaultPaper?.Width}x{defaultPaper?.Height}"]),
        };
    }
}
