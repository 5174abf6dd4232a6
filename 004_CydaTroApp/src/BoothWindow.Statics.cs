/*
 * Holds the booth window's shared static settings and small helpers: timing constants, two cloud
 * HTTP clients, a service-menu translation table, JSON payload readers, logical-tree searches, a
 * WMI service-state query and animation and pixel utilities. Two nested sinks turn cash-interface
 * events into bookings. Cash credits are appended to the cash book under an event-derived key.
 * Card payments are recorded as pending pulse-outbox entries and then sent. Most statics are set
 * once when the type is first used and are shared by every BoothWindow instance. The instance
 * helpers read window fields such as the camera service, guest phase and remote-command lifetime.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CydaTro.Infrastructure.Storage;
using CydaTro.Core.CashBook;
using CydaTro.Core.Payments;
using CydaTro.Core.Sessions;
using CydaTro.Infrastructure.Networking;

namespace CydaTro.App;

public partial class BoothWindow : Window, CydaTro.Core.Runtime.IRemoteCommandExecutor
{
    private static readonly TimeSpan ProtocolReadinessInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Captured once, in UTC, when the type's static fields are initialized, so every window
    /// instance sees the same start time.
    /// </summary>
    private static readonly DateTimeOffset s_appStartedAt = DateTimeOffset.UtcNow;

    /// <summary>ci2 detector pid → first-seen UTC time. Solely for the
    /// settling deadline: the topmost detector is always the newest process.</summary>
    private static readonly Dictionary<int, DateTime> s_ci2InstanceStarts = new();

    internal static readonly TimeSpan WebUiStateLease = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Win32 HWND_NOTOPMOST sentinel for the insert-after argument of SetWindowPos; HwndTopmost
    /// below is HWND_TOPMOST (-1).
    /// </summary>
    private static readonly nint HwndNoTopmost = new(-2);

    /// <summary>SetWindowPos flags: keep size, keep position, do not activate.</summary>
    private const uint SwpNosize = 0x0001, SwpNomove = 0x0002, SwpNoactivate = 0x0010;

    /// <summary>
    /// Color.FromRgb always sets alpha to 255, so these inks and BgA/BgB are fully opaque.
    /// </summary>
    private static readonly Color LogoInk = Color.FromRgb(0xff, 0x00, 0xff);
    private static readonly Color PhotoInk = Color.FromRgb(0xff, 0xff, 0x00);
    private static readonly Color StripInk = Color.FromRgb(0x00, 0xc8, 0x00);
    private static readonly Color StaleInk = Color.FromRgb(0x00, 0xff, 0xff);
    /// <summary>
    /// Records not_ready with the reason through SetVb, then clears _vbReady so it no longer holds
    /// an earlier value. It returns a NotReady status that carries only the reason, with both
    /// remaining fields null.
    /// </summary>
    private CydaTro.Core.Looks.GreenscreenPilotStatus VbNotReady(string reason)
    {
        SetVb("not_ready", reason);
        _vbReady = null;
        return new CydaTro.Core.Looks.GreenscreenPilotStatus(CydaTro.Core.Looks.GreenscreenPilotState.NotReady, reason, null, null);
    }
    private static readonly Color BgA = Color.FromRgb(0x1e, 0xe6, 0xe6);
    private static readonly Color BgB = Color.FromRgb(0x14, 0x28, 0xf0);
    private static readonly TimeSpan HidIntentTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The comparer makes host checks ignore letter case, so an upper-case variant of the single
    /// entry still matches.
    /// </summary>
    private static readonly HashSet<string> AllowedOnlineHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "app.kiosk-vendor.example"
    };
    private static readonly TimeSpan DslrRedetectAfter = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Concurrent and static, so several windows or threads can add and read entries without
    /// locking. Keys use the default ordinal, case-sensitive comparison.
    /// </summary>
    internal static readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyList<string>> RawBySha =
        new();

    private static readonly TimeSpan TestJobConfirmTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// One store shared by all windows, built with a null argument; CutOverrideStore below is built
    /// the same way.
    /// </summary>
    internal static readonly PendingPrinterSelectionStore PrinterSelectionStore = new(null);
    /// <summary>
    /// Array order is fixed; each option pairs a short key with a Dutch label.
    /// </summary>
    private static readonly (string Key, string Label)[] CutModeOptions =
    [
        ("off", "Niet snijden"),
        ("2inch", "2 inch cut (DNP/Citizen)"),
        ("split", "Split-papier (HiTi)")
    ];

    internal sealed record ListedCamera(string Name, bool Enabled);

    private sealed record Ci2ClassifyResult(string Summary, bool Settings, bool Osd, object Windows);

    /// <summary>
    /// The base address is resolved once during static initialization, so a later change in what
    /// CloudApiBase.Resolve returns does not reach this client.
    /// </summary>
    private static readonly HttpClient ScreenshotHttp = new() { BaseAddress = CloudApiBase.Resolve(), Timeout = TimeSpan.FromSeconds(20) };
    private static readonly TimeSpan RendererGrace = TimeSpan.FromSeconds(60);

    private static readonly TimeSpan RendererBaseBackoff = TimeSpan.FromSeconds(30);

    /// <summary>A renderer that has stayed healthy this long clears the crash streak.</summary>
    private static readonly TimeSpan RendererHealthyReset = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan AppRestartCooldown = TimeSpan.FromMinutes(30);

    internal static readonly PendingCutOverrideStore CutOverrideStore = new(null);

    /// <summary>TEST-ONLY (set by App.StartBoothSmoke): how long a screenshot hold keeps the
    /// menu open — screenshot automation shoots a live window.</summary>
    internal static int ServicePanelSmokeHoldSeconds { get; set; } = 65;

    /// <summary>
    /// A separate client so the service-PIN calls get a 6-second timeout instead of the screenshot
    /// client's 20 seconds.
    /// </summary>
    private static readonly HttpClient ServicePinHttp =
        new() { BaseAddress = CloudApiBase.Resolve(), Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>A review clip counts as lost only when no video.start event
    /// arrives within this time.</summary>
    private static readonly TimeSpan ReviewVideoStartTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Web defaults give camelCase property names, case-insensitive property matching and numbers
    /// read from quoted strings; one instance is reused for all calls.
    /// </summary>
    private static readonly JsonSerializerOptions VbJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Lazy defers the lookup until first use and, in its default mode, runs the factory at most
    /// once even under concurrent access.
    /// </summary>
    private static readonly Lazy<TimeZoneInfo> AmsterdamZone = new(() =>
    {
        // IANA id first, then the Windows id; for example, a host that only knows Windows ids
        // throws on the first and succeeds on the second.
        foreach (var id in new[] { "Europe/Amsterdam", "W. Europe Standard Time" })
        {
            // Both exception types are swallowed so a missing or corrupt zone falls through to the
            // next candidate rather than failing the caller.
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        // If neither id resolves, the machine's local zone is used, so times can silently shift on
        // a host without these zones.
        return TimeZoneInfo.Local;
    });

    private static readonly nint HwndTopmost = new(-1);

    /// <summary>
    /// The keys are the Dutch source strings, which is why "nl" is empty. The inner dictionaries
    /// compare case-sensitively, so "SYSTEEM" and "Systeem" are different keys.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ServiceTranslations =
        new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["nl"] = new Dictionary<string, string>(),
            ["en"] = new Dictionary<string, string>
            {
                ["Servicemenu"] = "Service menu",
                ["Sluiten"] = "Close",
                ["Status"] = "Status",
                ["SYSTEEM"] = "SYSTEM",
                ["NETWERK"] = "NETWORK",
                ["OPSLAG"] = "STORAGE",
                ["CAMERA"] = "CAMERA",
                ["PRINTER"] = "PRINTER",
                ["Actieve camera"] = "Active camera",
                ["Camera's opnieuw zoeken"] = "Detect cameras again",
                ["Testafdruk maken"] = "Print test page",
                ["NAYAX BETAALTERMINAL"] = "NAYAX PAYMENT TERMINAL",
                ["Verbinding testen"] = "Test connection",
                ["Brug resetten"] = "Reset bridge",
                ["Apparaten zoeken"] = "Detect devices",
                ["Verbinden"] = "Connect",
                ["Wachten op echte puls"] = "Wait for real pulse",
                ["CONFIGURATIE"] = "CONFIGURATION",
                ["ONDERHOUD"] = "MAINTENANCE",
                ["Systeeminformatie verversen"] = "Refresh system information",
                ["Terug naar photobooth"] = "Back to photo booth",
                ["App afsluiten"] = "Exit app"
            },
            ["de"] = new Dictionary<string, string>
            {
                ["Servicemenu"] = "Servicemenü",
                ["Sluiten"] = "Schließen",
                ["Status"] = "Status",
                ["SYSTEEM"] = "SYSTEM",
                ["NETWERK"] = "NETZWERK",
                ["OPSLAG"] = "SPEICHER",
                ["CAMERA"] = "KAMERA",
                ["PRINTER"] = "DRUCKER",
                ["Actieve camera"] = "Aktive Kamera",
                ["Camera's opnieuw zoeken"] = "Kameras erneut suchen",
                ["Testafdruk maken"] = "Testdruck erstellen",
                ["NAYAX BETAALTERMINAL"] = "NAYAX ZAHLUNGSTERMINAL",
                ["Verbinding testen"] = "Verbindung testen",
                ["Brug resetten"] = "Bridge zurücksetzen",
                ["Apparaten zoeken"] = "Geräte suchen",
                ["Verbinden"] = "Verbinden",
                ["Wachten op echte puls"] = "Auf echten Impuls warten",
                ["CONFIGURATIE"] = "KONFIGURATION",
                ["ONDERHOUD"] = "WARTUNG",
                ["Systeeminformatie verversen"] = "Systeminformationen aktualisieren",
                ["Terug naar photobooth"] = "Zurück zur Fotobox",
                ["App afsluiten"] = "App beenden"
            },
            ["fr"] = new Dictionary<string, string>
            {
                ["Servicemenu"] = "Menu de service",
                ["Sluiten"] = "Fermer",
                ["Status"] = "État",
                ["SYSTEEM"] = "SYSTÈME",
                ["NETWERK"] = "RÉSEAU",
                ["OPSLAG"] = "STOCKAGE",
                ["CAMERA"] = "APPAREIL PHOTO",
                ["PRINTER"] = "IMPRIMANTE",
                ["Actieve camera"] = "Appareil actif",
                ["Camera's opnieuw zoeken"] = "Rechercher les appareils",
                ["Testafdruk maken"] = "Imprimer une page test",
                ["NAYAX BETAALTERMINAL"] = "TERMINAL DE PAIEMENT NAYAX",
                ["Verbinding testen"] = "Tester la connexion",
                ["Brug resetten"] = "Réinitialiser le bridge",
                ["Apparaten zoeken"] = "Rechercher les appareils",
                ["Verbinden"] = "Connecter",
                ["Wachten op echte puls"] = "Attendre une impulsion réelle",
                ["CONFIGURATIE"] = "CONFIGURATION",
                ["ONDERHOUD"] = "MAINTENANCE",
                ["Systeeminformatie verversen"] = "Actualiser les informations système",
                ["Terug naar photobooth"] = "Retour au photobooth",
                ["App afsluiten"] = "Quitter l’application"
            }
        };

    /// <summary>
    /// Streams the file instead of loading it whole and returns 64 lowercase hex characters.
    /// File.OpenRead throws if the file is missing or locked.
    /// </summary>
    internal static string Sha256OfFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Returns null when the file is absent, otherwise the file's full text unchanged.
    /// </summary>
    internal static string? ReadCi2KeyState()
        => File.Exists(Ci2KeyStatePath) ? File.ReadAllText(Ci2KeyStatePath) : null;

    /// <summary>
    /// A blank source or an existing local path is returned as given. Anything else is resolved as
    /// a prepared asset under the remote-command lifetime token, and a null result falls back to
    /// the original string.
    /// </summary>
    private async Task<string> ResolveDesignSourceAsync(string source)
    {
        if (string.IsNullOrWhiteSpace(source) || File.Exists(source)) return source;

        return await ResolvePreparedDesignAssetAsync(source, _remoteCommandLifetime.Token) ?? source;
    }

    /// <summary>
    /// Interlocked makes each caller get a distinct value, even when calls race on several threads.
    /// </summary>
    private long NextServiceTestSequence() => Interlocked.Increment(ref _serviceTestSequence);

    private bool IsServicePanelOpen()
        => ServicePanel.Visibility == Visibility.Visible;

    /// <summary>
    /// Only a JSON true counts. A string "true", the number 1, false, a missing property or a
    /// non-object payload all give false.
    /// </summary>
    internal static bool IsFlagSet(JsonElement payload, string name)
        => payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Builds a template whose id doubles as its name, with a white background and one slot
    /// spanning 0 to 100 on both axes for photo 0. It is serialized with the guest catalog's JSON
    /// options, so the element uses that catalog's property naming.
    /// </summary>
    internal static JsonElement SingleSlotTemplate(string id, int width, int height)
        => JsonSerializer.SerializeToElement(new DeviceExperienceTemplate
        {
            Id = id,
            Name = id,
            Width = width,
            Height = height,
            Background = "#ffffff",
            Slots = [new DeviceExperienceTemplateSlot { X = 0, Y = 0, Width = 100, Height = 100, Photo = 0 }]
        }, NativeGuestCatalog.Json);

    /// <summary>
    /// Returns null for a non-object payload, a missing property or a non-string value such as a
    /// number or JSON null; ReadArgumentString below applies the same rules.
    /// </summary>
    private static string? ReadPayloadString(string n, JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty(n, out var element)
            || element.ValueKind != JsonValueKind.String) return null;
        return element.GetString();
    }
    private static string? ReadArgumentString(string n, JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty(n, out var element)
            || element.ValueKind != JsonValueKind.String) return null;
        return element.GetString();
    }
    private void RefreshToolRegistryWithRestart()
    {
        RefreshToolRegistry(true);
    }

    // Walks a subtree for the border carrying a given Tag — how a test finds
    // "the book" regardless of Strip's internal preview tree.
    private static Border? FindTaggedBorder(DependencyObject node, string? tag)
    {
        // A null tag never matches, because the pattern only binds a non-null string and that
        // string cannot equal null.
        if (node is Border border && border.Tag is string value && value == tag) return border;
        // Depth-first in pre-order over the logical tree, so the first match in document order
        // wins. Elements that exist only in the visual tree, such as template parts, are never
        // reached.
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject d && FindTaggedBorder(d, tag) is { } found) return found;
        }
        return null;
    }

    internal static string? ServiceState(string name)
    {
        try
        {
            // Escapes backslash first, then the single quote, for the WQL string literal; for
            // example a'b becomes a\'b. A null name queries for the empty name.
            var escaped = (name ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT State FROM Win32_Service WHERE Name = '{escaped}'");
            // Returns the State of the first matching row and disposes that object. "NotInstalled"
            // means the query ran and found no rows, while null means any exception occurred.
            foreach (System.Management.ManagementObject service in searcher.Get())
            {
                using (service) return Convert.ToString(service["State"]);
            }
            return "NotInstalled";
        }
        catch
        {
            return null;
        }
    }

    internal bool ShouldRestartForNativeDesignUpdates()
    {
        return RestartsForNativeDesignUpdates;
    }

    private Task DispatchVbAsync(Action action)
    {
        // The delegate is read once into a local, so a concurrent reset cannot swap it between the
        // null check and the call.
        var dispatch = _vbSmokeDispatch;
        // Without a smoke delegate, work is queued at Background priority, which runs after input
        // and render work already queued on the dispatcher.
        return dispatch is null
            ? Dispatcher.InvokeAsync(action, DispatcherPriority.Background).Task
            : dispatch(action);
    }

    // WindowsCameraService.FrameGeneration (per device session, not per connect)
    // separates an old callback; the preview context's config, session, phase and
    // shot prove the frame still describes the page that asked for it.
    private void ShowVbPreviewFrame(VbPreviewContext context, BitmapSource bitmap)
    {
        // If any check fails, the frame is dropped silently. Only frames that pass are shown and
        // counted in _vbLiveFrames.
        if (_suppressCameraPreview
            || context.CameraGeneration != _cameraService.FrameGeneration
            || !ReferenceEquals(context, _vbPreviewContext)
            || !ReferenceEquals(context.Config, _config)
            || !ReferenceEquals(context.Session, _vbSession)
            || context.Phase != _guestPhase
            || context.Shot != _vbPreviewShot
            || !VbLiveActive)
        {
            return;
        }

        // The current filter is applied to every frame, so a filter change takes effect on the
        // next accepted frame.
        CameraPreviewImage.Source = FilterBitmap(bitmap, SelectedPhotoFilter);
        CameraPreviewPlaceholder.Visibility = Visibility.Collapsed;
        _vbLiveFrames++;
    }

    private void RecordVbLiveError(Exception e)
    {
        // With no cover session, the error is discarded. Only the exception's type name is kept,
        // prefixed with "live: ".
        _vbCoverSession?.Snapshot.Segmenter.RecordError("live: " + e.GetType().Name);
    }

    /// <summary>
    /// Copies the single pixel at (8, 8) into a 4-byte buffer with a 4-byte stride, so the bitmap
    /// must be at least 9×9. The byte order follows the bitmap's own pixel format.
    /// </summary>
    internal static byte[] SamplePixel(BitmapSource bitmap)
    {
        var pixel = new byte[4];
        bitmap.CopyPixels(new Int32Rect(8, 8, 1, 1), pixel, 4, 0);
        return pixel;
    }

    /// <summary>
    /// Only the reason varies; the first argument is false and every other positional value is
    /// fixed.
    /// </summary>
    internal static TicketReply FailedTicket(string reason)
        => new(false, reason, true, 1, 1, 1, false);

    /// <summary>
    /// Each At is a fraction from 0 to 1 of the duration. For example, EasedKeyFrames(400, (0,0),
    /// (0.5,1), (1,0)) reaches 1 at 200 ms and returns to 0 at 400 ms, and every segment uses the
    /// same spline.
    /// </summary>
    internal static DoubleAnimationUsingKeyFrames EasedKeyFrames(int ms, params (double At, double Value)[] keys)
    {
        var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(ms) };
        foreach (var (at, value) in keys)
        {
            animation.KeyFrames.Add(new SplineDoubleKeyFrame(value, KeyTime.FromPercent(at), new KeySpline(0.25, 0.1, 0.25, 1)));
        }
        return animation;
    }

    private static T? FindDescendant<T>(DependencyObject node, string? tag) where T : DependencyObject
    {
        // A null tag matches the first node of type T, the root included. Otherwise the node must
        // also be a FrameworkElement whose string Tag equals the tag.
        if (node is T t && (tag == null || (node is FrameworkElement fe && fe.Tag is string value && value == tag))) return t;
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject d && FindDescendant<T>(d, tag) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// The store factory and booth id are called on each grant, not at construction, so each grant
    /// uses the current values.
    /// </summary>
    private sealed class CashBookCreditSink : ICashCreditSink
    {
        private readonly Func<Task<CashBookStore>> _store;
        private readonly Func<string> _boothId;

        public CashBookCreditSink(Func<Task<CashBookStore>> store, Func<string> boothId)
        {
            _store = store;
            _boothId = boothId;
        }

        public async Task<bool> GrantAsync(CashInputEvent e, CancellationToken ct)
        {
            var booth = _boothId();
            // Without a booth id nothing is written and the grant reports failure.
            if (string.IsNullOrEmpty(booth)) return false;

            // The entry key is derived from the event id, so replaying the same event is seen as a
            // duplicate instead of a second credit.
            var result = await (await _store()).AppendAsync(
                new CashEntryRequest("ci2:" + e.Id, CashEntryKind.Credit, e.AmountCents, "EUR", booth, null,
                    "cash_interface2", "CI2 " + e.Raw, null),
                ct,
                null);
            // A duplicate counts as success, so a retried event is still reported as granted.
            return result.Ok || result.Duplicate;
        }
    }

    private sealed class OutboxCardSink : ICi2CardSink
    {
        private readonly BoothWindow _window;
        private readonly LocalDeviceConfig _owner;

        public OutboxCardSink(BoothWindow window, LocalDeviceConfig owner)
        {
            _window = window;
            _owner = owner;
        }

        public Task<bool> GrantCardAsync(Ci2CardPayment payment, CancellationToken ct)
        {
            // The session is derived from the first event id, so the payment must carry at least
            // one event id.
            var session = "ci2:" + payment.EventIds[0];
            var entry = new NayaxPulseOutboxEntry
            {
                Key = NayaxPulseOutbox.KeyOf(session, payment.FirstSeq),
                BridgeSession = session,
                Sequence = payment.FirstSeq,
                DurationMs = 0,
                Signal = null,
                AmountCents = (int)Math.Min(int.MaxValue, payment.AmountCents),
                ObservedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Source = "ci2",
                OwnerTenant = _owner.OwnerTenantId,
                OwnerDevice = _owner.OwnerDeviceId,
                OwnerEnrollment = _owner.OwnerEnrollmentId,
                ConfigHash = _owner.ConfigFingerprint
            };

            // An existing entry with the same key is reused as-is and not recorded again. A new
            // entry must be recorded as Pending before anything is sent, or the grant fails.
            var existing = _window.PulseOutbox().Get(entry.Key);
            if (existing is null && !_window.PulseOutbox().Record(entry, NayaxPulseOutboxState.Pending, null))
            {
                return Task.FromResult(false);
            }

            // The outbox loop is started before sending. The send task is not awaited, so true
            // here means the entry is recorded, not that it was delivered.
            _window.EnsureNayaxOutboxLoop();
            _window.SendNayaxPulseAsync(existing ?? entry, true, false);
            return Task.FromResult(true);
        }
    }

    private sealed class ChoiceSmokeTouch : TouchDevice
    {
        /// <summary>
        /// Fixed device id 9876. Every query reports one Up point at (1, 1) inside a 2×2 rectangle,
        /// whatever element it is asked relative to.
        /// </summary>
        internal ChoiceSmokeTouch() : base(9876)
        {
        }

        public override TouchPoint GetTouchPoint(IInputElement relativeTo)
            => new(this, new Point(1, 1), new Rect(0, 0, 2, 2), TouchAction.Up);

        public override TouchPointCollection GetIntermediateTouchPoints(IInputElement relativeTo)
            => new() { GetTouchPoint(relativeTo) };
    }

    internal readonly partial record struct Ci2WinObservation(
        long Handle,
        int Pid,
        string ClassName,
        bool Visible,
        Ci2WindowKind Kind,
        int Width,
        int Height);
}
