using System;
using System.Collections.Generic;
using System.Text.Json;

namespace CydaTro.Core.Runtime;

/// <summary>
/// Pure decision core for WebView2 renderer-bundle failures (the destroyed
/// "secure zone" dry incident, 2026-07-10). No UI, no clock access, no I/O —
/// the caller supplies every fact, so the policy is deterministic and testable
/// exhaustively. Mirrors <c>PrintRecoveryPolicy</c>: a pure verdict engine wrapped
/// by a thin state machine (<c>CydaTro/ApplicationRecovery.cs</c>).
/// </summary>
public sealed record RecoveryInput
{
    /// <summary>
    /// What triggered this evaluation: <c>process_failed</c> (a proven renderer
    /// fault) | <c>hang</c> (no nav progress within TerminalNav) | <c>drift</c>
    /// (periodic bundle resync — a resume signal, never a reason by itself).
    /// </summary>
    public required string Trigger { get; init; }

    /// <summary>The cockpit state machine's current state (<c>BoothState</c>).</summary>
    public string State { get; init; } = "idle";

    /// <summary>
    /// Read only for triggers other than process_failed; a renderer fault reloads even when the app
    /// is in the background.
    /// </summary>
    public bool Foreground { get; init; } = true;

    /// <summary>Milliseconds since the last detected resume (sleep/wake/reattach); null = none observed.</summary>
    public double? SinceResumeMs { get; init; }

    /// <summary>
    /// Native paths that legitimately navigate away (capture/review/player/…).
    /// A non-empty list defers any recovery — the native screen is the source of
    /// truth and navigating over it would strand the guest.
    /// </summary>
    public IReadOnlyList<string> NativeOwned { get; init; } = [];

    /// <summary>
    /// Whether the native screen is visibly under the WebView. Unknown is treated
    /// as native-owned: a missing heartbeat must never justify navigating away.
    /// </summary>
    public bool NativeActivityKnown { get; init; } = true;

    /// <summary>
    /// Ranks just below an operator hold and above drift, so maintenance pauses recovery for every
    /// trigger.
    /// </summary>
    public bool Maintenance { get; init; }

    /// <summary>Machine-wide operator stop (<c>paused</c>) or desktop stop (<c>desktop_pause</c>); null when absent.</summary>
    public string? OperatorHold { get; init; }

    /// <summary>The staff service menu (System 8C) is open — recovery must never navigate over it.</summary>
    public bool ServiceMenuOpen { get; init; }

    /// <summary>
    /// A guest session holds a lease (<c>booth_current.json</c>) — any guest
    /// launch path (Customer reset, Enter, Enter Ticket, touch-created session)
    /// while the lease is live defers recovery. The renderer is alive but
    /// overlay-hidden behind the app screen, so renderer-liveness in the states
    /// list does not cover this. Only a renderer death
    /// (<c>process_failed</c>) overrides the lease, deliberately: a dead
    /// renderer is the documented destroyed-zone case, the native hero stays
    /// authoritative over its NavigationStarting, and the next instance re-adopts
    /// the lease — so the failed guest ceremony heals instead of being trapped
    /// behind the guest's own lease.
    /// </summary>
    public bool GuestLeaseActive { get; init; }

    /// <summary>Reloads already consumed within the rolling window.</summary>
    public int ReloadsUsed { get; init; }

    /// <summary>Reload budget, consecutive, auto-reset after ReloadWindowMs of healthy operation.</summary>
    public int MaxReloads { get; init; } = RecoveryPolicy.DefaultMaxReloads;

    /// <summary>Whether the inter-reload backoff delay has elapsed.</summary>
    public bool BackoffElapsed { get; init; } = true;
}

/// <summary>
/// Reason is a short tag; the operator-hold and native-owned reasons append the hold kind or the
/// first owned path after a colon.
/// </summary>
public sealed record RecoveryDecision(string Action, string Reason)
{
    /// <summary>
    /// <c>none</c> | <c>soft_reset</c> | <c>reload</c> | <c>defer</c> | <c>paused</c> | <c>error_layer</c>.
    /// </summary>
    public string Action { get; init; } = Action;
}

public static class RecoveryPolicy
{
    /// <summary>Grace after resume before recovery may fire; queued renderer messages should reconcile first.</summary>
    public const double ResumeGraceMs = 30000;

    /// <summary>
    /// With ReloadsUsed 0, 1 or 2 a fault may reload; at 3 the verdict becomes error_layer.
    /// </summary>
    public const int DefaultMaxReloads = 3;

    /// <summary>
    /// Verdict hierarchy — order is the degraded-mode safety contract:
    /// 1. explicit operator stop wins everything (pause ≠ fault);
    /// 2. maintenance & drift never act;
    /// 3. native ownership and an open service menu always defer;
    /// 4. resume grace defers;
    /// 5. hang ⇒ soft (in-webview location.replace; keep reload budget & WebView);
    /// 6. reload budget exhausted ⇒ raw runtime/bundle/blocked layer (budget never
    ///    resets while failures recur; reset only after ≥ ReloadWindowMs healthy);
    ///    backoff ⇒ defer; else ⇒ reload.
    /// </summary>
    public static RecoveryDecision Decide(RecoveryInput i)
    {
        // 1. Operator boundary.
        if (!string.IsNullOrEmpty(i.OperatorHold))
            return new RecoveryDecision("paused", "operator_hold:" + i.OperatorHold);
        // Same action as an operator hold; only the reason tells the two apart.
        if (i.Maintenance)
            return new RecoveryDecision("paused", "maintenance");

        // 2. Drift never drives recovery.
        if (i.Trigger == "drift")
            return new RecoveryDecision("none", "drift_is_resume_signal");

        // 3. Native ownership / service menu.
        if (i.NativeOwned.Count > 0)
            return new RecoveryDecision("defer", "native_owned:" + i.NativeOwned[0]);
        // Unknown native activity defers exactly like a non-empty NativeOwned list.
        if (!i.NativeActivityKnown)
            return new RecoveryDecision("defer", "native_activity_unknown");
        if (i.ServiceMenuOpen)
            return new RecoveryDecision("defer", "service_menu_open");
        // A renderer fault blows the zone the guest backgrounded behind — the lease is moot.
        bool rendererFault = i.Trigger == "process_failed";
        if (!rendererFault && i.GuestLeaseActive)
            return new RecoveryDecision("defer", "guest_session_lease");

        // A renderer fault skips the foreground and resume-grace checks and goes straight to the
        // budget gate.
        if (!rendererFault)
        {
            // 4. Foreground & resume grace (drift/hang rules included).
            if (!i.Foreground)
                return new RecoveryDecision("defer", "not_foreground");
            // The grace boundary is strict: 29999 ms defers and 30000 ms proceeds. Null means no
            // resume was seen, so no grace applies.
            if (i.SinceResumeMs is { } since && since < ResumeGraceMs)
                return new RecoveryDecision("defer", "resume_grace");
        }

        // 5. Hang ⇒ soft reset first.
        if (i.Trigger == "hang")
            return new RecoveryDecision("soft_reset", "state_deadline");

        // 6. Budget gate.
        if (i.ReloadsUsed >= i.MaxReloads)
            return new RecoveryDecision("error_layer", "reloads_exhausted");
        // Backoff is checked after the budget, so an exhausted budget shows the error layer even
        // while backoff is still running.
        if (!i.BackoffElapsed)
            return new RecoveryDecision("defer", "reload_backoff");

        // Reached by any trigger except drift and hang, and only within budget with backoff
        // elapsed.
        return new RecoveryDecision("reload", "proven_renderer_fault");
    }
}
