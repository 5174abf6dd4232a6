using CydaTro.Core.Sessions;

namespace CydaTro.Core.Runtime;

public sealed record RendererEscalationDecision(RendererEscalation Action, string Reason);

public static class RendererEscalationPolicy
{
    /// <summary>
    /// Exact, case-sensitive match. Null or any other kind is not a confirmed crash and falls
    /// through to the reload path.
    /// </summary>
    public static bool IsConfirmedBrowserCrash(string kind) =>
        string.Equals(kind, "BrowserProcessExited", StringComparison.Ordinal);
    public static RendererEscalationDecision Decide(RendererEscalationInput i)
    {
        // Busy work and an open service menu win over everything, even a confirmed browser crash.
        if (i.ActivityBusy) return new(RendererEscalation.Wait, "busy_capture_print_payment_or_session");
        if (i.ServiceMenuOpen) return new(RendererEscalation.Wait, "service_menu_open");
        // A confirmed crash skips the reload count and backoff. Inside the restart cooldown it
        // shows the error layer instead of restarting again.
        if (IsConfirmedBrowserCrash(i.ProcessFailedKind))
            return i.AppRestartCooldownElapsed
                ? new RendererEscalationDecision(RendererEscalation.RestartApp, "webview2_browser_process_exited")
                : new RendererEscalationDecision(RendererEscalation.ErrorLayer, "webview2_crash_restart_cooldown");
        // This is checked before backoff, so an exhausted reload budget goes to the error layer
        // without waiting.
        if (i.Reloads >= i.MaxReloads) return new(RendererEscalation.ErrorLayer, "reloads_exhausted");
        if (!i.BackoffElapsed) return new(RendererEscalation.Wait, "reload_backoff");
        return new(RendererEscalation.Reload,
            i.ProcessFailedKind is null ? "probe_unhealthy" : "process_failed_" + i.ProcessFailedKind);
    }
}

/// Resume of a paid order is allowed back into the live session, but never while the live session
/// or the booth is busy, so it cannot disturb a guest or a running capture/print/payment.
public static class RetainedPaymentRecoveryGate
{
    /// Why a resume must wait, or null when it is safe to resume into the live session now.
    public static string? WaitReason(BoothSessionState state, BoothActivitySnapshot activity)
    {
        // Idle, Paid, Shot and Printed always wait. Every other session state goes on to the busy
        // checks.
        if (state is BoothSessionState.Idle or BoothSessionState.Paid or BoothSessionState.Shot
            or BoothSessionState.Printed) return "session_not_ready";
        if (activity.RendererBusy || activity.PendingCapture > 0 || activity.PendingPrint > 0
            || activity.PendingPayment > 0 || activity.OwnedJobs.Count > 0) return "booth_busy";
        // With no active session the web state is ignored. With one, only "payment" or "paywait"
        // let a resume through.
        if (activity.SessionActive && activity.WebState is not ("payment" or "paywait"))
            return "guest_screen_busy";
        return null;
    }
}
