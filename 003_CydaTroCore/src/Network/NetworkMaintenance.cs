namespace CydaTro.Core.Network;

/// <summary>
/// Windows-netwerk tijdens maintenance: adapters + WiFi-connectie via de WiFi-backend en de
/// online/captive-probe.
///
/// - Gedeeld eigenaarschap via `Func&lt;(bool ok, string? reason)&gt; enterMaintenance` / `Action exit`.
/// - Read-only status (`SnapshotAsync`) en scan lopen zonder onderhoud; alle mutaties gaan via
///   `InMaintenanceAsync`, dat de booth pauzeert en daarna weer vrijgeeft.
/// - Elke wlanapi-aanroep heeft een harde timeout. Blijft een mutatie na de timeout hangen, dan
///   starten we geen tweede mutatie ernaast; de booth blijft in onderhoud tot die klaar is.
/// - Vertraging is een constructorargument, zodat tests de tijd kunnen sturen.
/// </summary>
public sealed class NetworkMaintenance
{
    /// <summary>Harde limiet per wlanapi-aanroep.</summary>
    public static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(12);

    /// <summary>Hoe lang na een connect-request op associatie gewacht wordt.</summary>
    public static readonly TimeSpan ConnectSettle = TimeSpan.FromSeconds(20);

    /// <summary>Windows-instelling voor locatietoegang.</summary>
    public const string LocationSettingsUri = "ms-settings:privacy-location";

    private readonly IWifiBackend _wifi;
    private readonly INetworkProbe _probe;
    private readonly Func<(bool ok, string? reason)> _enterMaintenance;
    private readonly Action _exitMaintenance;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Laatst gestarte mutatie. Zolang die niet klaar is, wordt het onderhoud niet verlaten.
    /// </summary>
    private volatile Task? _pendingMutation;

    /// <summary>Laatste scanresultaat.</summary>
    public IReadOnlyList<WifiNetworkInfo> Networks { get; private set; } =
        Array.Empty<WifiNetworkInfo>();

    public NetworkMaintenance(
        IWifiBackend wifi, INetworkProbe probe,
        Func<(bool ok, string? reason)> enterMaintenance,
        Action exitMaintenance,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _wifi = wifi;
        _probe = probe;
        _enterMaintenance = enterMaintenance;
        _exitMaintenance = exitMaintenance;
        // Without an injected delay, real Task.Delay is used.
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// Read-only peiling. Blokkeert nooit hard: elk deel mislukt naar een reden
    /// i.p.v. een blokkerende Windows-aanroep die de maintenance-UI bevriest.
    /// </summary>
    public async Task<NetworkSnapshot> SnapshotAsync(CancellationToken cancellationToken)
    {
        bool wifiPresent = false;
        WifiLink? link = null;
        string? problem = null;
        IReadOnlyList<AdapterInfo> adapters = Array.Empty<AdapterInfo>();

        // Eerst de adapters (IP/gateway), dan Wi-Fi; elke mislukking wordt een reden.
        try
        {
            // All exceptions are caught here and in the Wi-Fi step, including caller cancellation.
            // They become the problem text instead of ending the snapshot.
            adapters = await Bounded(() => _probe.Adapters(), cancellationToken);
        }
        catch (Exception ex)
        {
            // On failure the adapters list stays empty, so local is false and the internet probe
            // is skipped.
            problem = Describe(ex);
        }

        try
        {
            wifiPresent = await Bounded(() => _wifi.AdapterPresent(), cancellationToken);
            if (wifiPresent) link = await Bounded(() => _wifi.Current(), cancellationToken);
        }
        catch (Exception ex)
        {
            // Een eerdere adapterfout gaat voor.
            problem ??= Describe(ex);
        }

        // Internet wordt alleen gepeild als er een lokale link met IP en gateway is. De timeout
        // houdt een hangende peiling binnen OperationTimeout.
        bool local = adapters.Any(a => a.Up && a.Ip is not null && a.Gateway is not null);
        var internet = InternetState.Unknown;
        if (local)
        {
            try
            {
                // The timeout surfaces as TimeoutException. An OperationCanceledException the
                // probe raises itself, while ct is not cancelled, also counts as Unreachable. Real
                // caller cancellation propagates.
                internet = await _probe.InternetAsync(cancellationToken)
                    .WaitAsync(OperationTimeout, cancellationToken);
            }
            catch (TimeoutException)
            {
                internet = InternetState.Unreachable;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                internet = InternetState.Unreachable;
            }
        }

        // A reason taken from an exception takes precedence over the layered diagnosis.
        problem ??= Classify(wifiPresent, link, adapters, local, internet);
        return new NetworkSnapshot(wifiPresent, link, adapters, local, internet, problem);
    }

    /// <summary>
    /// Eén diagnose voor de hele dekking, afhankelijk van welke laag faalt. Pure functie.
    /// </summary>
    public static string? Classify(
        bool wifiPresent,
        WifiLink? link,
        IReadOnlyList<AdapterInfo> adapters,
        bool local,
        InternetState internet)
    {
        // Kind is compared ordinally, so only the exact lowercase "ethernet" matches.
        bool ethernet = adapters.Any(a => a.Up && a.Kind == "ethernet");

        if (!wifiPresent && !ethernet)
            return "Geen netwerkadapter gevonden. Sluit een kabel aan of controleer de WiFi-adapter.";

        if (!local)
        {
            // Reached with Wi-Fi absent only if an Ethernet adapter is up, since the check above
            // returned otherwise. Either way a link exists without IP or gateway.
            if (!wifiPresent || link is not null)
                return "Verbonden met een adapter, maar geen IP-adres of gateway (DHCP). "
                    + "Probeer opnieuw.";
            return "Niet verbonden. Kies een netwerk of sluit een kabel aan.";
        }

        // Any state not listed, including Unknown, counts as no problem.
        return internet switch
        {
            InternetState.DnsFailed =>
                "Lokaal netwerk werkt, maar namen worden niet opgezocht (DNS).",
            InternetState.Unreachable =>
                "Lokaal netwerk werkt, maar er is geen internet. Mogelijk een inlogpagina of geblokkeerd netwerk.",
            InternetState.CloudUnreachable =>
                "Internet werkt, maar TORRINIA-cloud is niet bereikbaar.",
            InternetState.CaptivePortal =>
                "Dit netwerk vraagt eerst een inlogpagina (captive portal); er is nog geen internet.",
            _ => null
        };
    }

    /// <summary>Read-only scan.</summary>
    public async Task<NetworkOpResult> ScanAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (!await Bounded(() => _wifi.AdapterPresent(), cancellationToken))
                return new NetworkOpResult(false, "Geen WiFi-adapter gevonden.");

            await Bounded(() => { _wifi.Rescan(); return true; }, cancellationToken);
            // The scan list is read after a fixed 3 s pause following Rescan. The pause goes
            // through _delay, so tests can shorten it.
            await _delay(TimeSpan.FromSeconds(3), cancellationToken);

            var networks = await Bounded(() => _wifi.Scan(), cancellationToken);
            // Replaced only on success. After a failure the previous list stays.
            Networks = networks;
            return new NetworkOpResult(true,
                networks.Count == 0
                    ? "Geen netwerken gevonden. Staat locatietoegang voor apps aan en is er een netwerk in de buurt? Probeer opnieuw."
                    : $"{networks.Count} netwerk(en) gevonden.");
        }
        catch (Exception ex)
        {
            return new NetworkOpResult(false, Describe(ex));
        }
    }

    /// <summary>
    /// Verbinden met opgeslagen profiel, of met wachtwoord, of met alleen SSID als het netwerk open is.
    /// Werkt per <see cref="WifiNetworkInfo.InterfaceId"/>.
    /// </summary>
    public Task<NetworkOpResult> ConnectAsync(
        WifiNetworkInfo network, string? password, bool useSavedProfile, CancellationToken ct)
    {
        if (network.InterfaceId == Guid.Empty || string.IsNullOrWhiteSpace(network.Ssid)
            || network.Ssid.Length > 32)
        {
            return Task.FromResult(new NetworkOpResult(
                false, "Kies een geldig netwerk (verborgen netwerken worden niet ondersteund)."));
        }

        // A saved profile is used when explicitly requested, or when no password was typed. A
        // typed password overrides the profile unless useSavedProfile is set.
        bool profile = network.HasSavedProfile && (useSavedProfile || string.IsNullOrEmpty(password));
        if (useSavedProfile && !network.HasSavedProfile)
        {
            return Task.FromResult(
                new NetworkOpResult(false, "Voor dit netwerk is geen opgeslagen profiel."));
        }

        // With a saved profile, unsupported security is allowed. RetryAsync depends on this
        // because it passes WifiSecurity.Unsupported.
        if (!profile && network.Kind == WifiSecurity.Unsupported)
        {
            return Task.FromResult(new NetworkOpResult(false,
                $"Beveiliging {network.Security} wordt niet ondersteund (alleen open, WPA2-Personal en WPA3-Personal). "
                + "Gebruik een opgeslagen Windows-profiel of een kabel."));
        }

        // Matches the WPA-Personal passphrase length range of 8 to 63 characters. Open networks
        // and profile connects skip this check.
        if (!profile && network.Kind != WifiSecurity.Open && (password is null
            || password.Length is < 8 or > 63))
        {
            return Task.FromResult(
                new NetworkOpResult(false, "Wachtwoord moet 8 tot 63 tekens zijn."));
        }

        var request = new WifiConnectRequest(network.InterfaceId, network.Ssid,
            profile ? network.ProfileName : null,
            profile || network.Kind == WifiSecurity.Open ? null : password, network.Kind,
            UseSavedProfile: profile);
        // Checked after building the request because a network may report a saved profile but
        // carry no name.
        if (profile && string.IsNullOrEmpty(request.ProfileName))
        {
            return Task.FromResult(new NetworkOpResult(
                false, "Profielnaam van het opgeslagen netwerk ontbreekt; zoek opnieuw."));
        }

        // All validation above returns before maintenance is entered, so rejected input never
        // pauses the booth.
        return InMaintenanceAsync(async () =>
        {
            await Mutate(() => _wifi.Connect(request), ct);
            return await AwaitLinkAsync(request.InterfaceId, request.Ssid, ct);
        }, ct);
    }

    /// <summary>Verbreek de WiFi-verbinding. Het profiel blijft bewaard.</summary>
    public Task<NetworkOpResult> DisconnectAsync(CancellationToken ct) =>
        InMaintenanceAsync(async () =>
        {
            await Mutate(() => _wifi.Disconnect(), ct);
            var snap = await SnapshotAsync(ct);
            return new NetworkOpResult(true,
                "WiFi verbroken. Het opgeslagen profiel blijft bewaard.", snap);
        }, ct);

    /// <summary>Verwijder het opgeslagen profiel van het geselecteerde netwerk.</summary>
    public Task<NetworkOpResult> ForgetAsync(WifiNetworkInfo network, CancellationToken ct)
    {
        if (!network.HasSavedProfile || string.IsNullOrWhiteSpace(network.ProfileName))
        {
            return Task.FromResult(new NetworkOpResult(
                false, "Voor dit netwerk is geen opgeslagen profiel om te vergeten."));
        }

        // Captured once, so the lambda uses exactly the name validated above.
        string profile = network.ProfileName;
        return InMaintenanceAsync(async () =>
        {
            await Mutate(() => _wifi.Forget(profile), ct);
            // Entries with the forgotten profile name are dropped from the cached list and
            // reappear only after the next scan.
            Networks = Networks.Where(n => !string.Equals(n.ProfileName, profile,
                StringComparison.Ordinal)).ToArray();
            var snap = await SnapshotAsync(ct);
            return new NetworkOpResult(true,
                $"Netwerk {network.Ssid} vergeten. Bij opnieuw verbinden is het wachtwoord nodig.",
                snap);
        }, ct);
    }

    /// <summary>Opnieuw verbinden met het profiel van de laatst bekende verbinding.</summary>
    public Task<NetworkOpResult> RetryAsync(WifiLink? last, CancellationToken ct)
    {
        if (last is null || last.InterfaceId == Guid.Empty || string.IsNullOrWhiteSpace(last.ProfileName))
        {
            return Task.FromResult(new NetworkOpResult(
                false, "Geen netwerk om opnieuw mee te verbinden. Kies eerst een netwerk."));
        }

        // useSavedProfile is true and no password is passed, so the profile path is forced and the
        // security kind is never checked.
        var network = new WifiNetworkInfo(last.InterfaceId, string.Empty, last.Ssid,
            last.Security, WifiSecurity.Unsupported, last.SignalQuality, IsKnown: true,
            HasSavedProfile: true, ProfileName: last.ProfileName);
        return ConnectAsync(network, null, useSavedProfile: true, ct);
    }

    // Wacht op associatie met het gevraagde SSID; pas daarna volgt een volledige peiling.
    private async Task<NetworkOpResult> AwaitLinkAsync(Guid iface, string ssid, CancellationToken ct)
    {
        // The deadline follows the real clock. Only the pause between polls goes through _delay.
        DateTimeOffset deadline = DateTimeOffset.UtcNow + ConnectSettle;
        while (DateTimeOffset.UtcNow < deadline)
        {
            await _delay(TimeSpan.FromSeconds(1), ct);
            WifiLink? link = await Bounded(() => _wifi.Current(), ct);
            // An empty InterfaceId on the current link is accepted as a match for any interface.
            if (link is { Ssid: var s, State: "verbonden" }
                && s == ssid
                && (link.InterfaceId == Guid.Empty || link.InterfaceId == iface))
            {
                NetworkSnapshot snap = await SnapshotAsync(ct);
                return new NetworkOpResult(true,
                    snap.Problem is null
                        ? $"Verbonden met {ssid}; internet bereikbaar."
                        : $"Verbonden met {ssid}. {snap.Problem}", snap);
            }
        }

        string msg = $"Geen verbinding met {ssid} binnen {ConnectSettle.TotalSeconds:0} s. "
                   + "Controleer wachtwoord en bereik.";
        // Even after a timeout a snapshot is returned, so the screen shows the current state.
        NetworkSnapshot fail = await SnapshotAsync(ct);
        return new NetworkOpResult(false, msg, fail);
    }

    // Voert een mutatie uit binnen onderhoud. Lukt het betreden van onderhoud niet, dan
    // gebeurt er niets.
    private async Task<NetworkOpResult> InMaintenanceAsync(
        Func<Task<NetworkOpResult>> action, CancellationToken ct)
    {
        // Entering comes before the try, so a refused enter never reaches the finally block and
        // never calls _exitMaintenance.
        var (ok, reason) = _enterMaintenance();
        if (!ok)
            return new NetworkOpResult(false, "Niet nu: " + (reason ?? "booth bezig") + ".");
        try
        {
            return await action();
        }
        catch (NetworkMutationPendingException)
        {
            // De mutatie-thread leeft nog; het onderhoud wordt pas verlaten als die klaar is.
            return new NetworkOpResult(false,
                "Windows is nog bezig met de netwerkwijziging. De booth blijft in onderhoud "
                + "tot dat klaar is; controleer daarna de status.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Timeout van een begrensde aanroep na de mutatie.
            return new NetworkOpResult(false,
                "Windows reageerde niet op tijd. Probeer opnieuw.");
        }
        catch (Exception ex)
        {
            return new NetworkOpResult(false, Describe(ex));
        }
        finally
        {
            // Maintenance is left exactly once per successful enter: right away if no mutation is
            // running, otherwise from the continuation when the native call ends, whether it
            // succeeded or faulted.
            var pending = _pendingMutation;
            if (pending is null || pending.IsCompleted)
            {
                _pendingMutation = null;
                _exitMaintenance();
            }
            else
            {
                // De native aanroep loopt nog: het onderhoud pas verlaten als die klaar is.
                pending.ContinueWith(
                    _ => { _pendingMutation = null; _exitMaintenance(); },
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
    }

    /// <summary>Of er nog een WiFi-mutatie loopt.</summary>
    public bool MutationInFlight => _pendingMutation is { IsCompleted: false };

    private async Task Mutate(Action work, CancellationToken ct)
    {
        // The work is started with CancellationToken.None so the native call always runs once
        // queued and is tracked to completion. Cancelling ct only stops the wait, never the call,
        // and the finally block in InMaintenanceAsync then sees a task that is still running.
        var task = Task.Run(work, CancellationToken.None); // see NetworkMutationPendingException
        // This must be stored before awaiting. On a timeout or cancellation the finally block in
        // InMaintenanceAsync needs this task to decide whether maintenance may be left yet.
        _pendingMutation = task;
        try
        {
            await task.WaitAsync(OperationTimeout, ct);
        }
        catch (TimeoutException)
        {
            // De aanroep kan nog voltooien; de booth blijft tot dan in onderhoud.
            throw new NetworkMutationPendingException();
        }
    }

    /// <summary>
    /// Blokkerende native call met harde timeout. De call zelf wordt niet afgebroken, maar
    /// houdt ons na de timeout niet langer op; een timeout wordt een
    /// <see cref="OperationCanceledException"/>.
    /// </summary>
    private static async Task<T> Bounded<T>(Func<T> work, CancellationToken ct)
    {
        try
        {
            // Here ct goes to Task.Run, unlike in Mutate. An already cancelled token means a
            // read-only call never starts.
            return await Task.Run(work, ct).WaitAsync(OperationTimeout, ct);
        }
        catch (TimeoutException)
        {
            // The timeout is rethrown without a token. Filters of the form "when
            // (!ct.IsCancellationRequested)" then treat it as a timeout rather than a cancellation
            // by the caller.
            throw new OperationCanceledException("timeout");
        }
    }

    /// <summary>
    /// Arm order matters. The Code 5 cases with an operation prefix must come before the general
    /// Code 5 arm, and every specific code before the catch-all NetworkBackendException arm.
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        NetworkBackendException { Code: 5 } e
            when e.Operation.StartsWith("WlanGetAvailableNetworkList")
              || e.Operation.StartsWith("WlanQueryInterface")
              || e.Operation.StartsWith("WlanScan") =>
            "Windows weigert WiFi-netwerken te tonen: locatietoegang staat uit. "
            + "Zet in Windows-instellingen > Privacy > Locatie toegang voor apps aan (ms-settings:privacy-location). "
            + "TORRINIA wijzigt dit nooit zelf.",
        NetworkBackendException { Code: 5 } e when e.Operation.StartsWith("WlanSetProfile") =>
            "Geen rechten om een WiFi-profiel voor alle gebruikers op te slaan op dit Windows-account. "
            + "Gebruik een opgeslagen profiel of vraag een beheerder.",
        NetworkBackendException { Code: 5 } =>
            "Geen rechten om WiFi te wijzigen op dit Windows-account.",
        NetworkBackendException { Code: 0x80342002 } =>
            "De WiFi-radio staat uit (vliegtuigmodus of WiFi-schakelaar). Zet WiFi aan via Windows-instellingen.",
        NetworkBackendException { Code: 1062 } =>
            "De WiFi-dienst van Windows (WLAN AutoConfig) draait niet.",
        NetworkBackendException { Code: 1167 } or NetworkBackendException { Code: 0x8007048F } =>
            "Geen WiFi-adapter aangesloten.",
        NetworkBackendException { Code: 1168 } => "Netwerkprofiel niet gevonden.",
        NetworkBackendException { Code: 1206 } =>
            "Windows weigerde het netwerkprofiel (beveiligingstype past niet).",
        NetworkBackendException e => $"Windows meldde fout 0x{e.Code:X8} bij {e.Operation}.",
        DllNotFoundException => "WiFi wordt op deze Windows-versie niet ondersteund (wlanapi ontbreekt).",
        OperationCanceledException => "Windows reageerde niet op tijd. Probeer opnieuw.",
        _ => "Onverwachte fout (" + ex.GetType().Name + ").",
    };
}

/// <summary>De booth blijft in onderhoud tot de driver klaar is.</summary>
public sealed class NetworkMutationPendingException : Exception
{
    public NetworkMutationPendingException() : base("network_mutation_pending") { }
}
