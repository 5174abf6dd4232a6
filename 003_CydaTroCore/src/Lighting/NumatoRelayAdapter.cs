/*
 * Drives one channel of an 8-channel relay module over a carriage-return-terminated serial line
 * session opened in the constructor, which first rejects any other model or a channel outside
 * 0..7. Probing asks for version and id, then reads the channel state. Setting a color only
 * switches the relay, waits for the command echo and reads the state back to confirm it. Failures
 * come back as a LightResult with an error text, an IOException maps to a disconnected result, and
 * disposal releases the session.
 */
using CydaTro.Core.Serial;

namespace CydaTro.Core.Lighting;

/// <summary>
/// Numato 8-channel USB relay module driven over its serial line protocol.
/// </summary>
public sealed class NumatoRelayAdapter : ILightAdapter, IAsyncDisposable
{
    public const string Owner = "relay";
    public const string Model = "numato_usb_relay_8";
    public static readonly TimeSpan ReplyTimeout = TimeSpan.FromMilliseconds(600);

    private readonly LineProtocolSession _session;
    private readonly int _channel;
    public NumatoRelayAdapter(ISerialLink link, string model, int channel)
    {
        if (model != Model)
            throw new NotSupportedException("Alleen Numato 8-kanaals USB-relais is ondersteund.");
        if (channel is < 0 or > 7)
            throw new ArgumentOutOfRangeException(nameof(channel), "Kanaal 0..7.");
        _channel = channel;
        _session = LineProtocolSession.Open(link, Owner, '\r', 256);
    }

    public LightProviderKind Kind => LightProviderKind.UsbRelay;
    public string? Firmware { get; private set; }
    public string? ModuleId { get; private set; }

    public async Task<LightResult> ProbeAsync(CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The predicate skips the echoed command line, so the reply is the first other line;
            // null means no such line arrived within ReplyTimeout.
            var ver = await _session.RequestAsync("ver", "\r", l => l != "ver", ReplyTimeout, ct);
            if (ver is null) return new(false, "Relaismodule antwoordt niet op 'ver'.", sw.Elapsed);
            // A missing id is not a failure; it appears as "?" in the evidence.
            var id = await _session.RequestAsync("id get", "\r", l => l != "id get", ReplyTimeout, ct);
            Firmware = ver; ModuleId = id;
            var read = await ReadAsync(ct);
            return read is null
                ? new(false, "Kanaal niet uitleesbaar; geen Numato-protocol.", sw.Elapsed)
                : new(true, null, sw.Elapsed) { Evidence = $"numato ver={ver} id={id ?? "?"} relay{_channel}={read}" };
        }
        catch (IOException)
        {
            return new(false, "Relais losgekoppeld.", sw.Elapsed);
        }
    }

    private async Task<string?> ReadAsync(CancellationToken ct)
        => await _session.RequestAsync($"relay read {_channel}", "\r", l => l is "on" or "off", ReplyTimeout, ct);

    public async Task<LightResult> SetColorAsync(Rgb color, int brightness, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The relay only switches ON vs OFF by a single comparison —
        // settable intensity is not claimed.
        var on = brightness > 0;
        try
        {
            // Color is ignored; for channel 2, brightness 0 sends "relay off 2" and any positive
            // brightness sends "relay on 2".
            var cmd = $"relay {(on ? "on" : "off")} {_channel}";
            // The acknowledgement is the module echoing the exact command line back.
            var ack = await _session.RequestAsync(cmd, "\r", l => l == cmd, ReplyTimeout, ct);
            if (ack is null) return new(false, "Relais bevestigde de opdracht niet.", sw.Elapsed);
            var read = await ReadAsync(ct);
            // Success needs the read-back to equal the requested state; a mismatch or no reply
            // gives a failure naming both values.
            var readBack = read == (on ? "on" : "off") ? "relay_readback:" + read : null;
            return readBack is not null
                ? new(true, null, sw.Elapsed) { Evidence = readBack }
                : new(false, $"Read-back {(read ?? "geen")} ≠ {(on ? "on" : "off")}.", sw.Elapsed);
        }
        catch (IOException)
        {
            return new(false, "Relais losgekoppeld.", sw.Elapsed);
        }
    }

    public ValueTask DisposeAsync() => _session.DisposeAsync();
}
