/*
 * Records for what camera detection found and which backend was chosen, with the reason. In the
 * report, Cameras defaults to an empty list and the other optional init properties to their
 * defaults, so a partial detection still forms a report.
 */
namespace CydaTro.Core.Cameras;

public sealed record CameraDetectionReport(
    bool AdapterAvailable,
    bool DeviceConnected,
    string DeviceName,
    bool SupportsLiveView,
    bool SupportsAutofocus,
    bool SupportsFileTransfer)
{
    public string? Serial { get; init; }
    public IReadOnlyList<DccCameraEntry> Cameras { get; init; } = [];
    public CameraSelectionState Selection { get; init; }
    public CameraCapabilitySet? Capabilities { get; init; }
    public DccCatalogModel? Catalog { get; init; }
    public string? Fault { get; init; }
}

public sealed record CameraPlan(CameraBackend Backend, string Reason);
