/*
 * Records here hold the facts about one print queue, the result of checking its driver, and the
 * model entries linked to it. PrinterModelIdentity bundles a queue's facts with an optional
 * matched model, an optional hint and a check result. HelpEntry chooses one entry from the model
 * and the hint. Each record copies its constructor arguments into init-only properties and
 * deconstructs them in the same order.
 */
namespace CydaTro.Core.Printing;

public sealed record DriverCheckResult
{
    public DriverCheckResult(DriverCheckState State, string QueueName, string DriverName, string Text)
    {
        this.State = State;
        this.QueueName = QueueName;
        this.DriverName = DriverName;
        this.Text = Text;
    }

    public DriverCheckState State { get; init; }
    public string QueueName { get; init; }
    public string DriverName { get; init; }
    public string Text { get; init; }

    public void Deconstruct(out DriverCheckState State, out string QueueName, out string DriverName, out string Text)
    {
        State = this.State;
        QueueName = this.QueueName;
        DriverName = this.DriverName;
        Text = this.Text;
    }
}

public sealed record PrinterQueueFacts
{
    /// <summary>
    /// PaperNames may be null, which callers need to treat separately from an empty list. The
    /// reference is stored as given, not copied.
    /// </summary>
    public PrinterQueueFacts(
        string Name,
        string DriverName,
        IReadOnlyList<string>? PaperNames)
    {
        this.Name = Name;
        this.DriverName = DriverName;
        this.PaperNames = PaperNames;
    }

    public string Name { get; init; }
    public string DriverName { get; init; }
    public IReadOnlyList<string>? PaperNames { get; init; }

    public void Deconstruct(out string Name, out string DriverName, out IReadOnlyList<string>? PaperNames)
    {
        Name = this.Name;
        DriverName = this.DriverName;
        PaperNames = this.PaperNames;
    }
}

public sealed record PrinterModelIdentity
{
    /// <summary>
    /// Model and Hint may each be null on their own, while Queue and Check are declared
    /// non-nullable.
    /// </summary>
    public PrinterModelIdentity(
        PrinterQueueFacts Queue,
        PrinterModelEntry? Model,
        PrinterModelEntry? Hint,
        DriverCheckResult Check)
    {
        this.Queue = Queue;
        this.Model = Model;
        this.Hint = Hint;
        this.Check = Check;
    }

    public PrinterQueueFacts Queue { get; init; }
    public PrinterModelEntry? Model { get; init; }
    public PrinterModelEntry? Hint { get; init; }
    public DriverCheckResult Check { get; init; }

    /// <summary>
    /// Prefers Model and falls back to Hint only when Model is null. When both are set, Hint is
    /// ignored, and when neither is set the result is null.
    /// </summary>
    public PrinterModelEntry? HelpEntry => Model ?? Hint;

    /// <summary>
    /// Yields the same four values in constructor order, so positional deconstruction lines up with
    /// construction.
    /// </summary>
    public void Deconstruct(
        out PrinterQueueFacts Queue,
        out PrinterModelEntry? Model,
        out PrinterModelEntry? Hint,
        out DriverCheckResult Check)
    {
        Queue = this.Queue;
        Model = this.Model;
        Hint = this.Hint;
        Check = this.Check;
    }
}
