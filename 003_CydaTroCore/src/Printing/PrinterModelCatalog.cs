/*
 * Holds a fixed catalog of photo printer models. Each entry has a case-insensitive pattern that
 * recognizes the model inside a Windows queue or driver name, says how strips get cut, and lists
 * the setup steps shown to the operator. Match and IdentifyEffective pick the first entry in All
 * whose pattern fits a driver name, falling back to a queue or printer name. CheckDriver then
 * grades the queues for that entry as correct driver, wrong driver or missing. Describe builds the
 * kiosk text from that check, the entry's notes, the cut-paper candidates that CutCandidates picks
 * out of the driver's paper list, and the configured cut paper. All state is static and read-only,
 * so the methods can be called in any order.
 */
using System.Text.RegularExpressions;

namespace CydaTro.Core.Printing;

public static class PrinterModelCatalog
{
    /// <summary>
    /// Builds every model pattern with IgnoreCase and CultureInvariant, so matching does not depend
    /// on the machine's culture or on how a driver capitalizes its name.
    /// </summary>
    private static Regex Rx(string p) => new(p, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The pattern allows one optional space between the letter and the digits and makes the
    /// trailing l optional, so "P525L" and "p 525" both match. The lookarounds reject a token glued
    /// to other letters or digits, so "P5250" does not match. Cutting for this entry is chosen
    /// through a driver paper name, which Describe handles in its own branch.
    /// </summary>
    public static readonly PrinterModelEntry HiTiP525L = new(
        Id: "hiti_p525l",
        Vendor: "HiTi",
        Model: "HiTi P525L",
        Pattern: Rx(@"(?<![a-z0-9])p\s?525l?(?![a-z0-9])"),
        OfficialDriverPage: "https://www.hiti.com/support/download.aspx?hiti=1&lang=EN",
        CutEvidence: StripCutEvidence.VendorDocumented,
        CutMethod: CutMethod.DriverPaperName,
        CutNote: "HiTi documenteert voor de P525L 4x6-2 split: twee 2x6-strips uit 4x6-media, door de printer gesneden. 5x7-2UP en 6x8-2UP worden volgens HiTi NIET gesneden. De exacte papiernaam in de geïnstalleerde Windows-driver en het fysieke snijden zijn op deze booth onbewezen.",
        SetupSteps:
        [
            "Download de P525L-driver voor Windows 10/11 x64 op de officiële HiTi-pagina en installeer zelf (UAC).",
            "Controleer opnieuw: de driver moet op naam 'P525' gevonden worden, niet een generieke driver.",
            "Kies in Beheer → Camera & printer als snijpapier exact de 4x6-split-papiernaam die deze driver meldt (TORRINIA verzint geen naam).",
            "Print de kalibratietest en controleer of het vel in twee 2x6-strips wordt gesneden.",
        ],
        DriverOsNote: "HiTi biedt de driver per model; Windows 7 of nieuwer volgens de productpagina.",
        SourceUrls:
        [
            "https://www.hiti.com/Support/FAQ_detail.aspx?ID=2&QID=26&lang=EN",
            "https://www.hiti.com/product/Product.aspx?MenuID=2&lang=EN",
            "https://www.hiti.com/support/download.aspx?hiti=1&lang=EN",
        ]);

    /// <summary>
    /// Shared by both entries of the same vendor below, so editing this array changes the steps
    /// shown for both.
    /// </summary>
    private static readonly string[] DnpCutSteps =
    [
        "Download op dnpphoto.eu/downloads de driver voor dit model en voor JOUW Windows-versie: Windows 11 en Windows 10 hebben aparte pakketten (de Win7/8/10-installer waarschuwt voor storingen op Windows 11).",
        "Installeer zelf (UAC) en controleer opnieuw: de drivernaam moet het model bevatten.",
        "Tik ‘Voorkeursinstellingen van deze printer openen’ (bureaubladpauze) → Geavanceerd → Printer Features → ‘2 inch cut’ op Enable. Let op: DNP onderscheidt Printing Preferences (per gebruiker) en Printing Defaults (Eigenschappen → Geavanceerd → Standaardwaarden); zet het voor het kiosk-account dat print.",
        "Zolang ‘2 inch cut’ aan staat snijdt de printer ook volle 4x6-foto’s door het midden.",
        "Laat snijpapier in Beheer leeg: bij DNP is snijden een driverinstelling, geen papiernaam. Printformaat blijft 10x15 (4x6).",
        "Print de kalibratietest en controleer de snede fysiek. Alleen het openen van de voorkeuren bewijst niet dat snijden aan staat.",
    ];

    /// <summary>
    /// Accepts "DS620", "DS-620" and "ds 620a". Because the lookahead forbids a following letter or
    /// digit, at most one trailing a is allowed.
    /// </summary>
    public static readonly PrinterModelEntry DnpDs620 = new(
        Id: "dnp_ds620",
        Vendor: "DNP",
        Model: "DNP DS620 / DS620A",
        Pattern: Rx(@"(?<![a-z0-9])ds[-\s]?620a?(?![a-z0-9])"),
        OfficialDriverPage: "https://dnpphoto.eu/downloads/",
        CutEvidence: StripCutEvidence.VendorDocumented,
        CutMethod: CutMethod.DriverAdvancedSetting,
        CutNote: "DNP-FAQ ‘How to enable 2 inch cuts in Windows’ (DS620A/DS-RX1): 4x6 → twee 2x6 via de aparte instelling ‘2 inch cut’ onder Geavanceerd → Printer Features; geen papiernaam. Zolang die aan staat worden ook volle 4x6-foto’s doorgesneden. Op deze booth fysiek onbewezen.",
        SetupSteps: DnpCutSteps,
        DriverOsNote: "Kies het pakket voor Windows 11 of Windows 10 apart; de Win7/8/10-installer is niet voor Windows 11.",
        SourceUrls:
        [
            "https://dnpphoto.eu/downloads/",
            "https://new.dnpphoto.com/Portals/0/Resources/FAQ_17_DS_HowToEnable2InchCutsInWindows.pdf",
        ]);

    /// <summary>
    /// The optional hs group lets one entry cover both names; since the driver name cannot tell
    /// them apart, the model is reported as a family.
    /// </summary>
    public static readonly PrinterModelEntry DnpDsRx1Hs = new(
        Id: "dnp_ds_rx1hs",
        Vendor: "DNP",
        Model: "DNP DS-RX1 / DS-RX1HS (familie)",
        Pattern: Rx(@"(?<![a-z0-9])ds[-\s]?rx1(hs)?(?![a-z0-9])"),
        OfficialDriverPage: "https://dnpphoto.eu/downloads/",
        CutEvidence: StripCutEvidence.VendorDocumented,
        CutMethod: CutMethod.DriverAdvancedSetting,
        CutNote: "DNP-FAQ ‘How to enable 2 inch cuts in Windows’ beschrijft voor de DS620A en DS-RX1-familie: 4x6 → twee 2x6 via de aparte instelling ‘2 inch cut’ (Geavanceerd → Printer Features). Een gedeelde drivernaam onderscheidt DS-RX1 en DS-RX1HS niet; TORRINIA meldt daarom de familie. Zolang de instelling aan staat worden volgens DNP ook volle 4x6-foto’s doorgesneden. Exacte instelling in de geïnstalleerde driver en de fysieke snede: onbewezen.",
        SetupSteps: DnpCutSteps,
        DriverOsNote: "Kies het pakket voor Windows 11 of Windows 10 apart.",
        SourceUrls:
        [
            "https://dnpphoto.eu/downloads/",
            "https://new.dnpphoto.com/Portals/0/Resources/FAQ_17_DS_HowToEnable2InchCutsInWindows.pdf",
        ]);

    /// <summary>
    /// The lookahead after 02 stops a name such as "CX-02W" from matching, the same distinction the
    /// second setup step asks the operator to check.
    /// </summary>
    public static readonly PrinterModelEntry CitizenCx02 = new(
        Id: "citizen_cx02",
        Vendor: "Citizen",
        Model: "Citizen CX-02",
        Pattern: Rx(@"(?<![a-z0-9])cx[-\s]?02(?![a-z0-9])"),
        OfficialDriverPage: "https://www.citizen-systems.com/en/support/drivers-and-tools/CX-02?cHash=479d6b64c89743a589858648a5a463c6",
        CutEvidence: StripCutEvidence.VendorDocumented,
        CutMethod: CutMethod.DriverAdvancedSetting,
        CutNote: "Citizen’s eigen CX-02/CX-02(S) Driver Instruction Manual (2021, v1.0.2.1, pp.17–19) beschrijft Geavanceerd → Printer Features → ‘2inch cut’ = Enable: 6x4 → twee vellen. Dit Citizen-document is via een reseller-mirror gelezen en is geen actueel Win11-pakket; installeer via de officiële Citizen-pagina. Exacte optie in de geïnstalleerde driver en fysieke snede: onbewezen.",
        SetupSteps:
        [
            "Download de CX-02-driver op de officiële Citizen-pagina en installeer zelf (UAC).",
            "Controleer opnieuw: de drivernaam moet 'CX-02' bevatten (niet CX-02W).",
            "Tik ‘Voorkeursinstellingen van deze printer openen’ (bureaubladpauze) → Geavanceerd → Printer Features → ‘2inch cut’ op Enable (volgens Citizen-handleiding 2021; kan per driverversie afwijken).",
            "Laat snijpapier in Beheer leeg: snijden is een driverinstelling, geen papiernaam. Print de kalibratiestrip en controleer fysiek.",
        ],
        DriverOsNote: "Citizen levert één driver voor Windows 7/8/10/11.",
        SourceUrls:
        [
            "https://www.citizen-systems.com/en/products/printer/photo/cx-02",
            "https://www.citizen-systems.com/en/support/drivers-and-tools/CX-02?cHash=479d6b64c89743a589858648a5a463c6",
            "https://www.mitsubishi-photo.cz/citizen/citizen_drivers/cxo2_printerdriverinstructions_win_v1.0.2.1_en.pdf",
        ]);

    /// <summary>
    /// UnknownDriverMethod sends this entry to the default branch in Describe, where candidate
    /// paper names are listed only as unproven.
    /// </summary>
    public static readonly PrinterModelEntry CitizenCy02 = new(
        Id: "citizen_cy02",
        Vendor: "Citizen",
        Model: "Citizen CY-02",
        Pattern: Rx(@"(?<![a-z0-9])cy[-\s]?02(?![a-z0-9])"),
        OfficialDriverPage: "https://www.citizen-systems.com/en/support/drivers-and-tools/CY-02?cHash=aa5ca1ff18dc913aa53496ec72958639",
        CutEvidence: StripCutEvidence.VendorDocumented,
        CutMethod: CutMethod.UnknownDriverMethod,
        CutNote: "Citizen documenteert 2x6 voor de CY-02 (hardware). De CX-02-driverhandleiding geldt niet voor de CY-02: de snijmethode van de CY-02-Windows-driver is niet gedocumenteerd gevonden; fysiek onbewezen.",
        SetupSteps:
        [
            "Download de CY-02-driver (Windows 7/8/10/11) op de officiële Citizen-pagina en installeer zelf (UAC).",
            "Controleer opnieuw: de drivernaam moet 'CY-02' bevatten.",
            "Open de voorkeursinstellingen van deze printer en zoek zelf een 2-inch-cut/strip-optie; meldt de driver een snijpapiernaam, kies die exact in Beheer.",
            "Print de kalibratietest en controleer de snede fysiek.",
        ],
        DriverOsNote: "Citizen levert één driver voor Windows 7/8/10/11.",
        SourceUrls:
        [
            "https://www.citizen-systems.com/en/products/printer/photo/cy-02",
            "https://www.citizen-systems.com/en/support/drivers-and-tools/CY-02?cHash=aa5ca1ff18dc913aa53496ec72958639",
            "https://www.citizen-systems.com/en/photo-blog/blog-choose-your-weapon-photo-printing-formats-their-ideal-applications",
        ]);

    /// <summary>
    /// Every lookup runs FirstOrDefault over this list, so its order decides which entry wins if
    /// two patterns fit the same name. IsOpenableDriverPage also requires membership here.
    /// </summary>
    public static IReadOnlyList<PrinterModelEntry> All { get; } = [HiTiP525L, DnpDs620, DnpDsRx1Hs, CitizenCx02, CitizenCy02];

    /// <summary>
    /// Flags paper names that look like a strip or split format. It accepts a 2 followed by
    /// optional inch, in or a quote and then cut, or cut2, x2 at a word end, split, 6x2 or 2x6. For
    /// example "4x6 (2x6)" and "PC 2in-cut" match, while "4x6" alone does not.
    /// </summary>
    private static readonly Regex CutHint = new(
        @"(2\s*(inch|in|"")?\s*[-_ ]?cut|cut\s*2|x\s*2\b|split|6\s*x\s*2|2\s*x\s*6)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// When a driver name is given, a driver name that fits no entry yields null; the printer name
    /// is not tried.
    /// </summary>
    public static PrinterModelEntry? Match(string? printerName, string? driverName)
    {
        if (string.IsNullOrWhiteSpace(driverName)) // driver belangrijker dan printernaam
            return All.FirstOrDefault(e => e.Matches(printerName));
        return All.FirstOrDefault(e => e.Matches(driverName));
    }

    /// <summary>
    /// Resolves the queue currently used for printing against the installed queues. A blank name,
    /// or a name with no installed queue (compared after trimming, ignoring case), gives an
    /// identity with all four parts null.
    /// </summary>
    public static PrinterModelIdentity IdentifyEffective(string? effectiveQueueName, IEnumerable<PrinterQueueFacts> installed)
    {
        if (string.IsNullOrWhiteSpace(effectiveQueueName))
            return new PrinterModelIdentity(null, null, null, null);
        var queue = installed.FirstOrDefault(q => string.Equals(q.Name, effectiveQueueName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (queue is null)
            return new PrinterModelIdentity(null, null, null, null);
        // The queue name is tried only when the driver matched nothing. So at most one of byDriver
        // and byQueue is set, and the caller can tell which source identified the model.
        var byDriver = string.IsNullOrWhiteSpace(queue.DriverName) ? null : All.FirstOrDefault(e => e.Matches(queue.DriverName));
        var byQueue = byDriver is null ? All.FirstOrDefault(e => e.Matches(queue.Name)) : null;
        var entry = byDriver ?? byQueue;
        // The check runs on this single queue. A driver match there gives CorrectDriver, while a
        // match by queue name alone means the driver did not fit and gives WrongDriver.
        return new PrinterModelIdentity(queue, byDriver, byQueue, entry is null ? null : CheckDriver(entry, [queue]));
    }

    /// <summary>
    /// Grades the queues against one entry in a single pass. The first queue whose driver name
    /// matches returns CorrectDriver at once, even if an earlier queue matched only by name.
    /// Otherwise the first queue whose name alone matches is reported as WrongDriver. With neither,
    /// the result is Missing and its text points to the driver page.
    /// </summary>
    public static DriverCheckResult CheckDriver(PrinterModelEntry entry, IEnumerable<PrinterQueueFacts> queues)
    {
        PrinterQueueFacts? wrongButMatchingName = null;
        foreach (var q in queues)
        {
            if (entry.Matches(q.DriverName))
                return new DriverCheckResult(DriverCheckState.CorrectDriver, q.Name, q.DriverName,
                    $"{entry.Model}: modeldriver geïnstalleerd ({q.DriverName}) op wachtrij '{q.Name}'.");
            // The null test keeps the earliest name-only match instead of the last.
            if (entry.Matches(q.Name) && wrongButMatchingName is null)
                wrongButMatchingName = q;
        }
        if (wrongButMatchingName is null)
            return new DriverCheckResult(DriverCheckState.Missing, null, null,
                $"{entry.Model}: geen Windows-wachtrij met de modeldriver gevonden. Officiële driver: {entry.OfficialDriverPage}");
        return new DriverCheckResult(DriverCheckState.WrongDriver, wrongButMatchingName.Name, wrongButMatchingName.DriverName,
            $"{entry.Model}: wachtrij '{wrongButMatchingName.Name}' gebruikt driver '{wrongButMatchingName.DriverName ?? "onbekend"}', niet de modeldriver. Installeer de officiële driver; TORRINIA vervangt drivers niet zelf.");
    }

    /// <summary>
    /// Drops blank names, keeps those the hint pattern accepts, and removes case-insensitive
    /// duplicates, keeping the first spelling in input order. An empty input gives an empty array.
    /// </summary>
    public static IReadOnlyList<string> CutCandidates(IEnumerable<string> driverPaperNames)
        => driverPaperNames.Where(n => !string.IsNullOrWhiteSpace(n) && CutHint.IsMatch(n))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// True only for an absolute https address of an entry that is in All; a malformed or http
    /// address returns false.
    /// </summary>
    public static bool IsOpenableDriverPage(PrinterModelEntry entry)
        => Uri.TryCreate(entry.OfficialDriverPage, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps
           && All.Contains(entry);

    /// <summary>Heldere kiosk-tekst: cut-evidence + drivercheck + stappen + ingestelde cut-naam. TORRINIA gokt geen papiernamen.</summary>
    public static string Describe(PrinterModelEntry entry, DriverCheckResult check, IReadOnlyList<string> paperNames, string? chosenCutPaper)
    {
        // The lines appear in this order: driver check, cut note, OS note, cut-method advice,
        // configured cut paper, numbered steps, closing notice.
        var lines = new List<string> { check.Text, entry.CutNote, entry.DriverOsNote };
        var candidates = CutCandidates(paperNames);
        switch (entry.CutMethod)
        {
            // Candidates are only listed, never selected. With no candidates, the text tells a
            // paper list without a split name apart from an empty paper list.
            case CutMethod.DriverPaperName:
                lines.Add(candidates.Count > 0
                    ? $"Driver meldt mogelijke split-papiernamen: {string.Join(", ", candidates)}. Kies er één expliciet in Beheer (snijpapier); niets wordt automatisch gekozen. ‘2UP’-vellen snijden niet."
                    : (paperNames.Count > 0 ? "Driver meldt geen split-papiernaam; snijden via papiernaam kan zo niet worden ingesteld." : "Driver meldt geen papierlijst."));
                break;
            // For this method an empty candidate list says nothing about cutting, so the
            // candidates are not shown here.
            case CutMethod.DriverAdvancedSetting:
                lines.Add("Snijden staat in de driver-voorkeuren (‘2inch cut’), niet in de papierlijst. Dat de papierlijst geen snijnaam toont betekent dus niet dat dit model niet kan snijden. TORRINIA kan niet uitlezen of het aan staat.");
                break;
            // Covers UnknownDriverMethod and any other value. Candidates are shown as unproven;
            // without any, the strip is assumed not to be cut.
            default:
                lines.Add(candidates.Count > 0
                    ? $"Driver meldt mogelijke strip-papiernamen: {string.Join(", ", candidates)}. Of die snijden is voor dit model niet gedocumenteerd; alleen fysieke test bewijst het."
                    : "Snijmethode van deze driver onbekend; zonder bewijs wordt de dubbele strip niet gesneden aangenomen.");
                break;
        }
        // Checked only when a cut paper is configured. Both sides are trimmed and compared
        // ignoring case, so " 2x6 Split" matches "2x6 split". A name the driver lacks produces the
        // text saying printing is refused.
        if (!string.IsNullOrWhiteSpace(chosenCutPaper))
            lines.Add(paperNames.Any(n => string.Equals(n.Trim(), chosenCutPaper.Trim(), StringComparison.OrdinalIgnoreCase))
                ? $"Ingesteld snijpapier '{chosenCutPaper}' bestaat in de driver. Snijden blijft 'aangevraagd, niet bevestigd' tot fysieke controle."
                : $"Ingesteld snijpapier '{chosenCutPaper}' ontbreekt in deze driver: printen wordt geweigerd.");
        lines.Add("Stappen:");
        // Steps are numbered from 1 for display.
        for (var i = 0; i < entry.SetupSteps.Count; i++)
            lines.Add($"{i + 1}. {entry.SetupSteps[i]}");
        lines.Add("Driver wordt niet meegeleverd (herdistributie niet aangetoond); geen firmware-update, geen automatische driver-vervanging, geen DEVMODE-bytes.");
        // Joined with the platform newline so the result is one multi-line block.
        return string.Join(Environment.NewLine, lines);
    }
}
