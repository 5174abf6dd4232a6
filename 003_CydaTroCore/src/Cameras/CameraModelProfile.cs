/*
 * Immutable description of one camera model. Vendor, model, backend and note are required, and
 * each capability (detection, capture, live view, autofocus, endurance) has its own status.
 */
namespace CydaTro.Core.Cameras;

public sealed record CameraModelProfile
{
    public required string Vendor { get; init; }
    public required string Model { get; init; }
    public required CameraBackend Backend { get; init; }
    public CameraCapabilityStatus Detection { get; init; }
    public CameraCapabilityStatus Capture { get; init; }
    public CameraCapabilityStatus LiveView { get; init; }
    public CameraCapabilityStatus Autofocus { get; init; }
    public CameraCapabilityStatus Endurance { get; init; }
    public required string Note { get; init; }
}
