namespace CydaTro.Core.Printing.Agent;

public sealed record AgentPhotoSettings
{
    public int Copies { get; init; } = 1;
    public bool Landscape { get; init; }
    public string ScaleMode { get; init; } = "Fill";
    /// <summary>
    /// Measured in hundredths of an inch, so the default of 10 is a 0.1-inch margin.
    /// </summary>
    public int MarginHundredthsInch { get; init; } = 10;
    /// <summary>Exact driver Paper Size; blank only for legacy compatibility.</summary>
    public string? MediaName { get; init; }
    /// <summary>For a user-chosen override do not silently fall back when a
    /// same-dimension driver paper has another name.</summary>
    public bool RequireExactMediaName { get; init; }
    public bool DoubleStrip { get; init; }
    /// <summary>
    /// Nullable, so leaving it unset stays distinct from choosing false.
    /// </summary>
    public bool? DriverCut { get; init; }
}

public sealed record AgentTestPage
{
    public int Copies { get; init; } = 1;
    public bool Landscape { get; init; }
    public string? BoothVersion { get; init; }
}
