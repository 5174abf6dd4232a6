/*
 * Runs renderer health probes and gates any recovery they call for through a recovery policy.
 * Begin gets a nonce from the tracker, and OnResult parses the reply, records its heartbeat
 * sample, lets the tracker score it and turns a tracker Recover into an outcome. A recovery is
 * reported only when PolicyAllows agrees, and each check stores its verdict in LastPolicy.
 * Renderer process exits are held in PendingProcessFailure while a capture or print is pending or
 * the policy refuses, and TakeDueProcessFailure hands them out later.
 */
namespace CydaTro.Core.Runtime;

public sealed record RecoveryContext(
    bool Foreground,
    double? SinceResumeMs,
    bool ServiceMenuOpen,
    bool Maintenance,
    string? OperatorHold,
    bool GuestLeaseActive = false)
{
    /// <summary>
    /// A foreground booth with no resume timing, no service menu, no maintenance, no operator hold
    /// and no guest lease, used whenever no context is supplied.
    /// </summary>
    public static readonly RecoveryContext Default = new(true, null, false, false, null, false);
}

public sealed class RendererProbeCoordinator
{
    private readonly RendererHealthTracker _tracker;
    private readonly BoothActivityMonitor _activity;
    private readonly Func<RecoveryContext> _context;

    // Last evaluation's policy verdict.
    public RecoveryDecision? LastPolicy { get; private set; }

    public RendererProbeCoordinator(
        RendererHealthTracker tracker,
        BoothActivityMonitor activity,
        Func<RecoveryContext>? context = null)
    {
        _tracker = tracker;
        _activity = activity;
        // Without a provider, every check sees Default, so _context is never null.
        _context = context ?? (() => RecoveryContext.Default);
    }

    public bool PolicyAllows(string trigger, string? state, DateTimeOffset now)
    {
        // The context is read again on every check, so a change such as an opened service menu
        // affects the next decision, and a provider that returns null counts as Default.
        var context = _context() ?? RecoveryContext.Default;
        var activity = _activity.Snapshot(now);
        LastPolicy = RecoveryPolicy.Decide(new RecoveryInput
        {
            Trigger = trigger,
            State = state ?? "unknown",
            Foreground = context.Foreground,
            SinceResumeMs = context.SinceResumeMs,
            NativeOwned = activity.OwnedJobs,
            Maintenance = _activity.MaintenanceActive || context.Maintenance,
            OperatorHold = context.OperatorHold,
            ServiceMenuOpen = context.ServiceMenuOpen,
            GuestLeaseActive = context.GuestLeaseActive,
        });
        // Only an Action of exactly "reload" permits recovery, and LastPolicy keeps the full
        // decision whether or not it does.
        return LastPolicy.Action == "reload";
    }

    public RendererHealthTracker Tracker => _tracker;

    public string? PendingProcessFailure { get; private set; }

    public string? Begin(DateTimeOffset now, out RendererAction missed)
    {
        // The tracker returns null, with missed possibly set, when the previous probe never
        // answered, and busy comes from a fresh snapshot so the tracker can defer.
        var nonce = _tracker.BeginProbe(now, _activity.Snapshot(now).Busy, out missed);
        // A Recover for a missed probe becomes None when the policy refuses, so the caller sees
        // Recover only for an allowed reload, while the tracker has already counted the miss.
        if (missed is RendererAction.Recover && !PolicyAllows("no_response", null, now))
            missed = RendererAction.None;
        return nonce;
    }

    public RendererProbeOutcome OnResult(string nonce, string? raw, DateTimeOffset now)
    {
        // Replies to a nonce that is no longer outstanding, after a navigation or a newer probe,
        // are dropped before parsing.
        if (!_tracker.IsCurrent(nonce)) return RendererProbeOutcome.Ignored;

        var verdict = RendererProbeParser.Parse(raw, nonce);
        if (verdict.Kind is RendererProbeKind.Ignored) return RendererProbeOutcome.Ignored;

        // Stale and blank verdicts can carry a sample too, and it is recorded before the snapshot
        // that supplies busy to Complete.
        if (verdict.Sample is not null) _activity.RecordWebHealth(verdict.Sample);
        var action = _tracker.Complete(nonce, verdict, now, _activity.Snapshot(now).Busy);
        if (verdict.Kind is RendererProbeKind.Healthy) return RendererProbeOutcome.Healthy;
        if (action is not RendererAction.Recover) return RendererProbeOutcome.Unhealthy;

        // A Malformed verdict that reaches Recover is reported to the policy as probe_stale, like
        // a stale one.
        var trigger = verdict.Kind is RendererProbeKind.Blank ? "probe_blank" : "probe_stale";
        return PolicyAllows(trigger, verdict.Sample?.State, now)
            ? RendererProbeOutcome.Recover
            : RendererProbeOutcome.Unhealthy;
    }

    /// <summary>
    /// A renderer process exit is held back while a capture or print is pending or the policy
    /// refuses a reload.
    /// </summary>
    public bool OnProcessFailed(string reason, DateTimeOffset now)
    {
        var activity = _activity.Snapshot(now);
        // A single pending print holds the failure back even if the policy would allow a reload.
        if (activity.PendingCapture > 0 || activity.PendingPrint > 0 || !PolicyAllows("process_failed", null, now))
        {
            // Only the latest reason is held, and an earlier one is overwritten.
            PendingProcessFailure = reason;
            return false;
        }
        PendingProcessFailure = null;
        return true;
    }

    /// <summary>
    /// Returns a held process failure once it may be acted on, or null.
    /// </summary>
    public string? TakeDueProcessFailure(DateTimeOffset now)
    {
        if (PendingProcessFailure is null) return null;
        var activity = _activity.Snapshot(now);
        if (activity.PendingCapture > 0 || activity.PendingPrint > 0 || !PolicyAllows("process_failed", null, now)) return null;
        var reason = PendingProcessFailure;
        // Clearing the reason before returning hands each held failure out at most once.
        PendingProcessFailure = null;
        return reason;
    }
}
