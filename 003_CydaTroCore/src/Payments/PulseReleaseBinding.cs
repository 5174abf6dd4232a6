/*
 * Decides whether a hardware pulse may release a payment intent, records accepted pulses and
 * builds audit entries. Decide runs a fixed chain of checks and returns the first refusal, or
 * Allow with a deduplication key. The caller then passes that key to Apply, which returns a new
 * state recording the pulse time, key and intent id. The caller must keep the state Apply returns
 * for the next Decide. TerminalKeyPress separately turns matching key down and up events into one
 * accepted release.
 */
using CydaTro.Core.Hardware;

namespace CydaTro.Core.Payments;

public sealed record PulseAuditEntry(long AtMs, string DeviceSource, string DevicePath, int DurationMs, string? IntentId, string? SessionId, LocalInputOutcome Outcome, PulseBindingRefusal Reason);

public static class PulseReleaseBinding
{
    /// <summary>
    /// Joins every identifying field with the bridge session and sequence, so a repeated signal
    /// with the same sequence yields the same key and a new sequence yields a new one.
    /// </summary>
    public static string Key(PulseSignal signal, string intentId) => $"pulse:{signal.TenantId}:{signal.BoothId}:{signal.DeviceId}:{signal.TerminalId}:{intentId}:{signal.BridgeSession}:{signal.Sequence}";

    /// <summary>
    /// Checks run in this order and the first failure wins; a protocol mismatch is reported as
    /// Unknown rather than Reject.
    /// </summary>
    public static PulseBindingResult Decide(LocalInputConfig config, PulseBindingState state, PulseSignal signal, PulseIntent? intent, bool bridgeConnected)
    {
        if (config.Type is LocalInputType.None or LocalInputType.TerminalKey) return PulseBindingResult.Reject(PulseBindingRefusal.InputDisabled);
        if (!LocalInputContract.IsKnownProtocol(config.PulseProtocol)) return PulseBindingResult.Unknown(PulseBindingRefusal.UnknownProtocol);
        if (!string.Equals(signal.Protocol, config.PulseProtocol, StringComparison.OrdinalIgnoreCase)) return PulseBindingResult.Unknown(PulseBindingRefusal.UnknownProtocol);
        if (LocalInputContract.Missing(config).Count > 0) return PulseBindingResult.Reject(PulseBindingRefusal.ConfigIncomplete);
        if (!bridgeConnected) return PulseBindingResult.Reject(PulseBindingRefusal.BridgeOffline);
        if (signal.DurationMs < config.PulseMinMs) return PulseBindingResult.Reject(PulseBindingRefusal.TooShort);
        // A PulseMaxMs of zero or less disables the upper bound.
        if (config.PulseMaxMs > 0 && signal.DurationMs > config.PulseMaxMs) return PulseBindingResult.Reject(PulseBindingRefusal.TooLong);
        if (state.LastAcceptedAtMs is { } previous)
        {
            var elapsed = signal.AtMs - previous;
            // Debounce is tested before cooldown: with debounce 50 and cooldown 2000, an elapsed
            // 30 ms gives Debounce and 500 ms gives Cooldown.
            if (elapsed < config.DebounceMs) return PulseBindingResult.Reject(PulseBindingRefusal.Debounce);
            if (elapsed < config.CooldownMs) return PulseBindingResult.Reject(PulseBindingRefusal.Cooldown);
        }
        if (intent is null) return PulseBindingResult.Reject(PulseBindingRefusal.NoIntent);
        if (!string.Equals(intent.TenantId, signal.TenantId, StringComparison.Ordinal)) return PulseBindingResult.Reject(PulseBindingRefusal.WrongTenant);
        if (!string.Equals(intent.BoothId, signal.BoothId, StringComparison.Ordinal)) return PulseBindingResult.Reject(PulseBindingRefusal.WrongBooth);
        if (!string.Equals(intent.DeviceId, signal.DeviceId, StringComparison.Ordinal)) return PulseBindingResult.Reject(PulseBindingRefusal.WrongDevice);
        if (!string.Equals(intent.TerminalId, signal.TerminalId, StringComparison.Ordinal)) return PulseBindingResult.Reject(PulseBindingRefusal.WrongTerminal);
        if (intent.ExpiresAtMs <= signal.AtMs) return PulseBindingResult.Reject(PulseBindingRefusal.IntentExpired);
        // Refused if either the intent's own flag or this state's set marks it as released.
        if (intent.Released || state.ReleasedIntents.Contains(intent.IntentId)) return PulseBindingResult.Reject(PulseBindingRefusal.IntentAlreadyReleased);
        var key = Key(signal, intent.IntentId);
        if (state.ProcessedKeys.Contains(key)) return PulseBindingResult.Reject(PulseBindingRefusal.DuplicatePulse);
        return PulseBindingResult.Allow(key);
    }

    /// <summary>
    /// Copies both sets instead of adding to them, so the passed-in state is left unchanged;
    /// nothing here repeats Decide's checks.
    /// </summary>
    public static PulseBindingState Apply(PulseBindingState state, PulseSignal signal, PulseIntent intent, string key) => state with
    {
        LastAcceptedAtMs = signal.AtMs,
        ProcessedKeys = new HashSet<string>(state.ProcessedKeys, StringComparer.Ordinal) { key },
        ReleasedIntents = new HashSet<string>(state.ReleasedIntents, StringComparer.Ordinal) { intent.IntentId },
    };

    public static PulseAuditEntry Audit(PulseSignal signal, string devicePath, PulseIntent? intent, string? sessionId, PulseBindingResult result) => new(signal.AtMs, signal.DeviceSource, devicePath, signal.DurationMs, intent?.IntentId, sessionId, result.Outcome, result.Reason);
}

public sealed class TerminalKeyPress
{
    bool held;
    public void Reset() => held = false;
    public bool Accept(string? configuredPath, string? configuredKey, string path, string key, bool released)
    {
        if (!string.Equals(configuredPath, path, StringComparison.OrdinalIgnoreCase) || !Ci2KeystrokeKey.Matches(configuredKey, key)) return false;
        // True only for a release that follows a seen press; a release with no prior press returns
        // false, and non-matching events return before held is touched.
        var release = released && held;
        held = !released;
        return release;
    }
}
