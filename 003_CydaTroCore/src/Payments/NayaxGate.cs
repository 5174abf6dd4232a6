/*
 * Decides from the values passed in whether a Nayax status, a Platform release, a bridge
 * configuration, a credit pulse or a booth capture may proceed. Each decision method tests its
 * conditions in a fixed order and returns the first refusal it meets, so the reported reason
 * depends on that order. Pulse admission builds its duplicate key with IdempotencyKey, and
 * ApplyAcceptedPulse produces the next gate state from an accepted pulse without altering the
 * state passed in. ConsumeRelease and ReleaseAfterCaptureFailure set and clear the consumed time
 * that BoothMayCapture checks.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CydaTro.Core.Payments;

/// <summary>
/// Pure, testable rules for the Nayax bridge. The station holds no credentials,
/// so it must mirror the platform-side checks locally: never reveal money, never
/// serve an unapproved or replayed transaction, never charge twice, and never let
/// a "Test Mode" approval escape into production.
/// </summary>
public static class NayaxGate
{
    /// <summary>Statuses Nayax uses for an approved transaction across its APIs.</summary>
    private static readonly HashSet<string> Approved = new(StringComparer.OrdinalIgnoreCase)
    {
        "approved", "approval", "success", "successful", "completed", "settled", "paid", "authorized", "authorised", "1",
    };

    private static readonly HashSet<string> Declined = new(StringComparer.OrdinalIgnoreCase)
    {
        "declined", "decline", "denied", "failed", "failure", "refused", "rejected", "error", "0",
    };

    private static readonly HashSet<string> Cancelled = new(StringComparer.OrdinalIgnoreCase)
    {
        "cancelled", "canceled", "aborted", "reversed", "voided", "refunded",
    };

    private static readonly HashSet<string> Pending = new(StringComparer.OrdinalIgnoreCase)
    {
        "pending", "processing", "in_progress", "started", "waiting", "authorizing",
    };

    /// <summary>Bauds the UART/bridge may legitimately use, so a bizarre value is refused.</summary>
    private static readonly int[] AllowedBaud = [1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200];

    /// <summary>
    /// Accepts COM1 to COM256 (COM0 and leading zeros such as COM01 fail), a /dev/ name of 1–40
    /// letters, digits, dots, underscores or hyphens, or an HID: name of 1–60 such characters plus
    /// colons; an empty string fails.
    /// </summary>
    private static readonly Regex PortPattern = new(
        @"^(COM([1-9]|[1-9]\d|1\d\d|2[0-4]\d|25[0-6])|/dev/[A-Za-z0-9._-]{1,40}|HID:[A-Za-z0-9._:-]{1,60})$",
        RegexOptions.Compiled);

    /// <summary>
    /// Up to 64 printable ASCII characters, space through tilde; the empty string matches, so an
    /// empty expected signal is valid.
    /// </summary>
    private static readonly Regex PrintableSignal = new(
        @"^[\x20-\x7e]{0,64}$",
        RegexOptions.Compiled);

    // ---- outcome classification -----------------------------------------

    public static NayaxOutcome Outcome(string? status)
    {
        // Null and whitespace-only statuses are Unknown; trimming plus case-insensitive sets make
        // " Approved " count as Approved.
        var normalized = (status ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return NayaxOutcome.Unknown;
        }

        // Sets are checked in the order Approved, Declined, Cancelled, Pending; a status in none
        // of them is Unknown.
        if (Approved.Contains(normalized)) return NayaxOutcome.Approved;
        if (Declined.Contains(normalized)) return NayaxOutcome.Declined;
        if (Cancelled.Contains(normalized)) return NayaxOutcome.Cancelled;
        if (Pending.Contains(normalized)) return NayaxOutcome.Pending;

        return NayaxOutcome.Unknown;
    }

    /// <summary>
    /// Unknown and any other unlisted outcome map to Error, never to a waiting state.
    /// </summary>
    public static NayaxState StateForOutcome(NayaxOutcome outcome) => outcome switch
    {
        NayaxOutcome.Approved => NayaxState.Approved,
        NayaxOutcome.Declined => NayaxState.Declined,
        NayaxOutcome.Cancelled => NayaxState.Cancelled,
        NayaxOutcome.Pending => NayaxState.AwaitingPayment,
        _ => NayaxState.Error,
    };

    // ---- re-validation before a wallet credit may be released -----------

    /// <summary>
    /// Decide whether an authenticated Platform release may be served locally.
    /// Only Platform-issued, integrity-verified, approved, active, non-test
    /// transactions qualify; anything else stays non-serveable.
    /// </summary>
    public static NayaxDecision DecideRelease(NayaxReleaseRequest request)
    {
        // The first failing check decides the refusal; an unverified test-mode request reports
        // TestMode, not an integrity refusal.
        if (!string.Equals(request.Brand, "nayax", StringComparison.OrdinalIgnoreCase))
        {
            return NayaxDecision.Refuse(NayaxRefusal.WrongBrand);
        }
        if (!request.TerminalActive)
        {
            return NayaxDecision.Refuse(NayaxRefusal.TerminalInactive);
        }
        if (request.TestMode)
        {
            return NayaxDecision.Refuse(NayaxRefusal.TestMode);
        }
        if (!request.Verified)
        {
            // Pulse-sourced requests report PulseUnverified; every other source reports
            // IntegrityUnverified.
            return NayaxDecision.Refuse(request.Source == NayaxSource.Pulse
                ? NayaxRefusal.PulseUnverified : NayaxRefusal.IntegrityUnverified);
        }
        if (request.Outcome != NayaxOutcome.Approved)
        {
            return NayaxDecision.Refuse(NayaxRefusal.NotApproved);
        }
        if (request.AlreadyProcessed)
        {
            return NayaxDecision.Refuse(NayaxRefusal.Duplicate);
        }
        // Zero passes; only negative amounts are refused.
        if (request.AmountCents < 0)
        {
            return NayaxDecision.Refuse(NayaxRefusal.AmountInvalid);
        }
        if (string.IsNullOrWhiteSpace(request.DeviceId))
        {
            return NayaxDecision.Refuse(NayaxRefusal.NoDevice);
        }

        return NayaxDecision.Allow();
    }

    /// <summary>Stable idempotency key so a pulse can never produce a second wallet credit.</summary>
    public static string IdempotencyKey(
        NayaxSource source,
        string terminalId,
        string? reference = null,
        long? sequence = null,
        string? bridgeSession = null)
    {
        // API keys use the trimmed reference and pulse keys use session and sequence; missing
        // parts become fixed placeholders, so terminal T1, session s and no sequence gives
        // nayax:pulse:T1:s:no-seq.
        if (source == NayaxSource.Api)
        {
            var unique = (reference ?? string.Empty).Trim();
            return $"nayax:api:{terminalId}:{(unique.Length == 0 ? "no-reference" : unique)}";
        }

        var session = (bridgeSession ?? string.Empty).Trim();
        if (session.Length == 0)
        {
            session = "no-session";
        }
        // Invariant culture keeps the digits the same whatever the machine's locale, so one pulse
        // always yields one key.
        var seq = sequence?.ToString(CultureInfo.InvariantCulture) ?? "no-seq";
        return $"nayax:pulse:{terminalId}:{session}:{seq}";
    }

    // ---- bridge configuration -------------------------------------------

    public static NayaxConfigResult ValidateBridgeConfig(NayaxBridgeConfig config)
    {
        // Enum.IsDefined rejects numeric values cast into the enum that name no member.
        if (!Enum.IsDefined(config.Transport))
        {
            return new NayaxConfigResult(false, NayaxConfigRefusal.TransportInvalid, null);
        }
        if (!PortPattern.IsMatch(config.Port ?? string.Empty))
        {
            return new NayaxConfigResult(false, NayaxConfigRefusal.PortInvalid, null);
        }
        if (Array.IndexOf(AllowedBaud, config.BaudRate) < 0)
        {
            return new NayaxConfigResult(false, NayaxConfigRefusal.BaudInvalid, null);
        }
        if (config.DataBits < 5 || config.DataBits > 8)
        {
            return new NayaxConfigResult(false, NayaxConfigRefusal.DataBitsInvalid, null);
        }
        if (!Enum.IsDefined(config.Parity))
        {
            return new NayaxConfigResult(false, NayaxConfigRefusal.ParityInvalid, null);
        }
        // 1, 1.5 and 2 are exactly representable doubles, so exact equality is a reliable test
        // here.
        if (config.StopBits != 1d && config.StopBits != 1.5d && config.StopBits != 2d)
        {
            return new NayaxConfigResult(false, NayaxConfigRefusal.StopBitsInvalid, null);
        }
        // All bounds are inclusive: pulse 20–5000 ms, tolerance 0–5000 ms, and below, debounce
        // 200–120000 ms.
        if (config.PulseMs is < 20 or > 5000 || config.PulseToleranceMs is < 0 or > 5000)
        {
            return new NayaxConfigResult(false, NayaxConfigRefusal.PulseInvalid, null);
        }
        if (config.DebounceMs is < 200 or > 120_000)
        {
            return new NayaxConfigResult(false, NayaxConfigRefusal.DebounceInvalid, null);
        }
        if (config.ExpectedSignal is not null && !PrintableSignal.IsMatch(config.ExpectedSignal))
        {
            return new NayaxConfigResult(false, NayaxConfigRefusal.SignalInvalid, null);
        }

        // On success the same config object is returned; refusals carry null.
        return new NayaxConfigResult(true, NayaxConfigRefusal.None, config);
    }

    // ---- pulse admission ------------------------------------------------

    /// <summary>
    /// Decide whether an observed credit pulse is credible. The pulse is the one
    /// place the station's own configuration is authoritative, because the pulse
    /// protocol carries no Nayax identity at all.
    /// </summary>
    public static NayaxPulseDecision DecidePulse(
        NayaxBridgeConfig config,
        NayaxPulseGateState state,
        NayaxPulseObservation observation,
        string terminalId)
    {
        // Pulses timestamped before the bridge started are refused before any other check.
        if (observation.AtMs < state.BridgeStartedAtMs)
        {
            return NayaxPulseDecision.Refuse(NayaxPulseRefusal.StaleBeforeStart);
        }

        // PulseMs 100 with tolerance 30 accepts 70–130 ms; with tolerance 90 the lower bound would
        // be 10 and is raised to 20.
        var minimum = Math.Max(20, config.PulseMs - config.PulseToleranceMs);
        var maximum = config.PulseMs + config.PulseToleranceMs;
        if (observation.DurationMs < minimum)
        {
            return NayaxPulseDecision.Refuse(NayaxPulseRefusal.TooShort);
        }
        if (observation.DurationMs > maximum)
        {
            return NayaxPulseDecision.Refuse(NayaxPulseRefusal.TooLong);
        }

        var expected = (config.ExpectedSignal ?? string.Empty).Trim();
        // Comparison is ordinal on trimmed values, so case matters; an empty expected signal
        // accepts any signal.
        if (expected.Length > 0 && !string.Equals((observation.Signal ?? string.Empty).Trim(), expected, StringComparison.Ordinal))
        {
            return NayaxPulseDecision.Refuse(NayaxPulseRefusal.WrongSignal);
        }

        // Replay is judged only once a pulse has been accepted with a timestamp; after sequence 7,
        // another 7 or anything lower is refused.
        if (state.LastAcceptedSequence is { } lastSequence && state.LastAcceptedAtMs is not null
            && observation.Sequence <= lastSequence)
        {
            return NayaxPulseDecision.Refuse(NayaxPulseRefusal.SequenceReplay);
        }
        // With DebounceMs 1000, a pulse 400 ms after the last accepted one is refused even with a
        // higher sequence.
        if (state.LastAcceptedAtMs is { } lastAt && observation.AtMs - lastAt < config.DebounceMs)
        {
            return NayaxPulseDecision.Refuse(NayaxPulseRefusal.Debounce);
        }

        // The key is returned on allow so the caller can pass it to ApplyAcceptedPulse.
        var key = IdempotencyKey(NayaxSource.Pulse, terminalId, sequence: observation.Sequence, bridgeSession: observation.BridgeSession);
        if (state.ProcessedKeys.Contains(key))
        {
            return NayaxPulseDecision.Refuse(NayaxPulseRefusal.Duplicate);
        }

        return NayaxPulseDecision.Allow(key);
    }

    public static NayaxPulseGateState ApplyAcceptedPulse(
        NayaxPulseGateState state,
        NayaxPulseObservation observation,
        string key)
    {
        // Copies the processed keys into a new ordinal set instead of adding to the caller's set,
        // so the earlier state keeps its keys; a repeated key collapses in the set.
        var keys = new HashSet<string>(state.ProcessedKeys, StringComparer.Ordinal) { key };
        return state with { LastAcceptedAtMs = observation.AtMs, LastAcceptedSequence = observation.Sequence, ProcessedKeys = keys };
    }

    // ---- booth capture eligibility --------------------------------------

    public static NayaxGateDecision BoothMayCapture(NayaxRelease? release, string tenantId, string deviceId, long nowMs)
    {
        if (release is null)
        {
            return NayaxGateDecision.Refuse(NayaxGateRefusal.NoRelease);
        }
        if (!string.Equals(release.TenantId, tenantId, StringComparison.Ordinal))
        {
            return NayaxGateDecision.Refuse(NayaxGateRefusal.WrongTenant);
        }
        // The device is compared only when the release names one, so a release with an empty
        // device id passes for any device.
        if (!string.IsNullOrEmpty(release.DeviceId) && !string.Equals(release.DeviceId, deviceId, StringComparison.Ordinal))
        {
            return NayaxGateDecision.Refuse(NayaxGateRefusal.WrongDevice);
        }
        if (release.ConsumedAtMs is not null)
        {
            return NayaxGateDecision.Refuse(NayaxGateRefusal.Consumed);
        }
        // Expiry is inclusive: a release expiring at 1000 is refused when nowMs is 1000.
        if (release.ExpiresAtMs <= nowMs)
        {
            return NayaxGateDecision.Refuse(NayaxGateRefusal.Expired);
        }

        return NayaxGateDecision.Allow();
    }

    /// <summary>A failed capture releases the authorisation so it can be retried.</summary>
    public static NayaxRelease ReleaseAfterCaptureFailure(NayaxRelease release)
        => release with { ConsumedAtMs = null };

    /// <summary>
    /// An already consumed release keeps its first consumed time.
    /// </summary>
    public static NayaxRelease ConsumeRelease(NayaxRelease release, long nowMs)
        => release.ConsumedAtMs is null ? release with { ConsumedAtMs = nowMs } : release;

    /// <summary>"Test Mode" only exists outside production, mirroring the platform.</summary>
    public static bool TestModeAllowed(string environment, bool requested)
        => requested && !string.Equals(environment, "production", StringComparison.OrdinalIgnoreCase);
}
