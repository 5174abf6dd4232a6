/*
 * Wraps a digiCamControl-backed camera session for Windows callers. Each detection first asks the
 * host to make sure a responsive digiCamControl instance exists, then queries the session and
 * flattens its result into a CameraDetectionReport. The camera chosen during detection is kept by
 * the session as SelectedSerial, so CaptureAsync, WakeAsync and SetLiveViewAsync only act after a
 * DetectAsync that found a Ready camera. The session writes a capture into the target's directory,
 * and the adapter then renames that file onto the requested path.
 */
using System.Runtime.Versioning;
using CydaTro.Core.Cameras;

namespace CydaTro.Hardware.Camera;

/// <summary>
/// Transport defaults to File and Elapsed to zero; the early failures in CaptureAsync leave both at
/// these defaults.
/// </summary>
public sealed record DslrCaptureResult(bool Success, string? FilePath, long Bytes, string Message)
{
    public CaptureTransport Transport { get; init; } = CaptureTransport.File;
    public TimeSpan Elapsed { get; init; }
}

[SupportedOSPlatform("windows")]
public sealed class DigiCamControlAdapter
{
    private readonly DigiCamControlHost _host = new();
    private readonly DccCameraSession _session = new(new NamedPipeDccTransport(), files: null);

    /// <summary>
    /// True when CameraControl.exe exists in a known install folder or a CameraControl process is
    /// already running, even one that has not answered a ping yet.
    /// </summary>
    public bool IsAvailable => _host.IsInstalled || DigiCamControlHost.GuiRunning();
    public DccOwnerState Owner => _host.State;
    public string? SelectedSerial => _session.SelectedSerial;

    public async Task<CameraDetectionReport> DetectAsync(CameraSettings settings, CancellationToken cancellationToken = default)
    {
        // The route decides whether the host may launch its own instance, and the session's ping
        // serves as the health check.
        var owner = await _host.EnsureAsync(settings.Route, _session.PingAsync, cancellationToken);
        if (owner is not (DccOwnerState.OwnInstance or DccOwnerState.ExistingInstance))
        {
            // The first flag is false only for NotInstalled. The fault text is picked per owner
            // state, and any unlisted state falls through to the not-installed message.
            return new CameraDetectionReport(owner != DccOwnerState.NotInstalled, false, null, false, false, false)
            {
                Selection = CameraSelectionState.Unavailable,
                Fault = owner switch
                {
                    DccOwnerState.Conflict => "CameraControlCmd.exe draait; mag niet naast digiCamControl",
                    DccOwnerState.NotRunning => "digiCamControl draait niet (route: bestaande DCC)",
                    DccOwnerState.NotResponding => "digiCamControl antwoordt niet op DCCPipe",
                    _ => "digiCamControl niet geïnstalleerd",
                },
            };
        }

        var result = await _session.DetectAsync(settings.SelectedCameraId, cancellationToken);
        // A selection only counts when the session reports Ready; otherwise the report still lists
        // cameras but names none. Model is preferred over Name.
        var selected = result.State == CameraSelectionState.Ready ? result.Selected : null;
        return new CameraDetectionReport(
            true,
            selected is not null,
            selected?.Model ?? selected?.Name,
            result.Capabilities.LiveView.Status == CameraCapabilityStatus.Ready,
            result.Capabilities.Autofocus.Status == CameraCapabilityStatus.Ready,
            result.Capabilities.FileTransfer.Status == CameraCapabilityStatus.Ready)
        {
            Serial = selected?.Serial,
            Cameras = result.Cameras,
            Selection = result.State,
            Capabilities = result.Capabilities,
            Catalog = result.Catalog,
            Fault = result.Fault,
        };
    }

    public async Task<DslrCaptureResult> CaptureAsync(string targetPath, bool autofocus = true, CancellationToken cancellationToken = default)
    {
        var serial = _session.SelectedSerial;
        // Nothing is selected until DetectAsync has found a Ready camera.
        if (serial is null)
        {
            return new DslrCaptureResult(false, null, 0, "Opname mislukt: geen camera geselecteerd (not connected).");
        }

        var fullTarget = Path.GetFullPath(targetPath);
        var directory = Path.GetDirectoryName(fullTarget)!;
        var stem = Path.GetFileNameWithoutExtension(fullTarget);
        // The directory is created before the existence check, and an existing target is refused
        // rather than overwritten.
        Directory.CreateDirectory(directory);
        if (File.Exists(fullTarget))
        {
            return new DslrCaptureResult(false, null, 0, "Opname mislukt: doelbestand bestaat al.");
        }

        // The session receives only the directory and the file stem, so the file it writes can
        // have a different path from the target.
        var outcome = await _session.CaptureAsync(serial, directory, stem, autofocus, cancellationToken);
        if (!outcome.Ok || outcome.FilePath is null)
        {
            return new DslrCaptureResult(false, null, 0, $"Opname mislukt: {outcome.Message}")
            {
                Elapsed = outcome.Elapsed,
            };
        }

        var placed = outcome.FilePath;
        // The paths are compared case-insensitively. If the session wrote C:\shots\a_1.jpg for
        // target C:\shots\a.jpg, the file is moved onto the target; a path that differs only in
        // case is left where it is.
        if (!string.Equals(Path.GetFullPath(placed), fullTarget, StringComparison.OrdinalIgnoreCase))
        {
            File.Move(placed, fullTarget);
            placed = fullTarget;
        }

        return new DslrCaptureResult(true, placed, outcome.Bytes, outcome.Message)
        {
            Transport = outcome.Transport,
            Elapsed = outcome.Elapsed,
        };
    }

    public Task<bool> WakeAsync(CancellationToken cancellationToken = default)
    {
        var serial = _session.SelectedSerial;
        // Without a selected camera this returns false without contacting the session.
        return serial is null ? Task.FromResult(false) : _session.WakeAsync(serial, cancellationToken);
    }

    public Task<bool> SetLiveViewAsync(bool on, CancellationToken cancellationToken = default)
    {
        var serial = _session.SelectedSerial;
        return serial is null ? Task.FromResult(false) : _session.SetLiveViewAsync(serial, on, cancellationToken);
    }

    /// <summary>
    /// Only an instance this process launched is stopped; an existing digiCamControl is left
    /// running.
    /// </summary>
    public void Shutdown() => _host.StopOwn();
}
