/*
 * Records what is known about one printer queue, including a 24-character signature built from its
 * name, driver, port and paper list.
 */
namespace CydaTro.Core.Printing.Agent;

public sealed record AgentPrinterFacts
{
    public required string Name { get; init; }
    public string DriverName { get; init; } = "";
    public string PortName { get; init; } = "";
    public IReadOnlyList<string> PaperSizes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<AgentDriverPaper> DriverPapers { get; init; } = Array.Empty<AgentDriverPaper>();
    public AgentDriverPaper? DefaultPaper { get; init; }
    public string Status { get; init; } = "Normal";
    public bool WorkOffline { get; init; }
    public PrinterDeviceStatus? Device { get; init; }
    public CutTicketFeature CutTicket { get; init; }
    public required string DriverSignature { get; init; }
    public bool IsVirtual { get; init; }

    /// <summary>
    /// Null when the paper is missing, has a non-positive width or height, or has a blank name; for
    /// example ("P", 0, 600) gives null.
    /// </summary>
    public static string? DefaultMediaName(AgentDriverPaper? paper) =>
        paper is null || paper.Width <= 0 || paper.Height <= 0 || string.IsNullOrWhiteSpace(paper.Name)
            ? null : paper.Name;

    /// <summary>
    /// The name is trimmed and upper-cased so case or padding does not change the signature, while
    /// driver, port and paper order do.
    /// </summary>
    public static string Signature(string name, string driver, string port, IEnumerable<string> papers) =>
        PrintPayloadHash.Of(
            $"{name.Trim().ToUpperInvariant()}|{driver}|{port}|{string.Join(";", papers)}")[..24];
}

public sealed record AgentDriverPaper(string Name, int Width, int Height);
public sealed record AgentPreparedQueue(string Name, string DriverSignature, long Generation);
