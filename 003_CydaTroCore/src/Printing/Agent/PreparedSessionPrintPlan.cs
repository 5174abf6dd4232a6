/*
 * An immutable set of print settings resolved for one queue, stamped with a store generation and a
 * time, that can be checked against current printer facts.
 */
namespace CydaTro.Core.Printing.Agent;

public sealed record PreparedSessionPrintPlan
{
    public required string Queue { get; init; }
    public string? DriverName { get; init; }
    public required string DriverSignature { get; init; }
    public string? MediaName { get; init; }
    public int Copies { get; init; } = 1;
    public bool Landscape { get; init; }
    public string ScaleMode { get; init; } = "Fill";
    public bool DoubleStrip { get; init; }
    public string? CutRoute { get; init; }
    public bool? CutDirective { get; init; }
    public DateTimeOffset PreparedAt { get; init; }
    public long Generation { get; init; }

    /// <summary>
    /// Checks only the queue name, ignoring case, and the exact driver signature. Generation and
    /// PreparedAt play no part, and null facts count as invalid.
    /// </summary>
    public bool StillValidFor(AgentPrinterFacts? facts)
        => facts is not null
            && string.Equals(facts.Name, Queue, StringComparison.OrdinalIgnoreCase)
            && facts.DriverSignature == DriverSignature;
}
