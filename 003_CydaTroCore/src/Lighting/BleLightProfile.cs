/*
 * Checks a declarative BLE light profile, builds its frames from a template of hex bytes and
 * {R}{G}{B}{L} placeholders, and sends them through a GATT adapter. The adapter opens the write
 * characteristic, and the optional ACK characteristic, through IBleGattLink, writes the frame and
 * reports success only when an exact ACK notification arrives before the timeout. A semaphore runs
 * calls one at a time. A generation counter, bumped by each SetColorAsync call, each disconnect
 * and disposal, turns stale work into "superseded" or "disconnected". A separate subscription
 * epoch makes callbacks from replaced subscriptions do nothing, and failed opens back off
 * exponentially.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CydaTro.Core.Lighting;

/// <summary>Declarative local BLE frame profile.</summary>
public sealed record BleLightProfile
{
    public const int MaxFrameBytes = 20;
    public static readonly IReadOnlyList<string> ProvenModelProfiles = [];
    /// <summary>
    /// The whole template must be a run of two-digit hex tokens or placeholders, so "7e{R}{G}{B}ef"
    /// matches while "7e0{R}" fails on the odd digit.
    /// </summary>
    private static readonly Regex Template = new("^([0-9a-fA-F]{2}|\\{[RGBL]\\})+$", RegexOptions.CultureInvariant);
    public required string DeviceId { get; init; }
    public required Guid Service { get; init; }
    public required Guid WriteCharacteristic { get; init; }
    public required bool WithResponse { get; init; }
    public required string FrameTemplate { get; init; }
    public Guid? AckCharacteristic { get; init; }
    public string? AckHex { get; init; }
    public string ProfileId { get; init; } = "custom_frame";
    public static string? Validate(BleLightProfile p)
    {
        // While ProvenModelProfiles is empty, only "custom_frame" passes.
        if (p.ProfileId != "custom_frame" && !ProvenModelProfiles.Contains(p.ProfileId)) return "Onbekend BLE-profiel.";
        if (string.IsNullOrWhiteSpace(p.DeviceId) || p.DeviceId.Length > 256) return "Kies een gekoppeld Bluetooth-apparaat.";
        if (p.Service == Guid.Empty || p.WriteCharacteristic == Guid.Empty) return "Service en characteristic zijn verplicht.";
        if (!Template.IsMatch(p.FrameTemplate)) return "Frame mag alleen hex-bytes en {R}{G}{B}{L} bevatten.";
        // A template carrying only {G} or {B} is rejected.
        if (!p.FrameTemplate.Contains("{R}") && !p.FrameTemplate.Contains("{L}")) return "Frame moet kleur of helderheid bevatten.";
        // Each token is one byte, so "7e{R}{G}{B}ef" counts as 5.
        if (FrameLength(p.FrameTemplate) > MaxFrameBytes) return $"Frame is langer dan {MaxFrameBytes} bytes.";
        // The ACK characteristic and the ACK bytes must both be set or both be null.
        if (p.AckCharacteristic is null != (p.AckHex is null)) return "ACK vraagt zowel characteristic als exacte bytes.";
        // At most 40 hex digits, which is 20 bytes, and the count must be even so the bytes
        // convert whole.
        if (p.AckHex is not null && (p.AckHex.Length > 40 || p.AckHex.Length == 0 || p.AckHex.Length % 2 != 0 || !p.AckHex.All(Uri.IsHexDigit))) return "ACK moet exacte hex-bytes zijn.";
        return null;
    }
    private static int FrameLength(string t) => Regex.Matches(t, "[0-9a-fA-F]{2}|\\{[RGBL]\\}").Count;
    /// <summary>
    /// Relies on Validate having accepted the template. Tokens are taken in order, one byte each,
    /// and brightness is clamped, so 300 becomes 0xFF and -5 becomes 0.
    /// </summary>
    public byte[] Build(Rgb c, int brightness)
    {
        var b = new List<byte>();
        foreach (Match m in Regex.Matches(FrameTemplate, "[0-9a-fA-F]{2}|\\{[RGBL]\\}"))
            b.Add(m.Value switch { "{R}" => c.R, "{G}" => c.G, "{B}" => c.B, "{L}" => (byte)Math.Clamp(brightness, 0, 255), _ => byte.Parse(m.Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture) });
        return b.ToArray();
    }
}

/// <summary>Byte-exact profile adapter; a missing ACK or failed write never reports success.</summary>
public sealed class BleGattLightAdapter : ILightAdapter, IAsyncDisposable
{
    private IBleGattLink _l; private BleLightProfile _p; private Func<DateTimeOffset>? _now;
    private readonly SemaphoreSlim _gate = new(1, 1); private readonly TimeSpan _ackTimeout;
    private IBleCharacteristic? _write, _ack; private IAsyncDisposable? _ackSub; private TaskCompletionSource<bool>? _ackWaiter;
    private long _generation; private long _subscriptionEpoch; private bool _hooked; private DateTimeOffset _retryAt; private int _failures;
    public int IgnoredNotifications { get; private set; }
    public string? LastEvidence { get; private set; }
    public string? LastError { get; private set; }
    public BleGattLightAdapter(IBleGattLink link, BleLightProfile profile, TimeSpan? ackTimeout = null, Func<DateTimeOffset>? now = null)
    {
        _l = link; _p = profile; _now = now; _ackTimeout = ackTimeout ?? TimeSpan.FromMilliseconds(800);
    }
    public LightProviderKind Kind => LightProviderKind.BleGatt;
    /// <summary>
    /// Raised by the link. Clearing the cached characteristics makes the next EnsureOpenAsync
    /// reopen them, and completing the waiter with false stops SetColorAsync from waiting out the
    /// full timeout.
    /// </summary>
    private void OnDisconnected()
    {
        Interlocked.Increment(ref _subscriptionEpoch);
        Interlocked.Increment(ref _generation);
        _write = null; _ack = null; _ackWaiter?.TrySetResult(false); LastError = "disconnected";
    }
    private async Task<string?> EnsureOpenAsync(CancellationToken ct)
    {
        // A snapshot taken so a disconnect or a newer SetColorAsync call during the awaits below
        // can be detected and answered with "disconnected".
        var openingGeneration = Interlocked.Read(ref _generation);
        // The backoff applies only while no write characteristic is cached.
        if (_write is null && (_now?.Invoke() ?? DateTimeOffset.UtcNow) < _retryAt) return "Bluetooth-herverbinding wacht op de herstelpauze.";
        if (!_hooked) { _l.Disconnected += OnDisconnected; _hooked = true; }
        if (_write is null)
        {
            _write = await _l.OpenAsync(_p.DeviceId, _p.Service, _p.WriteCharacteristic, ct);
            if (openingGeneration != Interlocked.Read(ref _generation)) { _write = null; return "disconnected"; }
            // The wait is 2^failures seconds with at most 30: 2, 4, 8 and 16 seconds, then 30 from
            // the fifth failure on, because the count stops at 5.
            if (_write is null) { _failures = Math.Min(5, _failures + 1); _retryAt = (_now?.Invoke() ?? DateTimeOffset.UtcNow).AddSeconds(Math.Min(30, Math.Pow(2, _failures))); return "Apparaat/characteristic niet gevonden of geen toestemming."; }
            _failures = 0; _retryAt = default;
        }
        var need = _p.WithResponse ? BleCharProps.Write : BleCharProps.WriteNoResponse;
        // Checked on every call, cached or not, against the write mode the profile asks for.
        if ((_write.Properties & need) == 0) { _write = null; return _p.WithResponse ? "Characteristic ondersteunt geen Write (met antwoord)." : "Characteristic ondersteunt geen WriteWithoutResponse."; }
        if (_p.AckCharacteristic is { } ack && _ack is null)
        {
            _ack = await _l.OpenAsync(_p.DeviceId, _p.Service, ack, ct);
            if (openingGeneration != Interlocked.Read(ref _generation)) { _write = null; _ack = null; return "disconnected"; }
            if (_ack is null || (_ack.Properties & (BleCharProps.Notify | BleCharProps.Indicate)) == 0) { _ack = null; return "ACK-characteristic ondersteunt geen notify/indicate."; }
            // Bumped before subscribing so callbacks of any earlier subscription return at their
            // epoch check.
            var subscriptionEpoch = Interlocked.Increment(ref _subscriptionEpoch);
            if (_ackSub is not null) await _ackSub.DisposeAsync();
            var expected = Convert.FromHexString(_p.AckHex!);
            _ackSub = await _ack.SubscribeAsync(v =>
            {
                if (subscriptionEpoch != Interlocked.Read(ref _subscriptionEpoch)) return;
                // Only a byte-exact match completes the waiter; any other notification is counted
                // and otherwise ignored.
                if (v.AsSpan().SequenceEqual(expected)) _ackWaiter?.TrySetResult(true); else IgnoredNotifications++;
            }, ct);
            if (_ackSub is null) { _ack = null; return "ACK-notificaties konden niet worden ingeschakeld."; }
            if (openingGeneration != Interlocked.Read(ref _generation))
            {
                _write = null; _ack = null;
                return "disconnected";
            }
        }
        return null;
    }
    public async Task<LightResult> ProbeAsync(CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        await _gate.WaitAsync(ct);
        // Success means the characteristics are open; no frame is written.
        try { var e = await EnsureOpenAsync(ct); return e is null ? new(true, null, sw.Elapsed) { Evidence = "gatt_characteristic_open" } : new(false, e, sw.Elapsed); }
        finally { _gate.Release(); }
    }
    public async Task<LightResult> SetColorAsync(Rgb color, int brightness, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Taken before waiting on the gate, so when several calls queue, each one that finds a
        // later number has been superseded, and only the newest writes.
        var operation = Interlocked.Increment(ref _generation);
        await _gate.WaitAsync(ct);
        try
        {
            if (operation != Interlocked.Read(ref _generation)) return new(false, "superseded", sw.Elapsed);
            var e = await EnsureOpenAsync(ct);
            if (e is not null) { LastError = e; return new(false, e, sw.Elapsed); }
            // Created before the write so an ACK arriving while WriteAsync is still pending is not
            // lost.
            _ackWaiter = _p.AckCharacteristic is null ? null : new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var status = await _write!.WriteAsync(_p.Build(color, brightness), _p.WithResponse, ct);
            // Only Unreachable drops the cached characteristic and forces a reopen; other failed
            // statuses keep it.
            if (status != BleWriteStatus.Ok) { if (status == BleWriteStatus.Unreachable) _write = null; LastError = "gatt_" + status; return new(false, $"Bluetooth-write mislukt ({status}).", sw.Elapsed); }
            if (_ackWaiter is null)
            {
                LastEvidence = _p.WithResponse ? "gatt_write_acknowledged_by_stack" : "gatt_write_queued_without_response";
                // Without a configured device ACK, even an accepted write reports failure and only
                // records how far the write got.
                return new(false, "Bluetooth-write geaccepteerd; geen apparaat-ACK ingesteld, licht niet bevestigd.", sw.Elapsed) { Evidence = LastEvidence };
            }
            // True only when the waiter wins and holds true. A timeout or cancellation of the
            // delay lets the delay task win, and a disconnect completes the waiter with false.
            var acknowledged = await Task.WhenAny(_ackWaiter.Task, Task.Delay(_ackTimeout, ct)) == _ackWaiter.Task && _ackWaiter.Task.Result;
            // A newer SetColorAsync call began while this one waited for the ACK, so this result
            // is dropped.
            if (operation != Interlocked.Read(ref _generation)) return new(false, "superseded", sw.Elapsed);
            LastEvidence = acknowledged ? "device_ack_exact" : "device_ack_missing";
            return acknowledged ? new(true, null, sw.Elapsed) { Evidence = LastEvidence } : new(false, "Geen exacte ACK van de lamp.", sw.Elapsed);
        }
        finally { _ackWaiter = null; _gate.Release(); }
    }
    /// <summary>
    /// Bumps both counters so pending work and late notifications are discarded, releases any ACK
    /// wait, then unhooks and disposes the subscription and the link without taking the gate.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Interlocked.Increment(ref _subscriptionEpoch);
        Interlocked.Increment(ref _generation);
        _ackWaiter?.TrySetResult(false);
        if (_hooked) _l.Disconnected -= OnDisconnected;
        if (_ackSub is not null) await _ackSub.DisposeAsync();
        await _l.DisposeAsync();
    }
}
