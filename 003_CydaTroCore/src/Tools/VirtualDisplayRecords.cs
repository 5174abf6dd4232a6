/*
 * Immutable results passed between the driver runner and the service: what detection found, how
 * one driver operation went, and the final outcome with its reasons.
 */
namespace CydaTro.Core.Tools;

public sealed record VirtualDisplayDetection(
    bool? Installed, string? DriverVersion, string? OemInf, string? Error)
{
    public IReadOnlyList<string> InstanceIds { get; init; } = Array.Empty<string>();
}

public sealed record DriverActionOutcome(bool Success, bool RestartRequired, string? Error)
{
    public string? InstanceId { get; init; }
}

public sealed record VirtualDisplayResult(
    VirtualDisplayResultStatus Status,
    bool RestartRequired,
    IReadOnlyList<string> Reasons,
    string? Detail);
