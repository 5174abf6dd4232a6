namespace CydaTro.Core.Config;

// What the device gathered from locally observable flags that gate an apply.
public sealed record ConfigApplyGate(
    bool GuestSessionActive,
    bool NativeWorkBusy,
    bool PaymentPending)
{
    public static readonly ConfigApplyGate Idle = new(false, false, false);
    public string? PaymentReason { get; init; }
}

public enum ConfigApplyAction
{
    // Already applied and Beheer has been told.
    None,
    // Already applied, but Beheer has not been successfully informed yet.
    AckOnly,
    // A new/changed config may be applied: do it now.
    Apply,
    // Fetched but postponed; retry later.
    Defer,
    // The server returned data that is older than what this device applied.
    RejectStale,
}

public sealed record ConfigApplyDecision(ConfigApplyAction Action, string Reason);

// Decides whether a fetched configuration is stale, already applied, must wait
// for a busy booth, or may be applied now.
public static class ConfigApplyPolicy
{
    public static readonly TimeSpan FetchInterval = TimeSpan.FromSeconds(10);

    public static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(120);

    // Used while an apply is deferred, so the new configuration gets through
    // promptly once the booth is idle.
    public static readonly TimeSpan DeferredRecheck = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Versions that do not parse as non-negative integers are never stale, so they fall through to
    /// the identity and gate checks.
    /// </summary>
    public static ConfigApplyDecision Decide(
        ConfigIdentity fetched,
        ConfigApplyState state,
        ConfigApplyGate gate)
    {
        ArgumentNullException.ThrowIfNull(fetched);

        // Reject versions below the applied or pending version.
        if (IsOlder(fetched.Version, state.Applied?.Version) || IsOlder(fetched.Version, state.Pending?.Version))
        {
            // A fetch is also rejected when it sits below a deferred version, even if it is newer
            // than Applied.
            return new ConfigApplyDecision(ConfigApplyAction.RejectStale, "stale_version");
        }

        // This runs before the gates, so an outstanding acknowledgement goes out even while the
        // booth is busy.
        if (fetched.SameAs(state.Applied))
        {
            return fetched.SameAs(state.Acked)
                ? new ConfigApplyDecision(ConfigApplyAction.None, "unchanged")
                : new ConfigApplyDecision(ConfigApplyAction.AckOnly, "ack_pending");
        }

        // Gate order sets the reported reason: payment outranks native work, which outranks a
        // guest session.
        if (gate.PaymentPending)
        {
            return new ConfigApplyDecision(ConfigApplyAction.Defer, gate.PaymentReason ?? "payment_pending");
        }

        if (gate.NativeWorkBusy)
        {
            return new ConfigApplyDecision(ConfigApplyAction.Defer, "native_work_busy");
        }

        if (gate.GuestSessionActive)
        {
            return new ConfigApplyDecision(ConfigApplyAction.Defer, "guest_session");
        }

        return new ConfigApplyDecision(ConfigApplyAction.Apply, "idle");
    }

    // NumberStyles.None deliberately rejects sign, whitespace and
    // decimal/exponent/currency shapes.
    public static bool IsOlder(string? candidate, string? reference)
        => long.TryParse(candidate, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var candidateValue)
           && long.TryParse(reference, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var referenceValue)
           && candidateValue < referenceValue;

    /// <summary>
    /// Doubles the 10 s base per failure, capped at 120 s: 1 gives 20 s, 2 gives 40 s, 3 gives 80
    /// s, and 4 or more give 120 s. Capping the exponent at 6 keeps the product small for large
    /// counts.
    /// </summary>
    public static TimeSpan NextFetchDelay(int consecutiveFailures)
        => consecutiveFailures <= 0
            ? FetchInterval
            : TimeSpan.FromSeconds(Math.Min(MaxBackoff.TotalSeconds,
                  FetchInterval.TotalSeconds * Math.Pow(2, Math.Min(consecutiveFailures, 6))));
}
