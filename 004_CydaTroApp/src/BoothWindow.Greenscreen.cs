using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CydaTro.Core.Looks;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>Greenscreen is enabled by the install choice and the configured
    /// looks use a background.</summary>
    bool GreenscreenPilotNative =>
        GreenscreenInstallChoice.Enabled()
        && _config.Experience?.Looks?.BackgroundEnabled == true;

    /// <summary>Single ownership seam: cash2native delivery, the configured
    /// greenscreen pilot, or the native pilot.</summary>
    bool NativeGuestOwned =>
        Cash2NativeGuest || GreenscreenPilotNative || NativePilotStatus.OwnsGuest;

    /// <summary>Gated native-start pilot, evaluated from the install choice,
    /// the payment state and the terminal source.</summary>
    NativePilotStatus NativePilotStatus => NativePilotPolicy.Evaluate(
        NativePilotInstallChoice.Enabled(),
        _config.Experience?.Payment.Paid == true,
        Cash2NativeGuest,
        _config.Experience?.Payment is { Paid: true, Method: "qr" },
        NativeTerminalSource is not null);

    /// <summary>Current effective greenscreen decision from the configuration
    /// and the locally resolved background.</summary>
    async Task<GreenscreenPilotStatus> RefreshGreenscreenStatusAsync(CancellationToken ct)
    {
        var experience = _config.Experience;
        // A virtual background takes precedence and clears the file background path, so strip
        // inputs cannot pick up an earlier one.
        if (VirtualBackgroundConfigured)
        {
            var vcam = await RefreshVirtualBackgroundAsync(_activeMode, ct);
            _greenscreenStatus = vcam;
            _greenscreenBackgroundPath = null;
            return vcam;
        }
        if (_vbState != "off")
        {
            SetVb("off", null);
            _vbReady = null;
        }
        // With no session settings, only photo mode is evaluated.
        var requested = experience?.Session.CaptureModes ?? ["photo"];
        var status = GreenscreenPilot.EvaluateConfig(
            GreenscreenInstallChoice.Enabled(),
            experience?.Looks?.ToFacts(),
            requested);
        string? decoded = null;
        int? width = null, height = null;
        if (status.Active && status.BackgroundUrl is { } source)
        {
            // When the smoke hook is set it replaces the real resolver.
            var resolved = _greenscreenSmokeBackground is null
                ? await ResolveLookBackgroundAsync(source, ct)
                : await _greenscreenSmokeBackground(source, ct);
            // Decode once up front to learn the background size.
            decoded = resolved;
            if (decoded is not null)
            {
                try
                {
                    var image = DecodeBgra(decoded);
                    width = image.PixelWidth;
                    height = image.PixelHeight;
                }
                catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException
                                               or InvalidOperationException or FileFormatException)
                {
                    // An undecodable background leaves the size unknown.
                }
            }
            // Width and height stay null when the background is missing or undecodable;
            // WithBackground decides the resulting status.
            status = GreenscreenPilot.WithBackground(status, decoded, width, height);
        }
        _greenscreenStatus = status;
        // The background path is kept only while the status is active.
        _greenscreenBackgroundPath = status.Active ? decoded : null;
        return status;
    }

    /// <summary>Resolves a look background URL to a local file through the
    /// start-video index of this enrolled device. Null when unavailable.</summary>
    async Task<string?> ResolveLookBackgroundAsync(string source, CancellationToken ct)
    {
        var state = await new EnrollmentStateStore(new LocalDatabase()).LoadAsync(ct);
        // Without an enrolled tenant and device there is no background.
        if (state?.TenantId is not { Length: > 0 } tenant
            || state.DeviceId is not { Length: > 0 } device)
            return null;
        var index = _startVideoIndex;
        // The index is used only when it was built for this tenant, device and config fingerprint.
        return index?.Matches(tenant, device, _config.ConfigFingerprint) == true
            ? await index.ResolveLookBackgroundAsync(source, ct)
            : null;
    }

    /// <summary>One keyed derivative per original for the whole session.</summary>
    async Task<IReadOnlyList<string>> GreenscreenStripInputsAsync(
        IReadOnlyList<string> originals, CancellationToken ct)
    {
        // An active virtual background session derives each photo by index instead.
        if (_vbSession is not null)
        {
            var derived = new List<string>(originals.Count);
            for (var i = 0; i < originals.Count; i++)
                derived.Add(await VirtualDerivativeAsync(i, originals[i], ct));
            return derived;
        }
        var status = await RefreshGreenscreenStatusAsync(ct);
        // Inactive passes the originals through; any other non-active state stops the strip rather
        // than print without the background.
        if (status.State == GreenscreenPilotState.Inactive) return originals;
        if (!status.Active || status.Settings is not { } settings
            || _greenscreenBackgroundPath is not { } background)
            throw new InvalidOperationException(
                $"Greenscreen bèta niet gereed: {status.Reason}; foto's en betaling blijven bewaard voor herstel.");
        // Files are grouped by session id, or by a fresh id without a session, and named by index,
        // so a rerun in the same session overwrites them.
        var directory = Path.Combine(Path.GetTempPath(), "torrinia-greenscreen",
            _nativeSession?.SessionId ?? Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var derivatives = new List<string>(originals.Count);
        for (var i = 0; i < originals.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(directory, $"greenscreen-{i}.jpg");
            WriteGreenscreenDerivative(original: originals[i], background: background,
                settings, target, _config.Experience?.Session.JpegQuality ?? 0.97);
            derivatives.Add(target);
        }
        return derivatives;
    }

    /// <summary>Decode and convert to BGRA; <see cref="CoverBgra"/> then maps
    /// the background and <see cref="ChromaKey.Composite"/> keys each
    /// strip.</summary>
    static BitmapSource DecodeBgra(string path)
    {
        var loaded = LoadBitmapFromFile(path);
        if (loaded.PixelWidth <= 0 || loaded.PixelHeight <= 0)
            throw new InvalidOperationException("leeg beeld");
        var bgra = new FormatConvertedBitmap(loaded, PixelFormats.Bgra32, null, 0);
        // Frozen so the bitmap is immutable and usable off its creating thread.
        bgra.Freeze();
        return bgra;
    }

    /// <summary>Centre-cover the background at strip resolution, rendered
    /// offscreen.</summary>
    static byte[] CoverBgra(BitmapSource background, int w, int h)
    {
        var cover = ChromaKey.CoverSource(background.PixelWidth, background.PixelHeight, w, h);
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            // Black fills any strip area the image does not reach.
            drawing.DrawRectangle(Brushes.Black, null, new Rect(0, 0, w, h));
            // cover is the crop in background pixels. Only its width sets the scale, so its aspect
            // ratio must match the strip: a 1000-wide cover at SourceX 500 on a 600-wide strip gives
            // scale 0.6 and a left shift of 300.
            var scale = w / cover.Width;
            drawing.PushTransform(new MatrixTransform(
                scale, 0, 0, scale, -cover.SourceX * scale, -cover.SourceY * scale));
            drawing.DrawImage(background, new Rect(0, 0, background.PixelWidth, background.PixelHeight));
            drawing.Pop();
        }
        var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var pixels = new byte[w * 4 * h];
        target.CopyPixels(pixels, w * 4, 0);
        return pixels;
    }

    internal static void WriteGreenscreenDerivative(
        string original, string background, ChromaSettings settings, string target, double quality)
    {
        var foreground = DecodeBgra(original);
        // The output keeps the foreground's size; the background is cropped and scaled to match.
        int w = foreground.PixelWidth, h = foreground.PixelHeight;
        int stride = w * 4;
        var fg = new byte[stride * h];
        foreground.CopyPixels(fg, stride, 0);
        var bg = CoverBgra(DecodeBgra(background), w, h);

        var composed = ChromaKey.Composite(fg, bg, w, h, settings);
        var source = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, composed, stride);
        // Quality is clamped to 50 through 100: the default 0.97 gives 97, and 0.3 gives 50.
        var encoder = new JpegBitmapEncoder
        {
            QualityLevel = (int)Math.Clamp(Math.Round(quality * 100), 50, 100),
        };
        encoder.Frames.Add(BitmapFrame.Create(source));
        // Encoding to a temporary file and then moving it means a failed encode never leaves a
        // partial JPEG at the target.
        string temporary = target + ".tmp";
        using (var stream = File.Create(temporary)) encoder.Save(stream);
        File.Move(temporary, target, overwrite: true);
    }
}
