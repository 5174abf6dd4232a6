namespace CydaTro.Core.Printing;

/// <summary>
/// Het antwoord van de machine terug naar de bediening voor precies een
/// printopdracht.
/// </summary>
public sealed record PrintJobAck(
    string RequestId,
    int? JobId,
    string Printer,
    string State,
    string Reason,
    DateTimeOffset AtUtc,
    PrintFault? Fault = null)
{
    /// <summary>
    /// Toestanden waarna een opdracht geen wijziging meer doormaakt. Alles hierbuiten
    /// blijft open voor een volgende ronde.
    /// </summary>
    public bool Terminal => State is "spooler_completed" or "queue_gone"
        or "physically_confirmed" or "printed" or "deleted" or "uncertain" or "rejected" or "conflict";
}

/// <summary>
/// De meest recente printopdracht, in het geheugen bewaard zodat een volgende poll
/// hem alsnog ziet staan.
/// </summary>
public static class LastPrintJobReport
{
    /// <summary>
    /// Reads and writes take the same lock. Set replaces the whole record, so the last caller wins.
    /// </summary>
    private static readonly object Gate = new();
    private static PrintJobAck? _current;

    /// <summary>Het meest recente bericht, of <c>null</c> als er nog geen opdracht is geweest.</summary>
    public static PrintJobAck? Current
    {
        get { lock (Gate) return _current; }
    }

    public static void Set(PrintJobAck report)
    {
        // Null is rejected here. Only Clear returns Current to null.
        ArgumentNullException.ThrowIfNull(report);
        lock (Gate) _current = report;
    }

    public static void Clear()
    {
        lock (Gate) _current = null;
    }
}
