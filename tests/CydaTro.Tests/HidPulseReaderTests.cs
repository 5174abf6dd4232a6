/*
 * Tests how HidPulseSource turns HID reports for one configured joystick button into numbered
 * pulses. Each press it rejects, and each device event, is raised as a diagnostic instead.
 */
using CydaTro.Core.Hardware;

namespace CydaTro.Tests;

public sealed class HidPulseReaderTests
{
    private const string Path = @"\\?\HID#VID_1234&PID_0001#7&1a2b#{4d1e55b2-f16f-11cf-88cb-001111000030}";

    [Fact]
    public void Bounces_a_button_held_at_start_and_presses_inside_the_cooldown_never_become_pulses()
    {
        // A pulse must last 50 to 500 ms and come more than 2000 ms after the last one; only
        // reports from DevicePath for button 3 count.
        var source = new HidPulseSource(new LocalInputConfig
        {
            Type = LocalInputType.HidJoystick, PulseProtocol = "joystick", DevicePath = Path, JoystickButton = 3,
            PulseMinMs = 50, PulseMaxMs = 500, CooldownMs = 2000,
        }, "bridge-1");
        var pulses = new List<(long, int)>();
        var seen = new List<HidSourceDiagnosticKind>();
        source.Pulse += (_, p) => pulses.Add((p.Sequence, p.DurationMs));
        source.Diagnostic += (_, d) => seen.Add(d.Kind);

        // Marks the configured device present at time 0, which raises DeviceArrived.
        source.UpdatePresentDevices([Path], 0);
        // As the Raw Input listener feeds it: each HID report with the buttons held at that moment.
        foreach (var (at, pressed) in new[] { (10, true), (20, false), (100, true), (120, false), (200, true), (300, false),
                     (400, true), (500, false), (2400, true), (2500, false) })
            source.OnReport(Path, pressed ? [3] : [], at);
        // A report from another device path raises WrongDevice and no pulse.
        source.OnReport(@"\\?\HID#VID_9999&PID_0002#1&ff#{x}", [3], 2600);

        Assert.Equal([(2L, 100), (4L, 100)], pulses);
        Assert.Equal([HidSourceDiagnosticKind.DeviceArrived, HidSourceDiagnosticKind.HeldAtStartup, HidSourceDiagnosticKind.TooShort,
            HidSourceDiagnosticKind.Pulse, HidSourceDiagnosticKind.Cooldown, HidSourceDiagnosticKind.Pulse, HidSourceDiagnosticKind.WrongDevice], seen);
    }
}
