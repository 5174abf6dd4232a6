using System.Windows.Media;
using System.Windows.Media.Imaging;
using CydaTro.Core.Looks;

namespace CydaTro.App;

/// <summary>The live virtual-background preview: camera frames composed over the session's background.</summary>
public partial class BoothWindow
{
    /// <summary>Width the live previews decode camera JPEGs at; the height keeps the aspect ratio.</summary>
    private const int PreviewDecodeWidth = 640;

    /// <summary>The virtual background is shown live only while the guest camera is live and not suppressed.</summary>
    private bool VbLiveActive => LiveGuestCamera && !_suppressCameraPreview && !_designClosed;

    /// <summary>
    /// Rebuilds the preview context from the current session, shot, phase, config and camera
    /// generation. An unchanged state keeps the same context object, so frames in flight stay valid;
    /// any change replaces it, and late frames of the old one are dropped.
    /// </summary>
    private void RefreshVirtualPreviewContext()
    {
        var session = _vbSession;
        var current = _vbPreviewContext;
        VbPreviewContext? next = null;
        if (session is not null && VbLiveActive)
        {
            next = current is not null && ReferenceEquals(current.Session, session) && current.Shot == _vbPreviewShot
                && current.Phase == _guestPhase && ReferenceEquals(current.Config, _config)
                && current.CameraGeneration == _cameraService.FrameGeneration
                ? current
                : new VbPreviewContext(session, _vbPreviewShot, _guestPhase, _config, _cameraService.FrameGeneration);
        }
        _vbPreviewContext = next;
        _vbFramePublisher?.SetContext(next);
    }

    /// <summary>Selects which shot's background the live preview shows.</summary>
    private void SetVirtualPreviewShot(int shot)
    {
        _vbPreviewShot = shot;
        RefreshVirtualPreviewContext();
    }

    /// <summary>Ends the virtual-background session; its preview frames still in flight are dropped.</summary>
    private void EndVirtualSession()
    {
        _vbSession = null;
        _vbDerivatives.Clear();
        RefreshVirtualPreviewContext();
        PublishVbTelemetry();
    }

    /// <summary>
    /// Offers one camera JPEG to the preview. Only the newest frame waits while the segmenter is
    /// busy; without a current context the frame is ignored.
    /// </summary>
    private void OfferVirtualPreviewFrame(byte[] jpeg)
    {
        if (_vbPreviewContext is null) return;
        _vbFramePublisher ??= new LatestFramePublisher<VbPreviewContext, byte[], BitmapSource>(
            (context, frame) => Task.Run(() => ComposeVirtualPreview(context, frame)),
            DispatchVbAsync, ShowVbPreviewFrame, RecordVbLiveError);
        _vbFramePublisher.SetContext(_vbPreviewContext);
        _vbFramePublisher.Offer(jpeg);
    }

    private BitmapSource ComposeVirtualPreview(VbPreviewContext context, byte[] jpeg)
    {
        var frame = new FormatConvertedBitmap(DecodePreview(jpeg, PreviewDecodeWidth), PixelFormats.Bgra32, null, 0);
        int width = frame.PixelWidth, height = frame.PixelHeight;
        var pixels = new byte[width * height * 4];
        frame.CopyPixels(pixels, width * 4, 0);
        var session = context.Session;
        // The background is drawn offscreen, which needs the UI thread.
        var background = Dispatcher.Invoke(() => CoverBgra(VbBackgroundFor(session, context.Shot).Image, width, height));
        var mask = PersonMask.AlphaAt(session.Snapshot.Segmenter.Run(PersonMask.BuildInput(pixels, width, height, false), true),
            width, height, session.Choice.MaskAdjust, session.Choice.EdgeRefine);
        var composed = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null,
            PersonMask.Composite(pixels, background, mask, width, height), width * 4);
        composed.Freeze();
        return composed;
    }
}
