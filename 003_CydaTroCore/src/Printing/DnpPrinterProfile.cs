namespace CydaTro.Core.Printing;

/// <summary>
/// Gedocumenteerde kenmerken van een DNP-sublimatieprinter. Dit is een lees-planlaag:
/// het zegt welke papiermaten en welke snijfunctie een model ondersteunt, zodat de
/// volgende slag weet wat er veilig mag worden gekozen. Het stuurt nog niets aan en
/// verandert geen enkele Windows-instelling.
///
/// Elk profiel beschrijft uitsluitend het eigen model, en een onbekende printer krijgt
/// <c>Unknown</c> in plaats van een gok.
/// </summary>
public sealed record DnpPrinterProfile
{
    /// <summary>Menselijke modelnaam, zoals die in de printernaam of het stuurprogramma staat.</summary>
    public required string Model { get; init; }

    /// <summary>Hoe zeker deze gegevens gedocumenteerd zijn.</summary>
    public required DnpSupportLevel Support { get; init; }

    /// <summary>
    /// Papierformaten die dit model ondersteunt. Bewust een lijst, niet één formaat:
    /// de DS-RX1 en de DS620 hebben naast hun fotoformaat ook een stripformaat.
    /// </summary>
    public IReadOnlyList<DnpMediaSize> MediaSizes { get; init; } = Array.Empty<DnpMediaSize>();

    /// <summary>Ondersteunt dit model de ingebouwde snijmodus voor dubbele strips?</summary>
    public bool SupportsCut { get; init; }

    /// <summary>Ondersteunt dit model DNP-kleurcorrectie?</summary>
    public bool SupportsColorCorrection { get; init; }

    /// <summary>Maximaal aantal exemplaren per afdruk dat deze familie toestaat.</summary>
    public int MaxCopies { get; init; } = 10;

    /// <summary>Eerlijke aantekening bij deze gedocumenteerde gegevens.</summary>
    public required string Note { get; init; }

    /// <summary>
    /// Vlag in plaats van stilte: deze gegevens zijn niet fysiek getest op deze booth.
    /// Alleen-lezen en altijd <c>true</c>: dit veld is er om het feit hardop te
    /// noemen, niet om het te kunnen wegnemen.
    /// </summary>
    public bool PhysicalVerificationRequired => true;
}
