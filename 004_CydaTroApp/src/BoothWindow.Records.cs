/*
 * Declares helper types nested in BoothWindow: a window observation record with explicit init
 * properties, snapshot records for web UI state and filter preview inputs, an exception that
 * carries a device config, a sampler over raw pixel bytes, and an HTTP message handler that keeps
 * uploaded objects, receipts and request counters. SmokePixels.Has checks whether enough sampled
 * pixels in a fractional rectangle match a color predicate. ProductFlowHttp.MatchesReadBack
 * compares stored bytes with a recorded receipt by size and SHA-256.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using CydaTro.Core.Payments;
using CydaTro.Core.Printing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow : Window, CydaTro.Core.Runtime.IRemoteCommandExecutor
{
    internal readonly partial record struct Ci2WinObservation
    {
        // Backing fields of the explicit properties, filled from the positional parameters.
        private readonly int _pid = Pid;
        private readonly string _className = ClassName;
        private readonly bool _visible = Visible;
        private readonly Ci2WindowKind _kind = Kind;
        private readonly int _width = Width;
        private readonly int _height = Height;
        /// <summary>
        /// Each init accessor writes its backing field, so a with expression replaces the value
        /// that the positional parameter first set.
        /// </summary>
        public int Pid { get => _pid; init => _pid = value; }
        public string ClassName { get => _className; init => _className = value; }
        public bool Visible { get => _visible; init => _visible = value; }
        public Ci2WindowKind Kind { get => _kind; init => _kind = value; }
        public int Width { get => _width; init => _width = value; }
        public int Height { get => _height; init => _height = value; }
    }

    private sealed record WebUiState(
        bool ServiceMenuOpen,
        bool GuestSessionActive,
        bool PaymentPending,
        DateTimeOffset AtUtc,
        bool ShareScreen = false);

    private sealed record FilterPreviewContext(
        LocalDeviceConfig Config,
        NativeSessionToken Session,
        long PhaseGeneration,
        long CameraGeneration,
        string Filter);

    private sealed class StaleGuestPreparationException : Exception
    {
        public StaleGuestPreparationException(LocalDeviceConfig config, DeviceApiException cause)
            : base("native_choice_config_changed", cause)
        {
            // Exposes the config together with the DeviceApiException, which is kept as
            // InnerException.
            RejectedConfig = config;
        }

        public LocalDeviceConfig RejectedConfig { get; }
    }

    private sealed record SmokePixels(byte[] Data, int W, int H)
    {
        public bool Has(double x, double y, double w, double h, Func<Color, bool> match, double min)
        {
            // The rectangle is given as fractions of the image, and only the right and bottom
            // edges are clamped to W and H. For example, W=100, x=0.1 and w=0.2 give X=10 and
            // R=30.
            int X = (int)(x * W), Y = (int)(y * H), R = Math.Min(W, (int)((x + w) * W)), B = Math.Min(H, (int)((y + h) * H)); long hit = 0, n = 0;
            // Only every second row and column is sampled, so that example span yields 10 columns.
            for (int j = Y; j < B; j += 2) for (int i = X; i < R; i += 2)
                {
                    // Each pixel is 4 bytes and rows are W*4 bytes apart. The bytes are read blue
                    // first, then green, then red.
                    int p = (j * W + i) * 4; n++;
                    if (match(Color.FromRgb(Data[p + 2], Data[p + 1], Data[p]))) hit++;
                }

            // An empty region returns false. Math.Max requires at least one hit even when min is
            // 0. With n=50 and min=0.5, 25 hits are needed.
            return n > 0 && hit >= Math.Max(1, min * n);
        }
    }

    private sealed partial class ProductFlowHttp : HttpMessageHandler
    {
        public readonly Dictionary<string, byte[]> Objects = [];
        public readonly Dictionary<string, object> Receipts = [];
        /// <summary>
        /// A fresh GUID string is created for each handler instance.
        /// </summary>
        public readonly string Intent = Guid.NewGuid().ToString();
        public int Claims, PaymentRequests, Preparations;
        public string? Credit, Start, Session;
        public bool RejectNextPreparationAsStale;
        public bool PaymentOpen, PaymentHeld;
        /// <summary>
        /// GetValues throws when the header is absent, and Single throws unless the header has
        /// exactly one value.
        /// </summary>
        private static string Header(HttpRequestMessage req, string key) => req.Headers.GetValues(key).Single();

        /// <summary>
        /// True when the stored bytes of an upload match its receipt, as a read-back through the
        /// resume probe would report it: the same size and the same SHA-256.
        /// </summary>
        public bool MatchesReadBack(string key, byte[] stored)
        {
            // A key with no receipt counts as a mismatch.
            if (!Receipts.TryGetValue(key, out var receipt)) return false;
            // Receipts are stored as plain objects, so each one is serialized and reparsed to read
            // its size and sha256 properties. GetProperty throws if either property is missing.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(receipt));
            return doc.RootElement.GetProperty("size").GetInt64() == stored.Length
                && doc.RootElement.GetProperty("sha256").GetString() == PrintPayloadHash.Of(stored);
        }
    }
}
