/*
 * Describes the photo printers the booth can drive and maps a Windows printer or driver name onto
 * one of them. PhotoMediaSize holds paper sizes, PhotoPrinterProfile bundles vendor, model,
 * support level, sizes and limits, and PhotoPrinterProfiles keeps fixed instances for known models
 * plus factories for driver-only and not-installed devices. Identify checks in order: empty names,
 * a missing queue, a catalog match, then substring checks on a lowercased name, ending in a
 * driver-based fallback. ClampCopies and MediaFor read their limits and sizes from the profile
 * Identify returns.
 */
namespace CydaTro.Core.Printing;

/// <summary>
/// Sizes are in hundredths of an inch, so 400 by 600 is 4 by 6 inches.
/// </summary>
public sealed record PhotoMediaSize(string Label, int WidthHundredthsInch, int HeightHundredthsInch);

public sealed record PhotoPrinterProfile
{
    public required string Vendor { get; init; }
    public required string Model { get; init; }
    public required PhotoPrinterSupport Support { get; init; }
    /// <summary>
    /// Profiles built without sizes, such as NotInstalled and the brand-only profile, keep this
    /// empty list, so MediaFor returns null for every label on them.
    /// </summary>
    public IReadOnlyList<PhotoMediaSize> MediaSizes { get; init; } = Array.Empty<PhotoMediaSize>();
    public bool SupportsCut { get; init; }
    public bool SupportsColorCorrection { get; init; }
    /// <summary>
    /// The default of 10 also applies to profiles that never set it, such as NotInstalled and the
    /// brand-only profile.
    /// </summary>
    public int MaxCopies { get; init; } = 10;
    public required string Note { get; init; }

    /// Always true: no vendor status is read, so every profile still needs
    /// a physical check.
    public bool PhysicalVerificationRequired => true;

    /// <summary>
    /// NotTested and any unlisted enum value fall to the last arm.
    /// </summary>
    public string SupportLabel => Support switch
    {
        PhotoPrinterSupport.DirectProfile => "bekend printprofiel (geen fabrikantstatus uitgelezen)",
        PhotoPrinterSupport.DriverBased => "ondersteund via Windows-driver",
        PhotoPrinterSupport.DiscoveredNotInstalled => "gevonden, niet geïnstalleerd",
        _ => "niet getest",
    };
}

public static class PhotoPrinterProfiles
{
    public static readonly PhotoMediaSize Size4x6 = new("10x15 cm (4x6\")", 400, 600);
    public static readonly PhotoMediaSize Size5x7 = new("13x18 cm (5x7\")", 500, 700);
    public static readonly PhotoMediaSize Size6x8 = new("15x20 cm (6x8\")", 600, 800);
    public static readonly PhotoMediaSize Strip2x6 = new("Fotostrip (2x6\")", 200, 600);
    /// <summary>
    /// Same dimensions as Size4x6 but a different label; MediaFor matches on label only, so the two
    /// are distinct entries.
    /// </summary>
    public static readonly PhotoMediaSize DoubleStrip = new("Dubbele strip 2x 5x15 cm", 400, 600);
    public static readonly PhotoMediaSize SelphyPostcard = new("Postkaart 10x15 cm", 400, 600);
    public static readonly PhotoMediaSize SelphyCard = new("Kaartformaat 5,4x8,6 cm", 216, 344);

    /// <summary>
    /// Every profile built here gets Support set to DirectProfile; only the driver-based,
    /// not-installed and brand-only paths produce other support levels.
    /// </summary>
    private static PhotoPrinterProfile Direct(
        string vendor,
        string model,
        IReadOnlyList<PhotoMediaSize> sizes,
        bool cut,
        bool color,
        int maxCopies,
        string note)
        => new()
        {
            Vendor = vendor,
            Model = model,
            Support = PhotoPrinterSupport.DirectProfile,
            MediaSizes = sizes,
            SupportsCut = cut,
            SupportsColorCorrection = color,
            MaxCopies = maxCopies,
            Note = note,
        };

    public static readonly PhotoPrinterProfile DnpDsRx1Hs = Direct(
        "DNP",
        "DNP DS-RX1HS",
        [Size4x6, Strip2x6, DoubleStrip],
        true,
        true,
        10,
        "Gedocumenteerd model met stripsnijden. Fysieke controle op deze booth nog open.");

    public static readonly PhotoPrinterProfile DnpDs620 = Direct(
        "DNP",
        "DNP DS620",
        [Size4x6, Size5x7, Size6x8, Strip2x6, DoubleStrip],
        true,
        true,
        10,
        "Formaten volgen de geïnstalleerde DNP-driver. Fysieke controle nog open.");

    public static readonly PhotoPrinterProfile CanonSelphyCp1500 = Direct(
        "Canon",
        "Canon SELPHY CP1500",
        [SelphyPostcard, SelphyCard],
        false,
        true,
        5,
        "Geen stripsnijden. Langzamer dan een thermosublimatie-fotoprinter; fysieke controle nog open.");

    public static readonly PhotoPrinterProfile MitsubishiCpK60Dw = Direct(
        "Mitsubishi",
        "Mitsubishi CP-K60DW",
        [Size4x6, Size5x7, Size6x8, Strip2x6],
        true,
        true,
        10,
        "Stripsnijden alleen wanneer de Windows-driver dit aanbiedt. Fysieke controle nog open.");

    public static readonly PhotoPrinterProfile CitizenCx02 = Direct(
        "Citizen",
        "Citizen CX-02",
        [Size4x6, Size5x7, Size6x8, Strip2x6],
        true,
        true,
        10,
        "Formaten volgen de geïnstalleerde Citizen-driver. Fysieke controle nog open.");

    public static readonly PhotoPrinterProfile HiTiP525L = Direct(
        "HiTi",
        "HiTi P525L",
        [Size4x6, Size6x8],
        false,
        true,
        10,
        "HiTi P525L. Twee strips op 10x15 via TORRINIA-layout; snijden alleen via een door de operator gekozen driverpapiernaam. Fysieke controle nog open.");

    public static readonly PhotoPrinterProfile CitizenCy02 = Direct(
        "Citizen",
        "Citizen CY-02",
        [Size4x6, Size6x8],
        false,
        true,
        10,
        "Citizen CY-02. Formaten volgen de geïnstalleerde Citizen-driver; snijden alleen via een driver-gemelde papiernaam. Fysieke controle nog open.");

    public static readonly PhotoPrinterProfile HiTi = Direct(
        "HiTi",
        "HiTi fotoprinter",
        [Size4x6, Size6x8],
        false,
        true,
        10,
        "Herkend als HiTi. Exacte formaten en snijden komen van de driver; fysieke controle nog open.");

    public static readonly PhotoPrinterProfile Sinfonia = Direct(
        "Sinfonia",
        "Sinfonia fotoprinter",
        [Size4x6, Size6x8],
        false,
        true,
        10,
        "Herkend als Sinfonia. Exacte formaten en snijden komen van de driver; fysieke controle nog open.");

    /// <summary>
    /// A blank or whitespace name becomes "onbekende printer"; otherwise the trimmed name is the
    /// model. MaxCopies keeps its default of 10.
    /// </summary>
    public static PhotoPrinterProfile DriverBased(string name) => new()
    {
        Vendor = "Windows-driver",
        Model = string.IsNullOrWhiteSpace(name) ? "onbekende printer" : name.Trim(),
        Support = PhotoPrinterSupport.DriverBased,
        MediaSizes = Array.Empty<PhotoMediaSize>(),
        SupportsCut = false,
        SupportsColorCorrection = false,
        Note = "Geen eigen profiel. Formaten, kleur en snijden komen volledig uit de Windows-driver.",
    };

    /// <summary>
    /// Sizes, cut, colour and MaxCopies are left at their property defaults.
    /// </summary>
    public static PhotoPrinterProfile NotInstalled(string name) => new()
    {
        Vendor = "Onbekend",
        Model = string.IsNullOrWhiteSpace(name) ? "onbekende printer" : name.Trim(),
        Support = PhotoPrinterSupport.DiscoveredNotInstalled,
        Note = "Apparaat gevonden, maar er is geen werkende Windows-wachtrij. Installeer eerst de driver.",
    };

    public static PhotoPrinterProfile Identify(string? printerName, string? driverName = null, bool queueInstalled = true)
    {
        // Null names interpolate as empty, so combined is empty only when both are blank; for
        // example (null, null) gives "" and (null, "DS620") gives "DS620".
        string combined = $"{printerName} {driverName}".Trim();
        if (combined.Length == 0)
            return DriverBased(string.Empty);
        // Checked before any model matching, so a device without a queue never receives a model
        // profile, even a known one.
        if (!queueInstalled)
            return NotInstalled(printerName ?? combined);

        // Prefers the driver name when present and lowercases it so the Contains checks ignore
        // case; printer "Booth" with driver "HiTi P525L" gives "hiti p525l".
        string text = (string.IsNullOrWhiteSpace(driverName) ? combined : driverName!).ToLowerInvariant();

        // Known models are matched through the model catalog before falling
        // back to plain text matching on the driver or printer name.
        var catalogEntry = PrinterModelCatalog.Match(printerName, driverName);
        // Catalog hits win over every substring check below.
        if (catalogEntry == PrinterModelCatalog.DnpDsRx1Hs) return DnpDsRx1Hs;
        if (catalogEntry == PrinterModelCatalog.DnpDs620) return DnpDs620;
        if (catalogEntry == PrinterModelCatalog.CitizenCx02) return CitizenCx02;
        if (catalogEntry == PrinterModelCatalog.CitizenCy02) return CitizenCy02;
        if (catalogEntry == PrinterModelCatalog.HiTiP525L) return HiTiP525L;
        // The substring checks run in order, so more specific model strings must stay above the
        // generic brand check; driver "Mitsubishi CP-K60DW" returns at the cp-k60 check and never
        // reaches the brand-only branch.
        if (text.Contains("selphy")) return CanonSelphyCp1500;
        if (text.Contains("cp-k60") || text.Contains("cpk60")) return MitsubishiCpK60Dw;
        if (text.Contains("hiti")) return HiTi;
        if (text.Contains("sinfonia") || text.Contains("s2145") || text.Contains("s6145")) return Sinfonia;
        // A recognised brand with an unknown model gets NotTested, the combined name as model, no
        // sizes and the default copy limit.
        if (text.Contains("dnp") || text.Contains("dai nippon") || text.Contains("mitsubishi") || text.Contains("citizen"))
            return new PhotoPrinterProfile
            {
                Vendor = "Fotoprinter",
                Model = combined,
                Support = PhotoPrinterSupport.NotTested,
                Note = "Merk herkend, model niet in onze lijst. Opties komen van de driver; niets bevestigd.",
            };
        // Uses the printer name when it is not null, otherwise the combined text.
        return DriverBased(printerName ?? combined);
    }

    /// <summary>
    /// Math.Max keeps the upper bound at least 1, since Math.Clamp throws when min exceeds max; for
    /// the SELPHY profile, 12 copies become 5 and 0 copies become 1.
    /// </summary>
    public static int ClampCopies(PhotoPrinterProfile profile, int copies)
        => Math.Clamp(copies, 1, Math.Max(1, profile.MaxCopies));

    /// <summary>
    /// Returns the first size whose label matches ignoring case, or null when none does.
    /// </summary>
    public static PhotoMediaSize? MediaFor(PhotoPrinterProfile profile, string label)
        => profile.MediaSizes.FirstOrDefault(size => string.Equals(size.Label, label, StringComparison.OrdinalIgnoreCase));
}
