using System.Windows;
using System.Windows.Threading;
using CydaTro.Core.Runtime;
using CydaTro.Hardware.Camera;

namespace CydaTro.App;

/// <summary>The webcam preview: starting it on the chosen camera and routing each frame.</summary>
public partial class BoothWindow
{
    /// <summary>
    /// Starts the preview on <paramref name="camera"/>. The route it runs for is recorded, so a later
    /// config change can tell whether the camera still belongs to the current owner. A result of an
    /// older service panel is dropped.
    /// </summary>
    private async Task StartCameraPreviewAsync(CameraDeviceInfo camera, ServiceOperationFence? fence)
    {
        ServiceCameraStatusText.Text = $"Camera {camera.DisplayName} starten...";
        var route = CurrentWebcamRoute;
        await _cameraService.StartPreviewAsync(camera.Index, HandleCameraPreviewFrame, _remoteCommandLifetime.Token);
        if (fence is not null && !IsCurrentServiceDeviceOperation(fence)) return;
        _activeWebcamRoute = route;
        _cameraReady = true;
        ServiceCameraStatusText.Text = $"Camera actief: {camera.DisplayName}";
        CameraPreviewPlaceholder.Visibility = Visibility.Collapsed;
        RefreshSessionUi();
    }

    /// <summary>
    /// One preview frame from the camera service (any thread). It feeds the remote camera view and,
    /// on the UI thread, the live guest preview: through the virtual background or the photo filter
    /// when one is active, else as is. Outside a live guest phase and the service menu it is dropped.
    /// </summary>
    private void HandleCameraPreviewFrame(CameraPreviewFrame frame)
    {
        NativeRemoteFrame(frame);
        _ = Dispatcher.InvokeAsync(() =>
        {
            // A frame of an older camera generation, or one arriving while the preview is closed,
            // never reaches the screen.
            if (frame.Generation != _cameraService.FrameGeneration || _designClosed || _suppressCameraPreview) return;
            var guestLive = LiveGuestCamera;
            if (!guestLive && ServicePanel.Visibility != Visibility.Visible) return;
            if (guestLive && VbLiveActive && _vbSession is not null)
            {
                OfferVirtualPreviewFrame(frame.JpegData);
                return;
            }
            if (guestLive)
            {
                RefreshFilterPreviewContext();
                if (_filterPreviewContext is not null && _filterPreviewPublisher is { } publisher)
                {
                    publisher.Offer(frame.JpegData);
                    return;
                }
            }
            CameraPreviewImage.Source = DecodePreview(frame.JpegData, PreviewDecodeWidth);
            CameraPreviewPlaceholder.Visibility = Visibility.Collapsed;
        }, DispatcherPriority.Background);
    }
}
