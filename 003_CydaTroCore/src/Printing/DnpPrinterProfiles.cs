namespace CydaTro.Core.Printing;

/// <summary>
/// De DNP-modellen die we begrijpen. Dit is een lees-planlaag: het zegt welke
/// papiermaten en welke snijfunctie een model ondersteunt, zodat de volgende slag
/// weet wat er veilig mag worden gekozen. Het stuurt nog niets aan en verandert geen
/// enkele Windows-instelling.
///
/// Elk profiel beschrijft uitsluitend zijn eigen model; fysieke verificatie op deze
/// booth is nog niet gedaan. Een onbekend model krijgt <see cref="Unknown"/>, geen gok.
/// </summary>
public static class DnpPrinterProfiles
{
    public static readonly DnpMediaSize Size4x6 = new("10x15 cm (4x6\")", 400, 600);

    /// <summary>13x18 cm (5x7″).</summary>
    public static readonly DnpMediaSize Size5x7 = new("13x18 cm (5x7\")", 500, 700);

    /// <summary>15x20 cm (6x8″).</summary>
    public static readonly DnpMediaSize Size6x8 = new("15x20 cm (6x8\")", 600, 800);
    public static readonly DnpMediaSize Strip2x6 = new("Fotostrip (2x6\")", 200, 600);
    public static readonly DnpMediaSize Size8x10 = new("20x25 cm (8x10\")", 800, 1000);
    public static readonly DnpMediaSize Size8x12 = new("20x30 cm (8x12\")", 800, 1200);
    public static readonly DnpMediaSize Size4x4 = new("10x10 cm (4x4\")", 400, 400);

    public static readonly DnpPrinterProfile DsRx1Hs = new()
    {
        Model = "DNP DS-RX1HS",
        Support = DnpSupportLevel.Documented,
        MediaSizes = [Size4x6, Strip2x6],
        SupportsCut = true,
        SupportsColorCorrection = true,
        MaxCopies = 10,
        Note = "Gedocumenteerd model. Nog niet fysiek geverifieerd op deze booth.",
    };

    public static readonly DnpPrinterProfile DsRx1 = new()
    {
        Model = "DNP DS-RX1",
        Support = DnpSupportLevel.Documented,
        MediaSizes = [Size4x6, Strip2x6],
        SupportsCut = true,
        SupportsColorCorrection = true,
        MaxCopies = 10,
        Note = "4-inch model. Nog niet fysiek geverifieerd op deze booth.",
    };

    public static readonly DnpPrinterProfile Ds620 = new()
    {
        Model = "DNP DS620",
        Support = DnpSupportLevel.Documented,
        MediaSizes = [Size4x6, Size5x7, Size6x8, Strip2x6],
        SupportsCut = true,
        SupportsColorCorrection = true,
        MaxCopies = 10,
        Note = "6-inch model met snijmodus voor dubbele strips.",
    };

    /// <summary>
    /// Static field initializers run in declaration order, so Ds620 must stay above this line.
    /// Otherwise `with` would copy a null during type initialization. The copy shares the same
    /// MediaSizes array.
    /// </summary>
    public static readonly DnpPrinterProfile Ds620A = Ds620 with { Model = "DNP DS620A" };

    public static readonly DnpPrinterProfile Ds820 = new()
    {
        Model = "DNP DS820",
        Support = DnpSupportLevel.Documented,
        MediaSizes = [Size6x8, Size8x10, Size8x12],
        SupportsCut = false,
        SupportsColorCorrection = true,
        MaxCopies = 5,
        Note = "8-inch grootformaat model; geen strips.",
    };

    public static readonly DnpPrinterProfile Ds820A = Ds820 with { Model = "DNP DS820A" };

    /// <summary>Compact 4-inch model met vierkante en stripformaten.</summary>
    public static readonly DnpPrinterProfile Qw410 = new()
    {
        Model = "DNP QW410",
        Support = DnpSupportLevel.Documented,
        MediaSizes = [Size4x6, Size4x4, Strip2x6],
        SupportsCut = true,
        SupportsColorCorrection = true,
        MaxCopies = 10,
        Note = "Compact 4-inch model met vierkante en stripformaten.",
    };

    /// <summary>Alle gedocumenteerde modellen.</summary>
    public static readonly IReadOnlyList<DnpPrinterProfile> All =
    [
        DsRx1,
        DsRx1Hs,
        Ds620,
        Ds620A,
        Ds820,
        Ds820A,
        Qw410,
    ];

    /// <summary>
    /// Een geconstateerde-maar-onbekende DNP-printer. Bijna niets is bevestigd,
    /// dus ook ondersteunde papierformaten blijft leeg.
    /// </summary>
    public static DnpPrinterProfile Unknown(string model) =>
        new()
        {
            Model = string.IsNullOrWhiteSpace(model) ? "DNP (onbekend model)" : model,
            Support = DnpSupportLevel.Unknown,
            MediaSizes = Array.Empty<DnpMediaSize>(),
            SupportsCut = false,
            SupportsColorCorrection = false,
            Note = "DNP-printer herkend, model niet in onze lijst. Formaten en "
                + "snijmodus niet bevestigd.",
        };

    /// <summary>
    /// Gokt het profiel uit de naam die Windows voor de printer heeft. Zonder fysieke
    /// verificatie mag de naam hooguit het model kiezen; hij mag niets instellen.
    /// </summary>
    public static DnpPrinterProfile Identify(string printerName, string driverName = null)
    {
        // Concatenating a null string yields an empty string, so a null driver name adds only a
        // trailing space that Trim removes. When both names are null or blank, the result is
        // NotDnp.
        string haystack = (printerName + " " + driverName).Trim();
        if (haystack.Length == 0)
            return NotDnp;

        string lower = haystack.ToLowerInvariant();
        // This is the gate for everything below. A bare "DS620" without "dnp" or "dai nippon"
        // returns NotDnp. "qw-410" only passes if another marker is also present.
        bool mentionsDnp = lower.Contains("dnp") || lower.Contains("dai nippon")
            || lower.Contains("ds-rx") || lower.Contains("qw410");
        if (!mentionsDnp)
            return NotDnp;

        // Volgorde van belang: "rx1hs" moet vóór "rx1" worden getest.
        if (lower.Contains("rx1hs"))
            return DsRx1Hs;
        if (lower.Contains("rx1"))
            return DsRx1;
        // "ds620" is a substring of "ds620a", so the A variant must be tested first. The same
        // holds for the 820 pair below.
        if (lower.Contains("ds620a") || lower.Contains("ds-620a"))
            return Ds620A;
        if (lower.Contains("ds620") || lower.Contains("ds-620"))
            return Ds620;
        if (lower.Contains("ds820a") || lower.Contains("ds-820a"))
            return Ds820A;
        if (lower.Contains("ds820") || lower.Contains("ds-820"))
            return Ds820;
        if (lower.Contains("qw410") || lower.Contains("qw-410"))
            return Qw410;

        // Een DNP-printer, maar een model dat we niet kunnen benoemen.
        return Unknown(haystack);
    }

    /// <summary>
    /// NotDnp keeps the defaults: no media sizes, no cut, and MaxCopies 10.
    /// </summary>
    public static readonly DnpPrinterProfile NotDnp = new()
    {
        Model = "geen DNP",
        Support = DnpSupportLevel.NotDnp,
        Note = "Geen DNP-printer; de standaard Windows-printerinstellingen gelden.",
    };

    /// <summary>Beperkt het gewenste aantal exemplaren tot wat dit model aankan.</summary>
    public static int ClampCopies(DnpPrinterProfile profile, int copies) =>
        Math.Clamp(copies, 1, Math.Max(1, profile.MaxCopies));

    /// <summary>Zoekt een papierformaat dat dit model ondersteunt op basis van het label.</summary>
    public static DnpMediaSize? MediaFor(DnpPrinterProfile profile, string label) =>
        profile.MediaSizes.FirstOrDefault(
            size => string.Equals(size.Label, label, StringComparison.OrdinalIgnoreCase));
}
