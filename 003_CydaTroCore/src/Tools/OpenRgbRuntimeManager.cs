/*
 * Immutable records that report an OpenRGB runtime's condition: its state, process and exit
 * history, SDK protocol, and one summary per controller, all set through initializers.
 */
namespace CydaTro.Core.Tools;

public sealed record OpenRgbControllerSummary(
    string Key,
    string Name,
    string Vendor,
    string Location,
    int Leds,
    string DirectMode);

public sealed record OpenRgbRuntimeInfo
{
    public OpenRgbRuntimeState State { get; init; }
    public bool OwnProcess { get; init; }
    public int Restarts { get; init; }
    public DateTimeOffset? ReadySinceUtc { get; init; }
    public DateTimeOffset? LastExitUtc { get; init; }
    public int? LastExitCode { get; init; }
    public string? LastError { get; init; }
    public int? SdkProtocol { get; init; }
    /// <summary>
    /// Defaults to an empty array, so Controllers can be enumerated without a null check when an
    /// initializer leaves it out.
    /// </summary>
    public IReadOnlyList<OpenRgbControllerSummary> Controllers { get; init; } = Array.Empty<OpenRgbControllerSummary>();
}
