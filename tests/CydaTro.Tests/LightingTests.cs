/*
 * Tests lighting with a relay adapter over an in-memory serial link. LightingController probes the
 * adapter, switches the relay on for a capture and back to the idle cue, and confirms each switch
 * by reading the relay back. It refuses repeat flashes for one sequence, a relay that doesn't
 * switch and a bad setup. A last test covers where the configured Bluetooth lamp lands in a
 * crowded scan list.
 */
using System.Text;
using CydaTro.Core.Hardware;
using CydaTro.Core.Lighting;
using CydaTro.Core.Serial;

namespace CydaTro.Tests;

public sealed class LightingTests
{
    /// <summary>A Numato 8-channel relay module on a loopback serial link: echoes each command, then answers.</summary>
    private sealed class Relay : ISerialLink
    {
        /// <summary>
        /// Each instance gets a random port name, so adapters built in different tests do not
        /// collide on the same port.
        /// </summary>
        public string PortName { get; } = "COM-" + Guid.NewGuid().ToString("n")[..8];
        public bool IsOpen => true;
        public event Action<ReadOnlyMemory<byte>>? Received;
        /// <summary>
        /// The link never faults, so the accessors simply discard handlers.
        /// </summary>
        public event Action<Exception>? Faulted { add { } remove { } }
        public bool[] On { get; } = new bool[8];
        public List<string> Commands { get; } = [];
        public bool Stuck { get; set; }

        public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
        {
            // Commands arrive terminated by CR, and the reply is chosen by matching the
            // space-separated words.
            var command = Encoding.ASCII.GetString(data.Span).TrimEnd('\r');
            Commands.Add(command);
            // "relay read" answers from On; "relay on" and "relay off" go through Switch, which a
            // Stuck relay ignores so that read-back disagrees.
            var reply = command.Split(' ') switch
            {
                ["ver"] => "00000008",
                ["id", "get"] => "BOOTH001",
                ["relay", "read", var ch] => On[int.Parse(ch)] ? "on" : "off",
                ["relay", var state, var ch] => Switch(int.Parse(ch), state == "on"),
                _ => "",
            };
            // Replies in the device's framing: the echoed command, the answer and then the >
            // prompt, separated by newline and CR.
            Received?.Invoke(Encoding.ASCII.GetBytes($"{command}\n\r{reply}\n\r>"));
            return Task.CompletedTask;
        }

        private string Switch(int channel, bool on) { if (!Stuck) On[channel] = on; return ""; }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private static LightingSettings RelaySettings()
    {
        var settings = new LightingSettings
        {
            Enabled = true, Provider = LightProviderKind.UsbRelay, Address = "COM7", RelayModel = NumatoRelayAdapter.Model, RelayChannel = 3, FlashMs = 20,
        };
        // Only the idle cue is set, and the controller returns to #000000 after the flash.
        settings.Cues[LightCue.Idle] = new("#000000", 0);
        return settings;
    }

    [Fact]
    public async Task A_capture_flash_switches_the_relay_on_for_the_shutter_and_back_to_idle()
    {
        var relay = new Relay();
        await using var adapter = new NumatoRelayAdapter(relay, NumatoRelayAdapter.Model, 3);
        // The delay hook completes at once, so FlashAsync does not really wait FlashMs.
        var lights = new LightingController(RelaySettings(), adapter, delay: (_, _) => Task.CompletedTask);

        var probe = await lights.ProbeAsync(default);
        // The evidence joins the answers to the probe's three commands: version, id and the
        // channel's read state.
        Assert.Equal((true, "numato ver=00000008 id=BOOTH001 relay3=off"), (probe.Ok, probe.Evidence));

        var flash = await lights.FlashAsync(sequenceId: 1, msUntilShutter: 0, default);
        Assert.True(flash.Ok);
        // Skip(3) drops the probe's ver, id get and relay read; every switch is followed by a read
        // that confirms it.
        Assert.Equal(["relay on 3", "relay read 3", "relay off 3", "relay read 3"], relay.Commands.Skip(3));
        // A second flash for the same sequenceId returns this error and does not switch the relay.
        Assert.Equal("Deze opname heeft al geflitst.", (await lights.FlashAsync(1, 0, default)).Error);
    }

    [Fact]
    public async Task A_relay_that_does_not_switch_or_a_bad_setup_is_reported_not_trusted()
    {
        var relay = new Relay { Stuck = true };
        await using var adapter = new NumatoRelayAdapter(relay, NumatoRelayAdapter.Model, 3);
        // The stuck relay reads back off after being asked for on, so the call reports an error
        // instead of success.
        Assert.Equal("Read-back off ≠ on.", (await adapter.SetColorAsync(new Rgb(255, 255, 255), 255, default)).Error);

        // A second adapter on the same link is refused with SerialPortConflictException, even for
        // another channel.
        Assert.Throws<SerialPortConflictException>(() => new NumatoRelayAdapter(relay, NumatoRelayAdapter.Model, 4));
        // A negative relay channel puts the controller's health at Error, and its flashes fail.
        var unset = new LightingController(RelaySettings() with { RelayChannel = -1 }, adapter);
        Assert.Equal(LightHealth.Error, unset.Status.Health);
        Assert.False((await unset.FlashAsync(1, 0, default)).Ok);
    }

    [Fact]
    public void The_configured_ble_lamp_is_listed_first_even_when_a_crowded_scan_fills_the_list_before_it_arrives()
    {
        // Fills the scan up to MaxDevices with other devices before the configured lamp arrives.
        var strangers = Enumerable.Range(0, BluetoothDiscoveryPolicy.MaxDevices)
            .Select(i => new BluetoothSeen($"BluetoothLE#aa:bb:cc:00:00:{i:x2}", $"Phone {i}", false, true));
        var lamp = new BluetoothSeen("BluetoothLE#aa:bb:cc:dd:ee:ff", "Booth lamp", false, true);

        // The configured id is given in upper case while the seen id is lower case, so the match
        // has to ignore case.
        var list = BluetoothDiscoveryPolicy.Build(strangers.Append(lamp), "BluetoothLE#AA:BB:CC:DD:EE:FF");

        Assert.Equal(("Booth lamp", true), (list[0].Name, list[0].Controllable));
    }
}
