namespace CydaTro.Core.Runtime;

/// <summary>
/// Pure policy for the unattended-safety idle auto-close of the service menu.
/// Operator touches the admin config (value comes through as "inactivity minutes").
/// </summary>
/// <remarks>
/// Lives in Core because every rule here is Windows-free state logic and must be
/// pinnable by the host-agnostic test project. The clock and the timer stay in the
/// host; this class never reads either.
///
/// WHY this exists as a whole feature and not as a line of code. On a public booth the
/// service menu is a deliberate hole in the kiosk: it grants a way out of Edge that a
/// better-informed visitor could in principle find again. Closing it the moment the
/// operator walks away is the compensating control for the attended/unattended security
/// boundary.
/// </remarks>
public static class ServiceMenuIdlePolicy
{
    /// <summary>Default = the previously hardcoded value, and why 0 must never mean "never close".</summary>
    public static readonly TimeSpan Default = TimeSpan.FromMinutes(5);

    /// <summary>Floor. A floor rather than a toggle: "never close" survives as 60 instead of 0,
    /// so stranding is bounded to an hour instead of being open-ended. No new enum, no new UI state.</summary>
    public static readonly TimeSpan Min = TimeSpan.FromMinutes(1);

    /// <summary>Ceiling.</summary>
    public static readonly TimeSpan Max = TimeSpan.FromMinutes(60);

    /// <summary>
    /// How long the warning banner stays up before the close.
    /// </summary>
    /// <remarks>
    /// Warn right before the deadline, then close regardless - see <see cref="Decide"/>.
    /// </remarks>
    public static readonly TimeSpan WarnBefore = TimeSpan.FromSeconds(30);

    /// <summary>Normalize the configured value into what the policy engine accepts.</summary>
    /// <remarks>
    /// <para><b>value &lt;= 0 folds to <see cref="Default"/>, not to <see cref="Min"/>.</b>
    /// Left unset, an operator-config row is Zero, and Zero has to keep the menu's old
    /// default. If 0 fell through to <see cref="Min"/>, upgrading would shorten a closed
    /// booth's idle timeout without anyone asking for it.</para>
    /// <para>Everything else clamps into [<see cref="Min"/>, <see cref="Max"/>].</para>
    /// </remarks>
    public static TimeSpan Normalize(TimeSpan? configured)
    {
        // A null configuration is treated the same as an unset row, so both fold to Default below.
        var value = configured ?? TimeSpan.Zero;
        // Negative values fold to Default too, not to Min. Only a positive value is taken as an
        // operator choice.
        if (value <= TimeSpan.Zero)
            return Default;
        // Clamps into [1, 60] minutes. For example, 30 s becomes 1 min, 90 min becomes 60 min and
        // 10 min stays 10 min.
        return value < Min ? Min : (value > Max ? Max : value);
    }

    /// <summary>Parse the operator-config string (minutes); anything unreadable is "not configured".</summary>
    /// <remarks>
    /// "not configured" and "configured but unusable" collapse to <see cref="Default"/> here
    /// on purpose: in both cases the right move for a live public booth is the previous
    /// behaviour, not an immediate close because a row lost its number.
    /// </remarks>
    public static TimeSpan Parse(string? minutes)
    {
        // Null, blank, non-numeric or fractional text all fall to Default. A number is
        // range-checked by Normalize, so "0" and "-3" also give 5 min and "120" gives 60 min.
        return int.TryParse(minutes?.Trim(), out var value)
            ? Normalize(TimeSpan.FromMinutes(value))
            : Default;
    }

    /// <summary>
    /// What the idle watcher must do right now.
    /// </summary>
    /// <remarks>
    /// <para>Measured from the LAST operator INPUT, never from "menu is open". Measuring
    /// since last input means each touch restarts the clock and a menu in active use can
    /// never time itself out, while one the operator abandoned mid-edit still closes.</para>
    /// <para><b>WHY an in-flight operation counts as activity.</b> While an operation runs
    /// the operator is waiting on it, so the last interaction goes stale for its whole
    /// round-trip. Without this the menu could time itself out mid-operation.</para>
    /// <para>Warn-then-close is deliberate over a silent timer: with a silent timer the
    /// operator comes back, touches nothing, and never learns the menu shut.</para>
    /// </remarks>
    public static ServiceMenuIdleDecision Decide(
        DateTimeOffset lastInteraction, DateTimeOffset now, TimeSpan timeout, bool operationInFlight)
    {
        // This goes negative once the timeout has passed. If the clock reads earlier than
        // lastInteraction, remaining exceeds the timeout and the result is Keep.
        var remaining = timeout - (now - lastInteraction);

        // Keep the menu for the whole flight - the menu is demonstrably not abandoned.
        if (operationInFlight)
            return new(ServiceMenuIdleAction.Keep, remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining);

        // The boundary is inclusive. With a 5 min timeout, exactly 5 min since the last input
        // closes the menu. An in-flight operation already returned above, so it can never be
        // closed here.
        if (remaining <= TimeSpan.Zero)
            return new(ServiceMenuIdleAction.Close, TimeSpan.Zero);

        // For example, 4 min 40 s idle on a 5 min timeout leaves 20 s, so this warns. At exactly
        // 30 s left it also warns, and at 31 s it keeps. The returned remaining time lets the
        // banner count down.
        return remaining <= WarnBefore
            ? new(ServiceMenuIdleAction.Warn, remaining)
            : new(ServiceMenuIdleAction.Keep, remaining);
    }
}
