using System;
using System.Collections.Generic;

namespace CydaTro.Core.Offline;

public enum GuestViewPhase
{
    NativeLoading,
    OnlineNavigating,
    OnlineBootstrapping,
    OnlineStalled,
    LocalNavigating,
    Recovery,
    Ready,
}

public enum GuestFallback
{
    None,
    Immediate,
    AfterGrace,
}

public static class GuestViewPolicy
{
    public const string ReadyMarker = "cydatro-guest";
    public const string BoothScreen = "booth";

    /// <summary>The native shell must resolve the guest within 5 seconds of
    /// starting the Web handoff.</summary>
    public static readonly TimeSpan OnlineReadyTimeout = TimeSpan.FromSeconds(5);

    /// <summary>The app's cold boot can exceed the 5s connectivity window, so
    /// the native shell allows the business app this long to declare itself
    /// interactive before the recovery panel.</summary>
    public static readonly TimeSpan OnlineAppReadyTimeout = TimeSpan.FromSeconds(35);

    /// <summary>Recovery window for the legacy web handoff.</summary>
    public static readonly TimeSpan WebHandoffTimeout = TimeSpan.FromSeconds(25);
    public static readonly TimeSpan UnknownGrace = TimeSpan.FromSeconds(2);

    public static TimeSpan OnlineBootTimeout => OnlineReadyTimeout;

    private static readonly HashSet<string> HardNetwork = new(StringComparer.OrdinalIgnoreCase)
    {
        "Disconnected", "HostNameNotResolved", "ConnectionAborted", "ConnectionReset",
        "CannotConnect", "ServerUnreachable", "Timeout", "ErrorHttpInvalidServerResponse",
        "RedirectFailed", "CertificateCommonNameIsIncorrect", "CertificateExpired",
        "CertificateIsInvalid", "CertificateRevoked", "ClientCertificateContainsErrors",
        "ValidProxyAuthenticationRequired",
    };

    public static bool IsHardNetworkError(string? webErrorStatus)
        => webErrorStatus is not null && HardNetwork.Contains(webErrorStatus);

    public static bool IsSelfCancel(string? webErrorStatus)
        => string.Equals(webErrorStatus, "OperationCanceled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hard network failures and the listed terminal reasons fall back at once, and anything else
    /// waits UnknownGrace. For example, "navigation_Timeout" gives zero,
    /// "navigation_OperationCanceled" gives 2 s, and "process_failed:x" gives zero. The prefix
    /// match is case-sensitive, but the error name after it is not.
    /// </summary>
    public static TimeSpan FallbackDelay(string reason)
    {
        if (reason.StartsWith("navigation_", StringComparison.Ordinal))
        {
            var error = reason["navigation_".Length..];
            return IsHardNetworkError(error) ? TimeSpan.Zero : UnknownGrace;
        }
        if (reason.StartsWith("process_failed", StringComparison.Ordinal))
            return TimeSpan.Zero;
        return reason is "ready_timeout" or "app_ready_timeout" or "renderer_exhausted" or "offline_detected"
            ? TimeSpan.Zero
            : UnknownGrace;
    }

    /// <summary>
    /// Ordinal comparison, so screen names must match case exactly, unlike the network error names.
    /// </summary>
    private static readonly HashSet<string> AppScreens = new(StringComparer.Ordinal)
    {
        // The only screens the native-screen marker may carry: the kiosk
        // booth plus the identity shells.
        BoothScreen, "pairing", "handoff_blocked", "crash_recovery",
    };

    /// <summary>True for the screens the native-screen marker may carry.</summary>
    public static bool IsKnownScreen(string? screen)
        => screen is not null && AppScreens.Contains(screen);
}

/// <summary>
/// Drives the native GuestView so a blocked, crashed or slow external
/// business app never leaves the customer on a blank surface. Ready is
/// reached only through the guest ready marker.
/// </summary>
public sealed class GuestViewController
{
    private readonly List<string> _trace = new();
    private GuestViewPhase _phase = GuestViewPhase.NativeLoading;
    /// <summary>
    /// Starts at 0, the same as Generation before any Begin call, so a booting marker that arrives
    /// before BeginOnline counts as a repeat and returns false.
    /// </summary>
    private int _bootingGeneration;

    public GuestViewPhase Phase
    {
        get => _phase;
        private set
        {
            _phase = value;
            // Leaving the online handoff always hides a soft-reloaded view, including a move to
            // OnlineStalled or NativeLoading.
            if (value is not (GuestViewPhase.OnlineNavigating or GuestViewPhase.OnlineBootstrapping))
                SoftReload = false;
        }
    }

    public bool LocalMode { get; private set; }
    public int Generation { get; private set; }
    public string? LastScreen { get; private set; }
    public string? LastTransport { get; private set; }
    public bool KioskReady => Phase == GuestViewPhase.Ready;

    /// <summary>An online handoff that began while the previous screen was
    /// visible. A visible kiosk screen stays up while the new guest is on its
    /// way in (the flag clears once the phase leaves the online handoff).</summary>
    public bool SoftReload { get; private set; }

    /// <summary>True while the guest WebView may be shown.</summary>
    public bool WebViewVisible =>
        Phase is GuestViewPhase.Ready or GuestViewPhase.Recovery ||
        (SoftReload && Phase is GuestViewPhase.OnlineNavigating or GuestViewPhase.OnlineBootstrapping);

    public IReadOnlyList<string> Trace => _trace;

    private void Note(string e)
    {
        // Keeps the newest 64 entries and drops the oldest first.
        if (_trace.Count >= 64)
            _trace.RemoveAt(0);
        _trace.Add(e);
    }

    public void ShowLoading()
    {
        Phase = GuestViewPhase.NativeLoading;
        SoftReload = false;
        Note("native_loading");
    }

    public int BeginOnline(bool keepVisible = false)
    {
        // Must run before LocalMode and Phase are overwritten. Only a non-local Ready or Recovery
        // view with keepVisible stays shown during the new handoff. Setting OnlineNavigating next
        // keeps the flag, because the setter clears it only outside the online phases.
        SoftReload = keepVisible && !LocalMode && Phase is GuestViewPhase.Ready or GuestViewPhase.Recovery;
        LocalMode = false;
        Phase = GuestViewPhase.OnlineNavigating;
        LastScreen = null;
        Note(SoftReload ? "online_soft_reload" : "online_navigation");
        // Timeout callbacks carry this number, and one from an older handoff no longer matches and
        // returns None.
        return ++Generation;
    }

    public int BeginLocal()
    {
        LocalMode = true;
        Phase = GuestViewPhase.LocalNavigating;
        LastScreen = null;
        Note("local_navigation");
        return ++Generation;
    }

    public GuestFallback OnOnlineNavigationCompleted(bool success, string? webErrorStatus)
    {
        LastTransport = success ? "ok" : webErrorStatus ?? "Unknown";
        Note("online_completed:" + LastTransport);
        // Local mode only records the transport, so the online result never triggers a fallback.
        if (LocalMode) return GuestFallback.None;
        if (success)
        {
            // The navigation landed, but the page still has to prove itself
            // via the guest ready marker.
            return GuestFallback.None;
        }
        if (GuestViewPolicy.IsSelfCancel(webErrorStatus))
        {
            return GuestFallback.None;
        }

        // Dropping to NativeLoading also clears SoftReload, so a failed soft reload hides the
        // WebView.
        Phase = GuestViewPhase.NativeLoading;
        return GuestViewPolicy.IsHardNetworkError(webErrorStatus)
            ? GuestFallback.Immediate
            : GuestFallback.AfterGrace;
    }

    /// <summary>The guest is booting the business app. Connectivity alone is
    /// not readiness. Returns true only for the first marker of this
    /// generation (so the native script can start the business-ready watchdog
    /// exactly once).</summary>
    public bool OnOnlineGuestBooting(string marker)
    {
        if (LocalMode || marker != GuestViewPolicy.ReadyMarker)
        {
            Note("online_booting_rejected");
            return false;
        }
        if (Phase is not (GuestViewPhase.NativeLoading or GuestViewPhase.OnlineNavigating or GuestViewPhase.OnlineBootstrapping))
        {
            Note($"online_booting_ignored:{Phase}");
            return false;
        }

        // Set before the repeat check so that a repeated marker still moves NativeLoading or
        // OnlineNavigating back to OnlineBootstrapping.
        Phase = GuestViewPhase.OnlineBootstrapping;
        if (_bootingGeneration == Generation)
        {
            Note("online_booting_repeat");
            return false;
        }
        _bootingGeneration = Generation;
        Note("online_booting");
        return true;
    }

    /// <summary>The business app did not declare readiness within the allowed
    /// window: show the recovery panel instead of leaving the customer on a
    /// blank surface.</summary>
    public GuestFallback OnOnlineAppReadyTimeout(int generation)
    {
        // The app-ready window no longer applies after a stale generation, in local mode, or once
        // the phase has moved on, for example to Ready.
        if (generation != Generation || LocalMode || Phase != GuestViewPhase.OnlineBootstrapping)
        {
            return GuestFallback.None;
        }

        Phase = GuestViewPhase.NativeLoading;
        Note("online_app_ready_timeout");
        return GuestFallback.Immediate;
    }

    public void MarkOnlineStalled()
    {
        if (LocalMode || Phase is GuestViewPhase.Ready or GuestViewPhase.Recovery)
            return;
        Phase = GuestViewPhase.OnlineStalled;
        Note("online_stalled");
    }

    public bool OnOnlineGuestReady(string marker, string screen)
    {
        if (LocalMode || marker != GuestViewPolicy.ReadyMarker || !GuestViewPolicy.IsKnownScreen(screen))
        {
            Note("online_ready_rejected");
            return false;
        }
        // A booth page that paints after the recovery panel is already up must
        // not displace it.
        if (Phase == GuestViewPhase.Recovery)
        {
            Note("online_ready_ignored_recovery");
            return false;
        }

        LastScreen = screen;
        // Any known screen other than the booth, such as pairing, lands in Recovery. That keeps
        // the WebView visible and makes later ready markers be ignored until a new handoff starts.
        Phase = screen == GuestViewPolicy.BoothScreen ? GuestViewPhase.Ready : GuestViewPhase.Recovery;
        Note("online_ready:" + screen);
        Note("webview_visible");
        return true;
    }

    public GuestFallback OnOnlineReadyTimeout(int generation)
    {
        if (generation != Generation || LocalMode)
            return GuestFallback.None;
        // Once the booting marker has moved the phase to OnlineBootstrapping, this timeout no
        // longer applies and OnOnlineAppReadyTimeout takes over. OnlineStalled is also left alone.
        if (Phase is not (GuestViewPhase.NativeLoading or GuestViewPhase.OnlineNavigating))
            return GuestFallback.None;

        Phase = GuestViewPhase.NativeLoading;
        Note("online_ready_timeout");
        return GuestFallback.Immediate;
    }

    public bool OnLocalGuestReady()
    {
        // Only a genuine navigation in flight can complete: a marker from an
        // already-replaced (superseded or finished) operation is stale.
        if (!LocalMode || Phase != GuestViewPhase.LocalNavigating)
        {
            Note("local_ready_rejected");
            return false;
        }

        Phase = GuestViewPhase.Ready;
        LastScreen = GuestViewPolicy.BoothScreen;
        Note("local_ready");
        Note("webview_visible");
        return true;
    }

    public GuestFallback OnRendererFailed()
    {
        // In local mode no fallback is returned. Because the phase is no longer LocalNavigating,
        // OnLocalGuestReady is rejected until BeginLocal runs again.
        Phase = GuestViewPhase.NativeLoading;
        Note("renderer_failed");
        return LocalMode ? GuestFallback.None : GuestFallback.Immediate;
    }

    public void ShowRecovery()
    {
        Phase = GuestViewPhase.Recovery;
        Note("recovery_panel");
    }
}
