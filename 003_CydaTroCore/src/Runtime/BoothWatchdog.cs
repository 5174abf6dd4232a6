using System.Linq;

namespace CydaTro.Core.Runtime;

// ===========================================================================
// Autonome besturing: watchdog + beveiligde pc-herstart.
//
// De watchdog beoordeelt regelmatig de gezondheid van de booth en herstelt fouten
// zo automatisch mogelijk — nooit als het risico van een herstart groter is dan de
// fout. Een herstart onderbreekt geen betaalde sessie of printopdracht en wordt
// vastgelegd.
// ===========================================================================

/// <summary>
/// Watchdog die uit feiten bevindingen afleidt en pas na bevestiging een herstelstap
/// kiest, met exponentiële backoff en servicemodus bij te veel pogingen.
/// </summary>
public sealed class BoothWatchdog(int maxAttemptsPerWindow = 5, TimeSpan? window = null,
    TimeSpan? baseDelay = null, TimeSpan? heartbeatLease = null, TimeSpan? maxClockSkew = null,
    bool rebootAllowed = false)
{
    /// <summary>
    /// Clamped to at least 1, so a zero or negative value still allows one restart attempt before
    /// safe mode.
    /// </summary>
    public int MaxAttemptsPerWindow { get; } = Math.Max(1, maxAttemptsPerWindow);
    public TimeSpan Window { get; } = window ?? TimeSpan.FromMinutes(10);
    public TimeSpan BaseDelay { get; } = baseDelay ?? TimeSpan.FromSeconds(5);
    public bool RebootAllowed { get; } = false;
    /// <summary>Een cyclus wordt pas als herstellend op AppDown getoetst nadat zoveel
    /// achtereenvolgende cycli AppDown is gezien.</summary>
    public const int ConfirmCycles = 3;
    public TimeSpan MaxDelay { get; } = TimeSpan.FromMinutes(5);
    private readonly TimeSpan _heartbeatLease = heartbeatLease ?? TimeSpan.FromSeconds(60);
    private readonly TimeSpan _maxClockSkew = maxClockSkew ?? TimeSpan.FromMinutes(2);
    /// <summary>Aantal opeenvolgende cycli waarin het app-proces niet gezien werd. Een
    /// niet-gezien proces wordt pas na <see cref="ConfirmCycles"/> achter elkaar
    /// hersteld.</summary>
    private int _appDownCycles;
    private int _bridgeDownCycles;

    /// <summary>Pure bevindingen uit feiten; op zichzelf nooit "probleem dus herstart".</summary>
    public static IReadOnlyList<WatchdogFault> Inspect(WatchdogFacts facts,
        TimeSpan heartbeatLease, TimeSpan maxSkew)
    {
        var faults = new List<WatchdogFault>();
        if (!facts.BoothAppRunning) faults.Add(WatchdogFault.AppDown);
        if (!facts.BridgeServiceRunning) faults.Add(WatchdogFault.BridgeDown);
        // A missing heartbeat counts as stale. An age exactly equal to the lease still counts as
        // fresh.
        if (facts.BridgeHeartbeatAge is null || facts.BridgeHeartbeatAge > heartbeatLease)
            faults.Add(WatchdogFault.BridgeHeartbeatStale);
        if (!facts.HealthEndpointOk) faults.Add(WatchdogFault.HealthEndpointDown);
        if (!facts.ConfigValid) faults.Add(WatchdogFault.ConfigInvalid);
        if (!facts.ConfigInSync) faults.Add(WatchdogFault.ConfigOutOfSync);
        // Unknown (null) availability is reported like unavailable.
        if (facts.CameraAdapterAvailable != true) faults.Add(WatchdogFault.CameraAdapterUnknown);
        if (facts.PrinterRequired && facts.PrinterAdapterAvailable != true)
            faults.Add(WatchdogFault.PrinterAdapterUnknown);
        // Only checked while the app runs, so a down app does not also report a stale renderer.
        if (facts.OnlineEdition && facts.BoothAppRunning
            && (facts.RendererBeatAge is null || facts.RendererBeatAge > RendererStaleAfter))
            faults.Add(WatchdogFault.RendererStale);
        if (!facts.UploadQueueRunning) faults.Add(WatchdogFault.UploadQueueDown);
        // Duration() makes the skew absolute, so a clock running ahead or behind both count.
        if (facts.ClockSkew.Duration() > maxSkew) faults.Add(WatchdogFault.ClockSkew);
        if (!facts.VersionSupported) faults.Add(WatchdogFault.VersionUnsupported);
        return faults;
    }

    /// <summary>
    /// Watchdog-evaluatie met de volledige risicoafwegingsregels. `now` injecteert de
    /// tijd.
    /// </summary>
    public WatchdogVerdict Evaluate(DateTimeOffset now, WatchdogFacts facts)
    {
        // Pruning first means only attempts inside Window feed the backoff and safe-mode count.
        Prune(now);
        var faults = Inspect(facts, _heartbeatLease, _maxClockSkew).ToList();
        // Counters move on every evaluation, including status-only ones. One cycle where the
        // process is seen resets it to zero.
        _appDownCycles = facts.BoothAppRunning ? 0 : _appDownCycles + 1;
        _bridgeDownCycles = facts.BridgeServiceRunning ? 0 : _bridgeDownCycles + 1;
        var confirmedAppDown = _appDownCycles >= ConfirmCycles;
        var confirmedBridgeDown = _bridgeDownCycles >= ConfirmCycles;
        // Confirmation faults are added after Inspect, so a confirmed crash always keeps the list
        // non-empty.
        if (confirmedAppDown) faults.Add(WatchdogFault.ConfirmedAppCrash);
        if (confirmedBridgeDown) faults.Add(WatchdogFault.ConfirmedBridgeStopped);
        var context = Context(facts);

        // Alleen status melden, geen herstel.
        WatchdogVerdict StatusOnly(string why) => new(false, faults,
            RecoveryStep.None, TimeSpan.Zero,
            $"{why} Fouten: {string.Join(", ", faults)}. {context}", BlockPayments: true);

        // Only a cycle with no fault at all clears the attempts. A lingering fault such as
        // ClockSkew keeps the backoff growing.
        if (faults.Count == 0)
        {
            _attempts.Clear();
            return new WatchdogVerdict(true, faults, RecoveryStep.None, TimeSpan.Zero,
                "De booth is gezond.", BlockPayments: false);
        }

        // These guards return before an attempt is recorded, so blocked cycles never use up the
        // attempt budget.
        if (facts.MaintenanceLock)
            return StatusOnly("Onderhoudsslot actief: de watchdog grijpt niet in.");
        if (facts.InStartupGrace)
            return StatusOnly("Opstartfase: alleen status, geen herstel.");
        // Een actieve betaalde sessie, printopdracht, lokale betaling of lopende
        // mediaopslag wordt niet onderbroken, tenzij de bridge bevestigd gestopt is.
        if (facts.ActivityBusy && facts.BoothAppRunning && !confirmedBridgeDown)
            return StatusOnly("Sessie/opname/afdruk/betaling loopt: geen herstel.");

        // Past this point the busy guard no longer applies: the app is not running or the bridge
        // is confirmed down.
        RecoveryStep step;
        // If both are confirmed down, the app is restarted first and the bridge waits for a later
        // cycle.
        if (confirmedAppDown)
        {
            // Refusing here also records no attempt.
            if (!facts.AppStartTaskValid)
                return StatusOnly("App is weg maar er is geen geldige starttaak: niet herstarten.");
            step = RecoveryStep.RestartBoothApp;
        }
        else if (confirmedBridgeDown)
        {
            step = RecoveryStep.RestartBridge;
        }
        else
            return StatusOnly((!facts.BoothAppRunning
                    ? $"App-proces niet gezien ({_appDownCycles}/{ConfirmCycles} cycli)."
                    : !facts.BridgeServiceRunning
                        ? $"Bridge-service niet actief ({_bridgeDownCycles}/{ConfirmCycles} cycli)."
                        : "Onbekende of verlopen status.")
                + " Alleen status, geen herstart.");

        // An attempt is recorded only when a restart step is actually chosen.
        _attempts.Add(now);
        var attempts = _attempts.Count;
        // Te vaak hersteld: servicemodus — foutlaag blijft, geen pc-herstart.
        if (attempts > MaxAttemptsPerWindow)
        {
            // The attempt stays recorded, so safe mode repeats until old attempts leave Window or
            // Recovered is called. With the defaults, the sixth attempt within 10 minutes lands
            // here.
            return new WatchdogVerdict(false, faults, RecoveryStep.SafeMode, TimeSpan.Zero,
                $"Te vaak hersteld ({attempts} keer): servicemodus, foutlaag blijft, geen pc-herstart. {context}",
                BlockPayments: true);
        }

        // Exponentiële backoff: j = min(j_cap, j_basis * 2^(poging-1))
        var delay = Math.Min(MaxDelay.TotalSeconds, BaseDelay.TotalSeconds * Math.Pow(2, attempts - 1));
        // Defaults: attempts 1 to 5 wait 5, 10, 20, 40 and 80 seconds. The 300-second cap only
        // matters when more attempts are allowed.
        return new WatchdogVerdict(false, faults, step, TimeSpan.FromSeconds(delay),
            $"Herstelstap {step} na {delay:0} seconden (poging {attempts}). Fouten: {string.Join(", ", faults)}. {context}",
            BlockPayments: true);
    }

    private static string Context(WatchdogFacts f) =>
        $"statusleeftijd={(f.AppStatusAge is { } a ? $"{a.TotalSeconds:0}s" : "geen")}, " +
        $"activeSession={f.ActivePaidSession}, activePrint={f.ActivePrintJob}, busy={f.ActivityBusy}";

    /// <summary>Na geslaagde herstart en bewijs van gezondheid wordt de foutlaag gewist.</summary>
    public void Recovered()
    {
        // After this, a missing process again needs ConfirmCycles cycles before any restart.
        _attempts.Clear();
        _appDownCycles = 0;
        _bridgeDownCycles = 0;
    }

    public RebootRecord? LastReboot { get; private set; }

    public void RecordReboot(RebootRecord record) => LastReboot = record;

    /// <summary>
    /// This can include expired attempts until the next Evaluate prunes them.
    /// </summary>
    public int AttemptsInWindow => _attempts.Count;

    public static readonly TimeSpan RendererStaleAfter = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan BusyDeferMax = TimeSpan.FromMinutes(3);
    private readonly List<DateTimeOffset> _attempts = new();

    /// <summary>
    /// An attempt exactly Window old is kept, because the comparison is strictly greater.
    /// </summary>
    private void Prune(DateTimeOffset now) =>
        _attempts.RemoveAll(moment => now - moment > Window);
}
