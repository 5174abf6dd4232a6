/*
 * Wraps NayaxGate with the per-session state a bridge needs: a running sequence, the last accepted
 * pulse and the set of processed keys. Observe numbers each pulse, asks the gate for a decision,
 * applies accepted pulses to the gate state, updates the counters and returns the result as event
 * args for the bridge to raise.
 */
using CydaTro.Core.Payments;
using System.Collections.Generic;

namespace CydaTro.Hardware.Payments;

/// <summary>
/// Status snapshot reported by both bridges; LastRefusal is null when the last decision was Ok.
/// </summary>
public sealed record NayaxBridgeStatus(NayaxBridgeConnection Connection, string Port, string BridgeSession, long? LastEventAtMs, long AcceptedPulses, long RejectedPulses, string? LastRefusal, string? LastError);
public sealed class NayaxPulseEventArgs : EventArgs
{
    public required NayaxPulseObservation Observation { get; init; }
    public required string Key { get; init; }
    public required bool Accepted { get; init; }
    public required NayaxPulseRefusal Refusal { get; init; }
    public required bool Simulated { get; init; }
}

/// De host-kant van de filterketen: één sessie, één sequentie, idempotent.
/// Gedeeld door de echte serial-reader en de testmodus, zodat beide
/// door exact dezelfde gate gaan.
public sealed class NayaxPulseFilter
{
    private readonly Func<long> _now;
    private NayaxPulseGateState _state;
    public NayaxPulseFilter(string bridgeSession, Func<long>? now = null)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        BridgeSession = bridgeSession;
        // The gate state starts with the construction time as session start, no accepted pulse yet
        // and an empty ordinal key set.
        _state = new NayaxPulseGateState(_now(), null, null, new HashSet<string>(StringComparer.Ordinal));
    }
    public string BridgeSession { get; private set; }
    public long Sequence { get; private set; }
    public long Accepted { get; private set; }
    public long Rejected { get; private set; }
    public NayaxPulseRefusal LastRefusal { get; private set; }

    /// Nieuwe sessie: nieuwe id, sequentie opnieuw, gecommitteerde keys blijven gelden.
    public void Restart(string bridgeSession)
    {
        BridgeSession = bridgeSession;
        Sequence = 0;
        // The Accepted and Rejected counters are not reset, so they run on across sessions.
        _state = _state with { BridgeStartedAtMs = _now(), LastAcceptedAtMs = null, LastAcceptedSequence = null };
    }
    /// Keys die al (persistent) geaccepteerd waren, zodat een opnieuw verbonden bridge
    /// ze niet nóg een keer geldig acht.
    public void SeedProcessedKeys(IEnumerable<string> keys)
    {
        // Unions the new keys with the existing ones instead of replacing them, so seeding twice
        // keeps both sets.
        var merged = new HashSet<string>(_state.ProcessedKeys, StringComparer.Ordinal);
        foreach (var key in keys) merged.Add(key);
        _state = _state with { ProcessedKeys = merged };
    }
    public NayaxPulseEventArgs Observe(NayaxBridgeConfig config, string terminalId, int durationMs, string signal, bool simulated)
    {
        // Incremented before the observation is built, so the first pulse of a session has
        // sequence 1, and rejected pulses also consume a number.
        Sequence++;
        var observation = new NayaxPulseObservation(durationMs, signal, _now(), Sequence, BridgeSession);
        var decision = NayaxGate.DecidePulse(config, _state, observation, terminalId);
        if (decision.Ok)
        {
            // Only an accepted pulse changes the gate state; a rejection leaves it as it was.
            _state = NayaxGate.ApplyAcceptedPulse(_state, observation, decision.Key);
            Accepted++;
            LastRefusal = NayaxPulseRefusal.Ok;
        }
        else
        {
            Rejected++;
            LastRefusal = decision.Reason;
        }
        // Refusal carries the gate's reason even when Accepted is true.
        return new NayaxPulseEventArgs
        {
            Observation = observation,
            Key = decision.Key,
            Accepted = decision.Ok,
            Refusal = decision.Reason,
            Simulated = simulated,
        };
    }
}
