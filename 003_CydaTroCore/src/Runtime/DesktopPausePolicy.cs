namespace CydaTro.Core.Runtime;

/// Immutable facts produced by the native desktop-control command handler.
public sealed record DesktopPauseInput(
    bool HasPinGrant,
    bool ServicePanelVisible,
    bool GuestSessionActive,
    bool PaymentPending,
    bool NativeWorkBusy,
    bool MaintenanceActive,
    bool AlreadyPaused);

/// <summary>
/// Reason is a fixed snake_case code, or "ok" only when Allowed is true.
/// </summary>
public sealed record DesktopPauseDecision(bool Allowed, string Reason);

/// Pure authorization/order rules for the desktop pause. Process/display I/O lives
/// in the native launch-session owner and is verified by its live probe.
public static class DesktopPausePolicy
{
    /// Reuses the existing native hold lease and diagnostics rail; the UI
    /// button means "work on the Windows desktop", not a second pause state.
    public const string HoldKind = "desktop_pause";

    /// Every fact must be positively fresh. The PIN grant is spent by the
    /// native admission path before calling this function.
    public static DesktopPauseDecision Decide(DesktopPauseInput i)
    {
        // Checks run in a fixed order and the first failure alone sets Reason. Authorization is
        // checked before any booth state, so reordering changes which reason a caller sees when
        // several facts fail at once.
        if (!i.HasPinGrant) return new DesktopPauseDecision(false, "no_local_pin_grant");
        if (!i.ServicePanelVisible) return new DesktopPauseDecision(false, "service_menu_closed");
        if (i.AlreadyPaused) return new DesktopPauseDecision(false, "already_paused");
        if (i.PaymentPending) return new DesktopPauseDecision(false, "payment_pending");
        if (i.GuestSessionActive) return new DesktopPauseDecision(false, "guest_session");
        if (i.NativeWorkBusy) return new DesktopPauseDecision(false, "native_work_busy");
        if (i.MaintenanceActive) return new DesktopPauseDecision(false, "maintenance");
        return new DesktopPauseDecision(true, "ok");
    }

    /// Shell must start before the topmost Kiosk Page is withdrawn on every
    /// success and failure path. This is a fact check, not an enum-alphabet
    /// order assumption.
    public static string? ExplorerPath(string windowsDirectory, Func<string, bool> exists)
    {
        // "C:\Windows" passes. A blank value, "Windows" or the rooted-but-unqualified "\Windows"
        // all return null.
        if (string.IsNullOrWhiteSpace(windowsDirectory)
            || !System.IO.Path.IsPathFullyQualified(windowsDirectory))
        {
            // A relative cwd-backed Windows directory is not proof of the
            // trusted system shell. Reject before Path.Combine can relativize.
            return null;
        }
        var path = System.IO.Path.Combine(windowsDirectory, "explorer.exe");
        // The caller-supplied exists probe decides the result. A false answer yields null, not a
        // path that is guessed to exist.
        return exists(path) ? path : null;
    }

    /// Taskbar presence is the canonical proof that Explorer reached its
    /// operating shell state.
    public static string Verify(bool taskbarPresent, bool kioskStillTopmost)
        => !taskbarPresent ? "shell_not_started"
            : kioskStillTopmost ? "kiosk_still_topmost" : "ok";

    /// The op-secret command is not an arbitrary URI executor: only these
    /// native Windows settings surfaces are valid service maintenance routes.
    public static readonly IReadOnlyList<string> AllowedSettingsUris =
    [
        "ms-settings:privacy-location",
        "ms-settings:bluetooth",
        "ms-settings:network-wifi"
    ];

    /// <summary>
    /// Ordinal comparison with no trimming means only exact matches pass. "MS-SETTINGS:bluetooth"
    /// or a trailing space is rejected, and so is null.
    /// </summary>
    public static bool SettingsUriAllowed(string? uri)
        => uri is not null && AllowedSettingsUris.Contains(uri, StringComparer.Ordinal);
}
