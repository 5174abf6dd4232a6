namespace CydaTro.Core.Payments;

/// <summary>
/// Pure availability gate. Inputs are normalized by the app; this gate returns a non-owning verdict
/// only (no methods/states/reservations).
///
/// Paid starts require a hard disable path (USB terminal receipt, controller acknowledgement, or a
/// proven inhibit with a matching connection), a passed recheck, an active payment config and no
/// blocking facts. Without a disable path on a connected line the verdict is PulseOnly.
/// </summary>
public static class PaymentAvailabilityGate
{
    /// <summary>Maximum heartbeat age before payments are blocked; 60 s.</summary>
    public static readonly TimeSpan HeartbeatLease = TimeSpan.FromSeconds(60);

    public static PaymentAvailabilityVerdict Evaluate(PaymentAvailabilityFacts facts)
    {
        // Each blocking fact adds its own code in this fixed order, so several reasons can be
        // reported together.
        var blocks = new List<string>();
        if (facts.AdminBlocked) blocks.Add("admin_blocked");
        if (facts.WatchdogBlockPayments) blocks.Add("watchdog_block");
        if (facts.MaintenanceMode || facts.BoothHealth == PaymentBoothHealth.Maintenance) blocks.Add("maintenance");
        if (facts.OfflineUnsafe || facts.BoothHealth == PaymentBoothHealth.Offline) blocks.Add("offline_unsafe");
        if (facts.BoothHealth == PaymentBoothHealth.Error) blocks.Add("booth_error");
        if (facts.BoothHealth == PaymentBoothHealth.Degraded) blocks.Add("booth_degraded");
        if (facts.BoothHealth == PaymentBoothHealth.Unknown) blocks.Add("booth_unknown");
        if (facts.Camera != PaymentComponentState.Available) blocks.Add("camera");
        if (facts.PrintRequired && facts.Printer != PaymentComponentState.Available) blocks.Add("printer");
        if (facts.BridgeRequired && !facts.BridgeOnline) blocks.Add("bridge_offline");
        if (facts.Storage != PaymentComponentState.Available) blocks.Add("storage");
        // Mismatch gets its own reason; every other non-Ok agreement is reported as unconfirmed.
        if (facts.Config == PaymentConfigAgreement.Mismatch) blocks.Add("config_mismatch");
        else if (facts.Config != PaymentConfigAgreement.Ok) blocks.Add("config_unconfirmed");
        if (!facts.PaymentConfigProductionActive) blocks.Add("payment_config");
        if (facts.CriticalErrors > 0) blocks.Add("critical_error");
        // A missing heartbeat age counts as stale; an age of exactly 60 s still passes because the
        // test is strictly greater.
        if (facts.HeartbeatAge is not { } hb || hb > HeartbeatLease) blocks.Add("heartbeat_stale");
        if (!facts.SoftwareVersionAllowed) blocks.Add("software_version");
        if (facts.TestMode) blocks.Add("test_mode");
        // Dependency codes are appended once each, also when they equal a built-in code already
        // listed.
        foreach (var dep in facts.DependencyBlocks)
            if (!blocks.Contains(dep)) blocks.Add(dep);

        // Hard inhibit state machine (no false-safe).
        var connected = facts.Connection is PaymentConnection.Untested or PaymentConnection.Connected
            or PaymentConnection.Error or PaymentConnection.Stale;
        var hardGatePresent = facts.InhibitCapability switch
        {
            PaymentInhibitCapability.ProviderCommand
                => facts.Connection < PaymentConnection.Untested,
            PaymentInhibitCapability.RelayInhibit
                => facts.Connection is PaymentConnection.Untested or PaymentConnection.Connected
                    or PaymentConnection.Error or PaymentConnection.Stale,
            PaymentInhibitCapability.MdbControlled => connected,
            _ => false,
        };
        // A USB terminal receipt, the connected controller's disable acknowledgement, or a proven
        // inhibit backed by a hard gate suffices; otherwise purchases stay off.
        var controllerAcked = connected && facts.ControllerInhibitAcknowledged;
        // Any one of the three disable paths suffices; an inhibit proof alone counts only when the
        // capability and connection give a hard gate.
        if (facts.UsbTerminalReceipt || controllerAcked || (facts.InhibitProven && hardGatePresent))
        {
            // hard gate present — no insertion needed
        }
        else
        {
            // Inserted at index 0 so the missing disable path leads the reasons; on a connected
            // line this code turns the whole verdict into PulseOnly, any other connection state
            // gets inhibit_unproven.
            blocks.Insert(0, connected && facts.Connection != PaymentConnection.Relay
                ? "pulse_only_no_disable" : "inhibit_unproven");   // relay-only is not pulse_only_no_disable
        }
        // Captured before recheck_required is added, so a verdict of RecheckRequired means the
        // pending recheck is the only block; a single admin_blocked plus a failed recheck stays
        // Unavailable.
        var cleared = blocks.Count == 0;
        // The recheck is demanded only once every other block has cleared, so it never hides a
        // more specific reason.
        if (cleared && !facts.RecheckAfterRecoveryPassed) blocks.Add("recheck_required");

        // PulseOnly is a purchases-off safety state.
        var variant = blocks.Contains("pulse_only_no_disable", StringComparer.Ordinal)
            ? PaymentAvailabilityState.PulseOnly
            : blocks.Count == 0 ? PaymentAvailabilityState.Startable
            : cleared ? PaymentAvailabilityState.RecheckRequired
            : PaymentAvailabilityState.Unavailable;
        // Every allowance below also requires a Startable verdict.
        var qrStartable = variant == PaymentAvailabilityState.Startable;
        return new PaymentAvailabilityVerdict(
            variant,
            AllowPaymentIntent: qrStartable && !facts.UsbTerminalReceipt,
            AllowQrPresentation: qrStartable && facts.Connection == PaymentConnection.Qr,
            AllowTerminalActive: qrStartable && !facts.UsbTerminalReceipt,
            AllowPulseInput: qrStartable && connected,
            AllowSessionRelease: qrStartable,
            AllowCreditCreation: qrStartable,
            Blocks: blocks);
    }
}

/// <summary>
/// Fifteen continuous seconds after the last blocking fact clears; any new blocking fact resets.
/// </summary>
public sealed class PaymentReleaseHold
{
    public static readonly TimeSpan RecoveryHold = TimeSpan.FromSeconds(15);

    private DateTimeOffset? _eligibleSince;
    private bool _released;

    /// <summary>
    /// Returns true only after eligible calls span at least RecoveryHold from the first one, e.g.
    /// first eligible at 10:00:00 releases at 10:00:15; one ineligible call restarts the wait.
    /// </summary>
    public bool Update(bool eligible, DateTimeOffset now)
    {
        if (!eligible)
        {
            _eligibleSince = null;
            _released = false;
            return false;
        }
        // Keeps the first eligible timestamp, so repeated eligible calls do not push the release
        // later.
        _eligibleSince ??= now;
        // Once released it stays released while eligible, whatever time later calls pass.
        if (!_released && now - _eligibleSince.Value >= RecoveryHold)
            _released = true;
        return _released;
    }

    /// <summary>
    /// Same effect as an ineligible Update, without returning a verdict.
    /// </summary>
    public void Reset()
    {
        _eligibleSince = null;
        _released = false;
    }
}

/// <summary>Pure payment-maintenance overview rows for the Beheer Payments section.</summary>
public sealed record PaymentOverviewInput(
    bool Paid,
    bool TestMode,
    string Method,
    int PriceCents,
    string TerminalSerial,
    string BridgePort,
    string PaymentAdapter,
    bool QrOnly,
    string? Provider = null,
    string? Connection = null);

public static class PaymentOverview
{
    public static IReadOnlyList<string> Describe(PaymentOverviewInput p)
    {
        var rows = new List<string>();
        // Free booths get this single row and no provider details.
        if (!p.Paid)
        {
            rows.Add("Betaald fotograferen staat uit voor deze booth (gratis sessies).");
            return rows;
        }

        // Decimal division keeps the cents, e.g. 250 shows as 2.50, with the decimal separator of
        // the current culture.
        rows.Add($"Prijs per sessie: € {p.PriceCents / (decimal)100:0.00} · stand: {(p.TestMode ? "TEST (geen echt geld, nooit tegoed)" : "LIVE")}");
        // A null method falls back to qr and is lowercased so MethodLabel can match it; unmatched
        // values produce the closed-starts label.
        var m = (p.Method ?? "qr").Trim().ToLowerInvariant();
        rows.Add("Gekozen methode: " + MethodLabel(m) + (p.QrOnly ? " (alleen QR)" : ""));
        // Technical viability of the chosen provider (never implies runtime approval).
        var chosen = PaymentPlatformCatalog.Describe(p.Provider ?? "", p.Connection);
        rows.Add($"Gekozen provider (Beheer): {chosen.Label}{(string.IsNullOrWhiteSpace(p.Connection) ? "" : " · " + p.Connection)} — {PaymentPlatformCatalog.SupportLabel(chosen.Support)}: {chosen.Reason}");
        rows.Add("Alle providers uit Beheer en wat deze build heeft (instellen alleen in Beheer → Betalingen):");
        foreach (var (prov, label) in PaymentPlatformCatalog.Listed)
        {
            // chosen.Provider is lowercase like the Listed keys; an unset provider is "unknown"
            // and marks no row as chosen.
            if (prov == chosen.Provider)
            {
                rows.Add($"  • {label}: {PaymentPlatformCatalog.SupportLabel(chosen.Support)} (gekozen)");
                continue;
            }
            var route = PaymentPlatformCatalog.ServerRoutes.Contains(prov) ? "serverroute aanwezig" : "geen serverroute";
            // Nayax is the only provider shown with a local line.
            var local = prov == "nayax" ? "lokale lijn onbewezen" : "geen lokale adapter";
            rows.Add($"  • {label}: {route}, {local}");
        }
        rows.Add("QR (Mollie/Stripe): koppelen gebeurt via de beveiligde provider-aanmelding in Beheer; geen API-sleutels op deze booth. Een QR-account is niet via apparaatzoeken te koppelen.");
        var adapter = PaymentAdapterCatalog.Parse(p.PaymentAdapter);
        var hasTerminal = !string.IsNullOrWhiteSpace(p.TerminalSerial);
        rows.Add(hasTerminal
            ? $"Nayax: terminal {p.TerminalSerial} ingesteld{(string.IsNullOrWhiteSpace(p.BridgePort) ? ", geen lokale brugpoort" : ", brug op " + p.BridgePort)} — verbinding zie hieronder."
            : "Nayax: geen terminal ingesteld.");
        rows.Add(adapter == PaymentAdapterKind.PayterPulseBoard
            ? "Payter: ingesteld, maar NIET ondersteund in deze versie (geen geteste adapter) — betaalde starts via Payter blijven dicht."
            : "Payter: niet ingesteld. Ondersteuning ontbreekt in deze versie (geen geteste adapter).");
        if (adapter == PaymentAdapterKind.NayaxCi2PulseInhibit)
            rows.Add("Nayax CI2 pulse/inhibit: ingesteld, maar niet geïmplementeerd in deze versie.");
        rows.Add("Let op: een puls van de terminal is geen financieel bewijs; alleen een door de provider goedgekeurde transactie geeft één sessie vrij.");
        return rows;
    }

    private static string MethodLabel(string m) => m switch
    {
        "qr" => "QR-betaling",
        "terminal" => "Betaalterminal",
        "nayax" => "Betaalterminal (Nayax)",
        "payter" => "Betaalterminal (Payter)",
        "both" => "QR en betaalterminal",
        _ => $"onbekend ({m}) — betaalde starts blijven dicht",
    };
}

/// <summary>
/// One operator-visible payment provider entry. Support is TECHNICAL VIABILITY only and never
/// implies production readiness or runtime approval.
/// </summary>
public sealed record PaymentPlatformEntry(string Provider, string Label, PaymentPlatformSupport Support, string Reason);

/// <summary>Pure provider catalog for operator visibility.</summary>
public static class PaymentPlatformCatalog
{
    // One fixed sentence for every configured state: no account identity, credential or test
    // state is knowable on this booth.
    private const string Unknown = "Credentials/health/test zijn op deze booth onbekend; zie Beheer → Betalingen.";

    /// <summary>
    /// Technical viability for a provider/connection pair. No runtime approval.
    /// </summary>
    public static PaymentPlatformEntry Describe(string? provider, string? connection)
    {
        // Null, blank and case variants are normalised so that "", "unknown" and unlisted names
        // are told apart consistently.
        var p = (provider ?? "").Trim().ToLowerInvariant();
        var c = (connection ?? "").Trim().ToLowerInvariant();
        if (p is "" or "unknown")
            return new PaymentPlatformEntry("unknown", "Nog niet gekozen", PaymentPlatformSupport.Unconfigured,
                "Geen provider gekozen in Beheer.");

        const string ServerRouteMsg = "Servercallback bestaat; vrijgave alleen na door de provider goedgekeurde transactie. " + Unknown;
        const string ServerQrMsg = "QR via servercallback; betaling telt pas na providerbevestiging. " + Unknown;

        // A provider missing from Listed yields the default tuple, whose Label is null.
        var label = Listed.FirstOrDefault(l => l.Provider == p).Label;
        if (label == null)
            return new PaymentPlatformEntry(p, p, PaymentPlatformSupport.NotSupported,
                p == "cantaloupe" ? "Cantaloupe staat niet in de betaalconfiguratie; geen officieel protocol/model/kabel en geen adapter." : $"'{p}' is geen bekende provider; geen adapter.");
        // Checked after the provider lookup, so an unlisted provider is NotSupported whatever the
        // connection.
        if (c is "" or "unknown")
            return new PaymentPlatformEntry(p, label, PaymentPlatformSupport.Unconfigured, "Verbinding niet gekozen in Beheer.");

        // Mollie and Stripe accept only the QR connection.
        if (p is "mollie" or "stripe")
        {
            if (c != "qr")
                return new PaymentPlatformEntry(p, label, PaymentPlatformSupport.NotSupported, $"Verbinding '{c}' bestaat niet voor {label}; alleen QR.");
            return new PaymentPlatformEntry(p, label, PaymentPlatformSupport.ServerRouteExists, ServerQrMsg);
        }
        if (c == "api")
        {
            if (!ServerRoutes.Contains(p))
                return new PaymentPlatformEntry(p, label, PaymentPlatformSupport.NotSupported, $"Geen servercallback voor {label} in deze build.");
            return new PaymentPlatformEntry(p, label, PaymentPlatformSupport.ServerRouteExists, ServerRouteMsg);
        }
        // Transport-only: generic CTS/DSR line support remains separate from provider approval.
        if (p == "nayax" && c is "pulse" or "serial")
            return new PaymentPlatformEntry(p, label, PaymentPlatformSupport.LocalLineUnproven,
                "Alleen generieke seriële lijn (DSR/CTS) via de Nayax-brug; geen CI2-protocol, niet fysiek bewezen. Puls is geen financieel bewijs.");
        // Payter has no tested pulse-board adapter, so it is never reported as supported.
        if (p == "payter")
            return new PaymentPlatformEntry(p, label, PaymentPlatformSupport.NotSupported,
                "Payter pulse-board: geen geteste adapter; model, kabel en protocol ontbreken.");
        // Every listed provider and connection pair not matched above ends here as NotSupported.
        return new PaymentPlatformEntry(p, label, PaymentPlatformSupport.NotSupported,
            $"Geen lokale {c.ToUpperInvariant()}-adapter voor {label}; officieel protocol/model/kabel ontbreekt.");
    }

    /// <summary>
    /// The default arm also covers Unconfigured.
    /// </summary>
    public static string SupportLabel(PaymentPlatformSupport s) => s switch
    {
        PaymentPlatformSupport.ServerRouteExists => "serverroute aanwezig, configuratie onbekend",
        PaymentPlatformSupport.LocalLineUnproven => "lokale lijn, onbewezen",
        PaymentPlatformSupport.NotSupported => "niet ondersteund",
        _ => "niet ingesteld",
    };

    /// <summary>Operator-visible provider list in presentation order.</summary>
    public static readonly IReadOnlyList<(string Provider, string Label)> Listed = new[]
    {
        ("mollie", "Mollie (QR)"),
        ("stripe", "Stripe (QR)"),
        ("payter", "Payter"),
        ("nayax", "Nayax / Hyra"),
        ("sumup", "SumUp"),
        ("ccv", "CCV"),
        ("worldline", "Worldline"),
        ("adyen", "Adyen"),
        ("zettle", "Zettle by PayPal"),
        ("viva", "Viva.com"),
        ("nexi", "Nexi / Nets"),
        ("generic", "Overige terminal / eigen koppeling"),
    };

    /// <summary>Providers that have a server-callback route in this build (viability evidence only).</summary>
    public static readonly IReadOnlySet<string> ServerRoutes = new HashSet<string>
        { "mollie", "stripe", "payter", "nayax", "sumup" };
}

/// <summary>
/// Payter terminal host↔terminal frame (pure formatting only):
/// preamble, length, magic, header, payload, LRC.
/// </summary>
public static class PayterFrame
{
    public const byte ToTerminal = 0xCC;
    public const byte ApolloToHost = 0xAA;
    public const byte Magic = 0x3C;

    /// <summary>
    /// Preamble defaults to ToTerminal; pass ApolloToHost to build a frame for the other direction.
    /// </summary>
    public static byte[] Encode(byte header, ReadOnlySpan<byte> payload, byte preamble = ToTerminal)
    {
        // The length byte holds payload length plus 2, so 253 is the largest payload that fits in
        // a byte (253 + 2 = 255).
        if (payload.Length > 253) throw new ArgumentOutOfRangeException(nameof(payload));
        var frame = new byte[payload.Length + 5]; // preamble, length, magic, header, payload…, lrc
        frame[0] = preamble;
        frame[1] = (byte)(payload.Length + 2);
        frame[2] = Magic;
        frame[3] = header;
        payload.CopyTo(frame.AsSpan(4));
        // Covers every byte before the last; with preamble 0xCC, length 0x02, magic 0x3C, header
        // 0x01 and no payload the sum is 267, giving 0x0B.
        frame[^1] = Checksum(frame.AsSpan(0, frame.Length - 1));
        return frame;
    }

    /// <summary>
    /// LRC: the low byte of the sum of every byte that precedes the checksum
    /// (preamble, length, magic, header, payload).
    /// </summary>
    public static byte Checksum(ReadOnlySpan<byte> bytes)
    {
        var sum = 0;
        foreach (var b in bytes) sum += b;
        // Only the low byte is kept, so the sum may exceed 255 without affecting the result.
        return (byte)(sum & 0xFF);
    }
}
