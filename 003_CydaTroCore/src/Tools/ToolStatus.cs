using System.Text.Json.Serialization;

namespace CydaTro.Core.Tools;

public sealed record ToolStatus
{
    public required string Id { get; init; }
    public required ToolState State { get; init; }
    public string? Version { get; init; }
    public required string Source { get; init; }
    public bool RequiresAdmin { get; init; }
    public string? License { get; init; }
    public string? LastError { get; init; }
    public bool Enabled { get; init; }
    public bool RestartRequired { get; init; }
    public string? Detail { get; init; }
    public OpenRgbRuntimeInfo? Runtime { get; init; }
    /// <summary>Vereiste die in de UI wordt getoond (bv. een adres dat eerst op een andere pc moet openstaan).</summary>
    public string? Prerequisite { get; init; }
    /// <summary>
    /// Derived, so it is not serialized. A Detected refusal such as protocol_too_old still carries
    /// LastError and is therefore not ready.
    /// </summary>
    [JsonIgnore]
    public bool Ready => State == ToolState.Detected && LastError is null;
}
