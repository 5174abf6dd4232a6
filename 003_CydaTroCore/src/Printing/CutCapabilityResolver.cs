/*
 * Turns the printer model, the driver's paper names and the cut settings into one CutCapability.
 * Resolve first normalises the paper list and works out the shared fields: the method, whether
 * cutting is supported and which modes are offered. It then checks routes in a fixed order:
 * cutting not requested, chosen cut paper missing from the driver, print-ticket cut feature, known
 * model with confirmed driver setting, known model without confirmation, unknown printer. The
 * first match wins. The local Cap function builds the record from those shared values, and
 * CandidateText appends a hint about the available cut papers to block texts.
 */
using System.Linq;

namespace CydaTro.Core.Printing;

/// <summary>
/// Bepaalt de <see cref="CutCapability"/> uit het gekozen printermodel, de
/// papierformaten die de driver rapporteert en de gewenste / feitelijke knoppen.
/// </summary>
public static class CutCapabilityResolver
{
    /// <summary>
    /// Each blocked route puts one of these codes in BlockReason; the Dutch text goes in BlockText.
    /// </summary>
    public const string ReasonNoCutPaper = "cut_paper_not_selected";
    public const string ReasonCutPaperMissing = "cut_paper_not_in_driver";
    public const string ReasonSettingUnconfirmed = "cut_driver_setting_unconfirmed";
    public const string ReasonNotSupported = "cut_not_supported";
    public const string ReasonUnknownPrinter = "cut_printer_unknown";

    /// <summary>
    /// Every block text starts with this prefix, followed by a colon and the specific cause.
    /// </summary>
    private const string LayoutPrefix = "2-up layout gereed, maar snijmodus kon niet op printer worden ingesteld";

    /// <summary>
    /// True wanneer de cut-mode per printopdracht iets anders vraagt dan geen snijden.
    /// Leeg, "off", "none" en "raw" betekenen niet snijden.
    /// </summary>
    public static bool IsCutRequested(string? cutMode) =>
        !string.IsNullOrWhiteSpace(cutMode)
        && !cutMode.Trim().Equals("off", StringComparison.OrdinalIgnoreCase)
        && !cutMode.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)
        && !cutMode.Trim().Equals("raw", StringComparison.OrdinalIgnoreCase);

    /// <param name="ticketFeature">
    /// Het snijkaartje uit het print-ticket. Wint van de model-catalogus.
    /// null als de driver er geen heeft.
    /// </param>
    public static CutCapability Resolve(
        PrinterModelEntry? model,
        IReadOnlyList<string> driverPaperNames,
        string? cutMode,
        bool duplicateStrip,
        string? cutPaperName,
        bool driverSettingConfirmed,
        CutTicketFeature? ticketFeature = null)
    {
        // Names are trimmed before the case-insensitive Distinct, so [" 2x6 ", "2X6", "", "4x6"]
        // becomes ["2x6", "4x6"], keeping the first spelling seen.
        string[] papers = [.. (driverPaperNames ?? Array.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)];

        IReadOnlyList<string> candidates = PrinterModelCatalog.CutCandidates(papers);
        bool requested = IsCutRequested(cutMode);
        // The 2-up layout flag comes from the duplicate strip or a "split" cut mode, independent
        // of the route chosen below.
        bool layout = duplicateStrip || string.Equals(cutMode?.Trim(), "split", StringComparison.OrdinalIgnoreCase);
        // A blank or whitespace-only paper name counts as no choice.
        string? chosen = string.IsNullOrWhiteSpace(cutPaperName) ? null : cutPaperName.Trim();
        // Uses the same case-insensitive comparison as the Distinct above, so "2X6" matches a
        // driver paper "2x6".
        bool chosenInDriver = chosen is not null && papers.Any(p => string.Equals(p, chosen, StringComparison.OrdinalIgnoreCase));

        // A print-ticket feature overrides the catalogue's method; without a model, finding cut
        // candidates decides between "driver_paper" and "unknown".
        string method = ticketFeature is not null
            ? "print_ticket"
            : model?.CutMethod switch
            {
                CutMethod.DriverPaperName => "driver_paper",
                CutMethod.DriverAdvancedSetting => "driver_setting",
                CutMethod.UnknownDriverMethod => "unknown",
                _ => candidates.Count > 0 ? "driver_paper" : "unknown",
            };

        string supported = ticketFeature is not null || model is not null || candidates.Count > 0
            ? "yes"
            : "unknown";

        // "off" is always offered first; the other modes are added in a fixed order.
        var modes = new List<string> { "off" };
        if (candidates.Count > 0 || model is not null && model.CutMethod == CutMethod.DriverPaperName)
        {
            modes.Add("driver_paper");
        }
        if (model?.CutMethod == CutMethod.DriverAdvancedSetting)
        {
            modes.Add("driver_setting");
        }
        if (ticketFeature is not null)
        {
            modes.Add("print_ticket");
        }

        // The chosen-paper check comes before the ticket feature, so a missing chosen paper blocks
        // even when the driver has a cut ticket feature.
        if (!requested)
        {
            // Een snijkaartje met een expliciete Off-optie krijgt een eigen off-modus,
            // zodat de driver het snijden actief uitzet.
            return Cap(
                CutRoute.None, ticketFeature?.OffOption is not null ? "off_driver_ticket" : "off",
                null, null);
        }
        if (chosen is not null && !chosenInDriver)
        {
            // Het gekozen snijformaat bestaat niet op deze driver: er kan niets gesneden worden.
            return Cap(
                CutRoute.Blocked, "blocked", ReasonCutPaperMissing,
                LayoutPrefix
                + ": snijpapier '"
                + chosen + "' staat niet in deze driver."
                + CandidateText(candidates, papers));
        }
        if (ticketFeature is not null)
        {
            // Het eigen snijkaartje van de driver.
            return Cap(CutRoute.PrintTicket, "print_ticket", null, null);
        }
        // With a confirmed driver setting, a chosen paper that is in the driver gives DriverPaper;
        // with no chosen paper, the route is ManualDriverCut.
        if (model is not null && driverSettingConfirmed)
        {
            // De operator heeft de printerdriver zelf op snijden gezet.
            return Cap(
                chosenInDriver ? CutRoute.DriverPaper : CutRoute.ManualDriverCut,
                chosenInDriver
                    ? "driver_paper+manual_driver_cut"
                    : "manual_driver_cut",
                null, null);
        }
        if (model is not null)
        {
            // Any chosen paper is in the driver at this point, so the candidate hint is added only
            // when no paper was chosen and the model cuts by paper name.
            return Cap(
                CutRoute.Blocked, "blocked", ReasonSettingUnconfirmed,
                LayoutPrefix + ": Snijden in printerdriver inschakelen. De " + model.Model
                + "-driver biedt geen snijoptie die TORRINIA per printopdracht kan zetten. Zet snijden aan"
                + " in de printervoorkeuren van Windows en bevestig dit in Beheer → Camera & printer."
                + (model.CutMethod == CutMethod.DriverPaperName && !chosenInDriver ? CandidateText(candidates, papers) : ""));
        }
        // Reached only when there is no ticket feature and no model.
        return Cap(
            CutRoute.Blocked, "blocked",
            model is null ? ReasonUnknownPrinter : ReasonNotSupported,
            LayoutPrefix + ": voor deze printer/driver is geen instelbare snijmodus bekend." + CandidateText(candidates, papers));

        CutCapability Cap(
            CutRoute route, string active, string? reason, string? text)
        {
            // CutPaperName stays null unless the route cuts inside the driver and the chosen paper
            // exists there.
            bool snijdtEchBinnenDriver = route is CutRoute.PrintTicket or CutRoute.DriverPaper or CutRoute.ManualDriverCut;
            return new CutCapability(
                requested, layout, supported, method, modes, papers, candidates, active, route,
                snijdtEchBinnenDriver && chosenInDriver ? chosen : null, reason, text)
            {
                TicketFeature = ticketFeature,
            };
        }
    }

    /// <summary>
    /// With no candidates and, for example, 20 driver papers, only the first 12 paper names are
    /// listed.
    /// </summary>
    private static string CandidateText(IReadOnlyList<string> candidates, IReadOnlyList<string> papers) =>
        candidates.Count > 0
            ? " Snijpapier in de driver: " + string.Join(", ", candidates) + "."
            : papers.Count == 0
                ? " De driver meldde geen papierformaten."
                : " De driver meldt geen snijpapier (formaten: " + string.Join(", ", papers.Take(12)) + ").";
}
