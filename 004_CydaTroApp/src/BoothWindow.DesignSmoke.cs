using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CydaTro.Core.Offline;
using CydaTro.Infrastructure.Networking;

namespace CydaTro.App;

/// <summary>The fixtures and probes of the design smoke (<see cref="RunDesignSmokeAsync"/>).</summary>
public partial class BoothWindow
{
    /// <summary>A start-video file with an empty movie (ftyp + moov), enough for the local-source checks.</summary>
    private const string SmokeClipBase64 =
        "AAAAHGZ0eXBpc29tAAACAGlzb21pc28ybXA0MQAAAHRtb292AAAAbG12aGQAAAAAAAAAAAAAAAAAAAPoAAAD6AABAAABAAAAAAAAAAAAAAAAAQAAAAAAAAAAAAAAAAAAAAEAAAAAAAAAAAAAAAAAAEAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAB";

    /// <summary>A solid-colour PNG at <paramref name="path"/>.</summary>
    private static string WriteSolidPng(string path, Color color, int width, int height) =>
        WriteSolidPng(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path), color.R, color.G, color.B, width, height);

    /// <summary>
    /// A guest design whose assigned welcome screen holds eight blocks: the logo top left, the
    /// given image top right, headline, subline, steps, filmstrip, hint and clock; its countdown
    /// ends on the final word "Cheese".
    /// </summary>
    private static string DesignSmokeGuest(string photo) => JsonSerializer.Serialize(new
    {
        device = new { screenId = "smoke-welcome" },
        brand = new
        {
            logoUrl = "asset://logo",
            settings = new { countdownFinalWord = "Cheese" },
            screens = new object[]
            {
                new
                {
                    id = "smoke-welcome",
                    layout = "photo",
                    showFilmstrip = true,
                    blocks = new object[]
                    {
                        new { id = "logo", type = "logo", x = 3, y = 2, w = 22, h = 9, src = "asset://logo" },
                        new { id = "photo", type = "image", x = 70, y = 2, w = 27, h = 9, src = photo },
                        new { id = "headline", type = "headline", x = 10, y = 20, w = 80, h = 12, text = "Welkom" },
                        new { id = "subline", type = "subline", x = 12, y = 34, w = 76, h = 8, text = "Maak een foto" },
                        new { id = "steps", type = "steps", x = 8, y = 46, w = 84, h = 14 },
                        new { id = "filmstrip", type = "filmstrip", x = 0, y = 62, w = 100, h = 14 },
                        new { id = "hint", type = "hint", x = 10, y = 78, w = 80, h = 6, text = "Tik om te beginnen" },
                        new { id = "clock", type = "clock", x = 80, y = 90, w = 18, h = 6 },
                    },
                },
            },
        },
    });

    /// <summary>The design smoke's fixture files, config builder and waits.</summary>
    private sealed class DesignSmokeAssets
    {
        public BoothWindow Owner = null!;
        public LocalDeviceConfig savedConfig = null!;
        public string assets = "";
        /// <summary>Asset reference → (file, milliseconds the resolver takes to answer).</summary>
        public Dictionary<string, (string, int)> files = new();

        /// <summary>Resolves a prepared asset after its delay; an unknown reference is missing (null).</summary>
        public async Task<string> ResolveAsset(string reference, CancellationToken ct)
        {
            if (!files.TryGetValue(reference, out var entry)) return null!;
            await Task.Delay(entry.Item2, ct);
            return entry.Item1;
        }

        /// <summary>A 160 × 90 capture in one colour.</summary>
        public string WriteCapture(Color color) =>
            WriteSolidPng(assets, $"capture-{color.R:x2}{color.G:x2}{color.B:x2}", color.R, color.G, color.B, 160, 90);

        /// <summary>The saved config carrying this guest design under its own fingerprint and the given screen.</summary>
        public LocalDeviceConfig Config(string guestJson, string fingerprint, DeviceExperienceScreen? screen) => savedConfig with
        {
            ConfigFingerprint = fingerprint,
            GuestJson = guestJson,
            GuestSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(guestJson))).ToLowerInvariant(),
            Experience = (savedConfig.Experience ?? new DeviceExperiencePackage()) with { Screen = screen ?? new DeviceExperienceScreen() },
        };

        /// <summary>Lets every queued dispatcher operation run.</summary>
        public async Task Settle() => await Owner.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);

        public async Task Delay(int milliseconds)
        {
            await Task.Delay(milliseconds);
            await Settle();
        }

        /// <summary>Bounds of an element on the booth stage.</summary>
        public Rect BoundsOf(FrameworkElement element) =>
            element.TransformToAncestor(Owner.BoothRoot).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));

        public double TopOf(FrameworkElement element) => BoundsOf(element).Top;

        /// <summary>The element's place among its panel's children (reading order); -1 when it has none.</summary>
        public int PositionOf(FrameworkElement? element) =>
            element?.Parent is Panel panel ? panel.Children.IndexOf(element) : -1;
    }

    /// <summary>The captures of the design smoke and the strip made from them.</summary>
    private sealed class DesignSmokeCaptures
    {
        public DesignSmokeAssets Context = null!;
        public Color[] captureColors = [];
        public string framePath = "";
        public SmokePixels actualStrip = null!;
        /// <summary>False while the late assets count as not yet prepared.</summary>
        public bool prepared = true;
        public Func<string, CancellationToken, Task<string>>? inner;

        /// <summary>Capture <paramref name="index"/> fills the middle of strip slot <paramref name="index"/> (slots at 4 + 19·i %, 16 % high).</summary>
        public bool CaptureInStrip(Color color, int index) =>
            actualStrip.Has(0.3, (4 + index * 19 + 5) / 100.0, 0.4, 0.06, IsInk(color), 0.5);

        /// <summary>The strip frame overlay comes from the frame fixture; other references as prepared.</summary>
        public Task<string> ResolveStripAsset(string reference, CancellationToken ct) =>
            reference == "asset://strip-frame" ? Task.FromResult(framePath) : Context.ResolveAsset(reference, ct);

        /// <summary>The late assets stay missing until <see cref="prepared"/>; everything else goes to the wrapped resolver.</summary>
        public Task<string> ResolveLateAsset(string reference, CancellationToken ct) =>
            !prepared && reference.StartsWith("asset://late-", StringComparison.Ordinal)
                ? Task.FromResult<string>(null!)
                : (inner ?? Context.ResolveAsset)(reference, ct);
    }

    /// <summary>One compositor run of the design smoke.</summary>
    private sealed class DesignSmokeComposite
    {
        public DesignSmokeCaptures Captures = null!;
        public SmokePixels composed = null!;

        /// <summary>Slot <paramref name="order"/> (rows at 3 + 32·i %, 28 % high) shows capture <paramref name="photo"/>.</summary>
        public bool SlotMatches(int photo, int order) =>
            composed.Has(0.2, (3 + order * 32 + 8) / 100.0, 0.6, 0.12, IsInk(Captures.captureColors[photo]), 0.5);
    }

    /// <summary>One stage layout (portrait or landscape) of the design smoke.</summary>
    private sealed class DesignSmokeLayout
    {
        public DesignSmokeCaptures Captures = null!;
        public double stageW, stageH;
        public SmokePixels px = null!;
        public OfflinePrepareSnapshot offlineBefore = null!;

        /// <summary>Visible, with a size, and wholly inside the stage.</summary>
        public bool InView(FrameworkElement? element)
        {
            if (element is null || !element.IsVisible || element.ActualWidth <= 0 || element.ActualHeight <= 0) return false;
            var bounds = Captures.Context.BoundsOf(element);
            return bounds.Left >= -0.5 && bounds.Top >= -0.5 && bounds.Right <= stageW + 0.5 && bounds.Bottom <= stageH + 0.5;
        }

        /// <summary>A result photo frame in view that shows a loaded image.</summary>
        public bool PhotoVisible(Border frame) =>
            InView(frame) && Descendants(frame).OfType<Image>().Any(image => image.Source is not null);

        public OfflinePrepareSnapshot RestoreOffline(OfflinePrepareSnapshot current) => offlineBefore;
    }
}
