namespace CydaTro.Core.Printing;

/// <summary>
/// Wat de booth per printopdracht kan doen met snijden.
/// Routes:
/// <list type="bullet">
///   <item><description><see cref="CutRoute.PrintTicket"/> : een snijkaartje
///   (<see cref="CutTicketFeature"/>) in het print-ticket.</description></item>
///   <item><description><see cref="CutRoute.DriverPaper"/> : snijden via een snijpapierformaat
///   dat de driver zelf aanbiedt.</description></item>
///   <item><description><see cref="CutRoute.ManualDriverCut"/>, <see cref="CutRoute.Blocked"/>,
///   <see cref="CutRoute.None"/> : handmatig in de driver, geblokkeerd of niet snijden.</description></item>
/// </list>
/// </summary>
public sealed record CutCapability(
    bool CutRequested,
    bool LayoutTwoUp,
    string CutterSupported,
    string Method,
    IReadOnlyList<string> SupportedCutModes,
    IReadOnlyList<string> PaperNames,
    IReadOnlyList<string> CutPaperCandidates,
    string ActiveCutMode,
    CutRoute Route,
    string CutPaperName,
    string BlockReason,
    string BlockText)
{
    /// <summary>True wanneer snijden gevraagd is maar niet op de printer ingesteld kan worden.</summary>
    public bool Blocked => Route == CutRoute.Blocked;

    /// <summary>
    /// Het print-ticket-snijkaartje, als de driver er een heeft.
    /// </summary>
    public CutTicketFeature? TicketFeature { get; init; }

    /// <summary>
    /// True wanneer snijden gevraagd is, maar er geen print-ticket-snijkaartje is
    /// waarmee de booth het per opdracht kan zetten.
    /// </summary>
    public bool ManualDriverCutRequired =>
        CutRequested && TicketFeature is null;

    /// <summary>
    /// Wat de driverbridge aan <c>cut=</c> meegeeft:
    /// <list type="bullet">
    ///   <item><description><c>true</c> : het print-ticket-snijkaartje staat aan.</description></item>
    ///   <item><description><c>false</c> : het snijkaartje heeft een expliciete Off-optie en staat uit.</description></item>
    ///   <item><description><c>null</c> : geen snijaanwijzing voor de driver.</description></item>
    /// </list>
    /// </summary>
    public bool? DriverCutDirective => Route switch
    {
        CutRoute.PrintTicket => true,
        CutRoute.None when TicketFeature?.OffOption is not null => false,
        _ => null,
    };
}
