/*
 * Drives one LED adapter and sends every device command through a single-slot gate. The
 * constructor validates settings and keeps the adapter only when lighting is enabled and valid;
 * with no adapter, each command returns a failed result without taking the gate. Probe, cue and
 * flash calls take the gate through TryOwnAsync. Device writes go through ApplyLockedAsync and
 * WithTimeout, which turn timeouts and exceptions into failed results and refresh the status
 * record. A flash waits for its planned start, shows the Capture cue for FlashMs, and then
 * restores Idle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace CydaTro.Core.Lighting;

/// <summary>
/// Owns the LED adapter. One gate (SemaphoreSlim) serializes every device command so
/// a flash can never interleave with a mood command. A command that cannot get the
/// gate, or whose own timeout (default 1.5s) fires, returns a structured failure and
/// the show continues. After <see cref="ShutdownAsync"/> the controller is dead:
/// nothing is sent again.
///
/// Flash timing uses "planned start": the capture cue is applied at shutter + offset;
/// a flash that gets the gate more than <see cref="StaleToleranceMs"/> after the
/// shutter is skipped (too_late) instead of flashing out of sync.
/// </summary>
public sealed class LightingController
{
    /// <summary>
    /// Example: a shutter due at t=1100 ms makes a flash that gets the gate at 1130 too late, since
    /// 1130 &gt; 1125.
    /// </summary>
    public const int StaleToleranceMs = 25;

    private readonly ILightAdapter? _adapter;
    private readonly LightingSettings _settings;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<double> _nowMs;
    private readonly TimeSpan _commandTimeout;

    private readonly SemaphoreSlim _owner = new(1, 1);
    /// <summary>
    /// This set and the queue below hold the last 256 flashed sequence ids: the set for lookup, the
    /// queue for eviction order.
    /// </summary>
    private readonly HashSet<long> _seen = new();
    private readonly Queue<long> _seenOrder = new();
    /// <summary>
    /// Linked into each flash so ShutdownAsync can abort a flash that is waiting or holding.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Volatile because it is read from several tasks outside any lock.
    /// </summary>
    private volatile bool _stopped;
    private LightStatus _status;

    public LightingController(LightingSettings settings, ILightAdapter? adapter,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeSpan? commandTimeout = null, Func<double>? monotonicMs = null)
    {
        _settings = settings;
        var issue = LightingValidation.Validate(settings);
        // A null adapter here makes every public command return early.
        _adapter = settings.Enabled && issue is null ? adapter : null;
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
        // Monotonic milliseconds from Stopwatch ticks, so wall-clock changes do not move flash
        // timing.
        _nowMs = monotonicMs ?? (() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        _commandTimeout = commandTimeout ?? TimeSpan.FromMilliseconds(1500);
        // Disabled when off, Error for a validation issue or a missing adapter, otherwise Checking
        // until the first probe or command.
        _status = new LightStatus(
            !settings.Enabled ? LightHealth.Disabled
                : issue is not null || adapter is null ? LightHealth.Error : LightHealth.Checking,
            settings.Provider, null,
            settings.Enabled ? issue ?? (adapter is null ? "Geen adapter voor dit apparaat." : null) : null,
            null, null,
            "Tijdlijn rond de opname; vertraging per apparaat gemeten, geen sluitersync.");
    }

    public LightStatus Status => _status;
    public bool Enabled => _settings.Enabled;
    public bool Stopped => _stopped;

    public async Task<LightResult> ProbeAsync(CancellationToken ct)
    {
        // Returns the error stored by the constructor when there is one.
        if (_adapter is null || _stopped) return new LightResult(false, _status.LastError ?? "LED-rand staat uit.", TimeSpan.Zero);
        if (!await TryOwnAsync(ct)) return Stale("LED-rand wordt opnieuw ingesteld.");
        try
        {
            var r = await WithTimeout(c => _adapter.ProbeAsync(c), ct);
            _status = _status with { Health = r.Ok ? LightHealth.Ready : LightHealth.Error, LastError = r.Error, LastCommandMs = r.Elapsed.TotalMilliseconds };
            return r;
        }
        finally { _owner.Release(); }
    }

    public async Task<LightResult> ApplyCueAsync(LightCue cue, CancellationToken ct)
    {
        if (_adapter is null || _stopped) return new LightResult(false, "LED-rand staat uit.", TimeSpan.Zero);
        if (!await TryOwnAsync(ct)) return Stale("LED-rand wordt opnieuw ingesteld.");
        try { return await ApplyLockedAsync(cue, ct); }
        finally { _owner.Release(); }
    }

    /// <summary>Flash for a shutter due in <paramref name="msUntilShutter"/> ms. Releases the gate on return.</summary>
    public async Task<LightResult> FlashAsync(long sequenceId, int msUntilShutter, CancellationToken ct,
        bool enforceDeadline = true)
    {
        var now = _nowMs();
        // A negative delay is clamped, so a shutter already due counts as now.
        var shutterAt = now + Math.Max(0, msUntilShutter);
        // Example: now=1000, msUntilShutter=100 and OffsetMs=-30 give shutterAt=1100 and
        // plannedStart=1070. With an offset of -200 the start clamps to 1000, so the flash fires
        // at once.
        var plannedStart = Math.Max(now, shutterAt + _settings.OffsetMs);

        if (_adapter is null || _stopped) return new LightResult(false, "LED-rand staat uit.", TimeSpan.Zero);
        lock (_seen)
        {
            // The id is recorded before the gate is taken, so a retry with the same id is refused
            // even if this flash fails or is skipped.
            if (!_seen.Add(sequenceId)) return new LightResult(false, "Deze opname heeft al geflitst.", TimeSpan.Zero);
            _seenOrder.Enqueue(sequenceId);
            while (_seenOrder.Count > 256) _seen.Remove(_seenOrder.Dequeue());
        }
        // Elapsed includes the time spent waiting for the gate.
        var sw = Stopwatch.StartNew();
        if (!await TryOwnAsync(ct)) return Stale("LED-rand wordt opnieuw ingesteld.");
        var changed = false;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
        try
        {
            var current = _nowMs();
            var wait = plannedStart - current;
            // A skipped flash leaves changed false, so the finally does not write the Idle cue.
            // Passing enforceDeadline=false turns this check off.
            if (enforceDeadline && current > shutterAt + StaleToleranceMs)
            {
                _status = _status with { LastError = "Flits overgeslagen: te laat voor de opname." };
                return new LightResult(false, "too_late", sw.Elapsed);
            }
            // The wait is measured from when the gate was obtained, so gate contention shortens
            // it.
            if (wait > 0) await _delay(TimeSpan.FromMilliseconds(wait), linked.Token);
            // Set before the write so the finally restores Idle even if the Capture cue or the
            // hold is cancelled.
            changed = true;
            var on = await ApplyLockedAsync(LightCue.Capture, linked.Token);
            // A positive value means the light came on after the shutter.
            var onVsShutter = on.Ok ? _nowMs() - shutterAt : (double?)null;
            if (on.Ok) await _delay(TimeSpan.FromMilliseconds(_settings.FlashMs), linked.Token);
            _status = _status with { LastFlashSequenceId = sequenceId, LastLightOnVsShutterMs = onVsShutter };
            return on with { Elapsed = sw.Elapsed, OnVsShutterMs = onVsShutter };
        }
        catch (OperationCanceledException) { return new LightResult(false, "cancelled", sw.Elapsed); }
        finally
        {
            // Uses CancellationToken.None so Idle is written even after cancellation. Errors are
            // swallowed so the gate is always released; after shutdown nothing is sent.
            if (changed && !_stopped) { try { await ApplyLockedAsync(LightCue.Idle, CancellationToken.None); } catch { } }
            _owner.Release();
        }
    }

    /// <summary>Cancel everything, wait (bounded) for the gate, optionally restore the idle cue, then die.</summary>
    public async Task ShutdownAsync(TimeSpan bound, bool restoreIdle)
    {
        // A second call returns at once.
        if (_stopped) return;
        _stopped = true; // latch: nothing is sent after this
        // Aborts any flash delay; that flash then skips its Idle restore because _stopped is set,
        // and frees the gate.
        _life.Cancel();
        var owned = false;
        // Returns false when the bound expires; without the gate no Idle cue is written.
        try { owned = await _owner.WaitAsync(bound); }
        catch { }
        try
        {
            if (owned && restoreIdle && _adapter is not null)
                await ApplyLockedAsync(LightCue.Idle, CancellationToken.None);
        }
        catch { }
        finally { if (owned) _owner.Release(); }
    }

    private async Task<bool> TryOwnAsync(CancellationToken ct)
    {
        try { await _owner.WaitAsync(ct); }
        catch (OperationCanceledException) { return false; }
        // Checked after the wait because shutdown may latch while this call is queued.
        if (_stopped) { _owner.Release(); return false; }
        return true;
    }

    private static LightResult Stale(string why) => new(false, why, TimeSpan.Zero);

    /// <summary>Device write with the command timeout. Caller owns the gate.</summary>
    private async Task<LightResult> ApplyLockedAsync(LightCue cue, CancellationToken ct)
    {
        // A cue with no setting falls back to black at brightness 0. A color that fails to parse
        // leaves rgb as (0,0,0).
        var cfg = _settings.Cues.TryGetValue(cue, out var c) ? c : new LightCueSetting("#000000", 0);
        Rgb.TryParse(cfg.Color, out var rgb);
        var r = await WithTimeout(t => _adapter!.SetColorAsync(rgb, cfg.Brightness, t), ct);
        // On failure the previous cue is kept as current, while health and error follow this
        // result.
        _status = _status with
        {
            CurrentCue = r.Ok ? cue : _status.CurrentCue,
            Health = r.Ok ? LightHealth.Ready : LightHealth.Error,
            LastError = r.Error,
            LastCommandMs = r.Elapsed.TotalMilliseconds,
        };
        return r;
    }

    private async Task<LightResult> WithTimeout(Func<CancellationToken, Task<LightResult>> op, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        TimeSpan timeout = _commandTimeout;
        // The linked source fires on either the caller's cancellation or the command timeout.
        cts.CancelAfter(timeout);
        var sw = Stopwatch.StartNew();
        try
        {
            // Cancellation by the caller propagates as an exception. Only a timeout, where the
            // caller's token is not cancelled, becomes a result.
            return await op(cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reports the configured timeout as the elapsed time.
            return new LightResult(false, "LED-apparaat reageerde niet op tijd.", timeout);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            var msg = ex.GetType().Name + ": " + ex.Message;
            // The exception type and message are cut to at most 120 characters.
            return new LightResult(false, msg[..Math.Min(120, msg.Length)], sw.Elapsed);
        }
    }
}
