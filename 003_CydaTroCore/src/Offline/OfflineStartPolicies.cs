namespace CydaTro.Core.Offline;

/// <summary>How the guest screen starts: online, from the local offline set, or on the recovery screen.</summary>
public enum OfflineStartMode { Online, PreferOnline, OfflineReady, NeedsRecovery }

/// <summary>Decides the start mode from enrollment, reachability and the local offline set.</summary>
public static class OfflineStartPolicy
{
    /// <summary>
    /// No network means no probe (zero). A booth with a startable local set probes briefly so the
    /// guest is not kept waiting; without one the probe waits longer, since online is all there is.
    /// </summary>
    public static TimeSpan ProbeTimeout(bool enrolled, bool hasLocalSet, bool networkAvailable)
        => !networkAvailable ? TimeSpan.Zero
            : enrolled && hasLocalSet ? TimeSpan.FromSeconds(2)
            : TimeSpan.FromSeconds(8);

    /// <summary>
    /// Reachable internet always starts online. Offline, an unpaired booth keeps trying online; a
    /// paired one starts its local set only when it is valid and made for this tenant and device,
    /// and otherwise needs recovery.
    /// </summary>
    public static OfflineStartMode Decide(bool enrolled, bool internetReachable, OfflineManifest? manifest,
        string? tenantId, string? deviceId)
    {
        if (internetReachable) return OfflineStartMode.Online;
        if (!enrolled) return OfflineStartMode.PreferOnline;
        return manifest is not null
               && OfflineManifestRules.Validate(manifest) is null
               && !string.IsNullOrEmpty(tenantId) && manifest.TenantId == tenantId
               && !string.IsNullOrEmpty(deviceId) && manifest.DeviceId == deviceId
            ? OfflineStartMode.OfflineReady
            : OfflineStartMode.NeedsRecovery;
    }
}

/// <summary>What the reconnect watchdog does after one internet check.</summary>
public enum ConnectivityVerdict { Offline, Busy, Reload }

/// <summary>Paces the reconnect checks of an offline booth and decides when it may go online again.</summary>
public static class ConnectivityWatchdog
{
    /// <summary>Recheck interval while a guest, the booth or the service menu is busy.</summary>
    public static readonly TimeSpan BusyRecheck = TimeSpan.FromSeconds(30);

    /// <summary>15 s doubled per failed check, capped at 5 minutes (0 → 15 s, 3 → 120 s, 5+ → 300 s).</summary>
    public static TimeSpan NextCheck(int offlineChecks)
        => TimeSpan.FromSeconds(Math.Min(300, 15 * Math.Pow(2, Math.Clamp(offlineChecks, 0, 10))));

    /// <summary>Unreachable stays offline; reachable reloads online only when nobody is using the booth.</summary>
    public static ConnectivityVerdict Decide(bool reachable, bool busy, bool serviceMenuOpen)
        => !reachable ? ConnectivityVerdict.Offline
            : busy || serviceMenuOpen ? ConnectivityVerdict.Busy
            : ConnectivityVerdict.Reload;
}

/// <summary>What to do when the local guest page did not report ready in time.</summary>
public enum LocalGuestReadyAction { Retry, Wait, Recover }

/// <summary>Ready-wait of the local guest page, and the cleaning of text the page sends.</summary>
public static class LocalGuestReadyPolicy
{
    public const int MaxRetries = 3;
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>A busy booth or open service menu waits; otherwise up to three reloads, then recovery.</summary>
    public static LocalGuestReadyAction Next(int attempts, bool busy, bool serviceMenuOpen)
        => busy || serviceMenuOpen ? LocalGuestReadyAction.Wait
            : attempts <= MaxRetries ? LocalGuestReadyAction.Retry
            : LocalGuestReadyAction.Recover;

    /// <summary>Keeps letters, digits and <c>. _ - :</c>, at most 64 characters; nothing left gives "-".</summary>
    public static string SafeCode(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "-";
        var kept = new string(value.Where(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-' or ':')
            .Take(64).ToArray());
        return kept.Length == 0 ? "-" : kept;
    }

    /// <summary>Scheme, host and path only, so no query or fragment (tokens) reaches a log.</summary>
    public static string SafeUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? uri.GetLeftPart(UriPartial.Path)
            : "-";
}

/// <summary>The virtual host that serves the local guest set inside WebView2.</summary>
public static class LocalGuestOrigin
{
    public const string Host = "guest.cydatro-local.example";
    public static readonly Uri EntryUri = new("https://" + Host + "/index.html");

    public static bool IsLocalGuest(string? source)
        => Uri.TryCreate(source, UriKind.Absolute, out var uri) && IsLocalGuest(uri);

    static bool IsLocalGuest(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttps && string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>The local origin is allowed only while the local guest runs.</summary>
    public static bool IsAllowed(string raw, bool localGuestActive) => localGuestActive && IsLocalGuest(raw);

    /// <summary>
    /// A route of the single-page app (a path without a file, other than the entry): the folder
    /// mapping has no such file, so it must not be loaded.
    /// </summary>
    public static bool IsSpaRoute(Uri uri)
        => IsLocalGuest(uri)
           && !string.Equals(uri.AbsolutePath, EntryUri.AbsolutePath, StringComparison.OrdinalIgnoreCase)
           && !Path.HasExtension(uri.AbsolutePath);
}
