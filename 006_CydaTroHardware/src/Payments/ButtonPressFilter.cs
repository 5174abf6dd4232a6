using CydaTro.Core.Hardware;

namespace CydaTro.Hardware.Payments;

/// <summary>
/// Filters presses of a plain button: the press length must fit the configured pulse window, a
/// press inside the debounce time of the last accepted one is dropped, and a sequence number that
/// does not rise within one bridge session is a replay.
/// </summary>
public sealed class ButtonPressFilter(LocalInputConfig config)
{
    private long? _lastAcceptedAtMs;
    private long _lastSequence = -1;
    private string? _session;

    public bool Accept(long atMs, int durationMs, long sequence, string bridgeSession)
    {
        if (durationMs < config.PulseMinMs) return false;
        // A PulseMaxMs of zero or less sets no upper bound.
        if (config.PulseMaxMs > 0 && durationMs > config.PulseMaxMs) return false;
        if (string.Equals(_session, bridgeSession, StringComparison.Ordinal) && sequence <= _lastSequence) return false;
        if (_lastAcceptedAtMs is { } previous && atMs - previous < config.DebounceMs) return false;
        _session = bridgeSession;
        _lastSequence = sequence;
        _lastAcceptedAtMs = atMs;
        return true;
    }
}
