/*
 * Classifies a stream of pressed and released samples for one button into pulse events, judging
 * each press by its length when it is released.
 */
namespace CydaTro.Core.Hardware;

public readonly record struct JoystickPulseEvent(JoystickPulseKind Kind, int DurationMs, long AtMs, long Sequence);

public sealed class JoystickPulseDetector(LocalInputConfig config)
{
    /// <summary>
    /// After construction or a disconnect, a released sample must be seen before any press counts,
    /// so a button held at start is ignored until it is let go.
    /// </summary>
    private bool _armed;
    private bool _pressed;
    private bool _stuckReported;
    private bool _inCooldown;
    private long _pressedAt;
    private long? _lastPulseAt;
    private long _sequence;

    public JoystickPulseEvent? Disconnected(long nowMs)
    {
        var was = _pressed;
        _armed = false;
        _pressed = false;
        _stuckReported = false;
        return was ? Emit(JoystickPulseKind.Interrupted, (int)(nowMs - _pressedAt), nowMs) : null;
    }

    public JoystickPulseEvent? Sample(bool pressed, long nowMs)
    {
        if (!_armed)
        {
            if (!pressed) _armed = true;
            return null;
        }
        if (pressed && !_pressed)
        {
            _pressed = true;
            _pressedAt = nowMs;
            _stuckReported = false;
            // Cooldown is decided at press time: with CooldownMs 3000 and a pulse at 10000, a
            // press at 12500 ends as Cooldown whatever its length.
            _inCooldown = _lastPulseAt is { } last && nowMs - last < config.CooldownMs;
            return null;
        }
        if (pressed && _pressed)
        {
            var held = nowMs - _pressedAt;
            // With PulseMaxMs 500 and ReleaseWaitMs 1000, Stuck fires once after more than 1500 ms
            // held, and the later release emits nothing.
            if (!_stuckReported && held > config.PulseMaxMs + config.ReleaseWaitMs)
            {
                _stuckReported = true;
                return Emit(JoystickPulseKind.Stuck, (int)held, nowMs);
            }
            return null;
        }
        if (!pressed && _pressed)
        {
            _pressed = false;
            var held = (int)(nowMs - _pressedAt);
            if (_stuckReported) return null;
            if (_inCooldown) return Emit(JoystickPulseKind.Cooldown, held, nowMs);
            if (held < config.PulseMinMs) return Emit(JoystickPulseKind.TooShort, held, nowMs);
            if (config.PulseMaxMs > 0 && held > config.PulseMaxMs)
                return Emit(JoystickPulseKind.TooLong, held, nowMs);
            // Only accepted pulses start a new cooldown; rejected presses and disconnects leave it
            // unchanged.
            _lastPulseAt = nowMs;
            return Emit(JoystickPulseKind.Pulse, held, nowMs);
        }
        return null;
    }

    private JoystickPulseEvent Emit(JoystickPulseKind kind, int duration, long at) =>
        new(kind, duration, at, ++_sequence);
}
