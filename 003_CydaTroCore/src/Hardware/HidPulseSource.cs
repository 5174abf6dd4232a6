/*
 * Turns HID reports from one configured device path into button pulses and diagnostics. A caller
 * reports which device paths are present through UpdatePresentDevices, passes each report's
 * pressed buttons to OnReport, and calls Tick periodically. All three feed one
 * JoystickPulseDetector through Feed. The pressed state of the configured button is kept between
 * reports so that Tick can resample it. Both events are raised synchronously on the calling
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaTro.Core.Hardware;

/// <summary>Diagnostiekcode van de HID-bron - nooit het knopgetal zelf.</summary>
public enum HidSourceDiagnosticKind
{
    Pulse, TooShort, TooLong, Cooldown, Stuck,
    Ambiguous, DeviceArrived, HeldAtStartup, Heartbeat, WrongDevice = 9, Interrupted = 10,
}

/// <summary>Vertaalt rapporten van het gekozen knop-interface naar pulsen; bindt aan het exacte apparaatpad.</summary>
public sealed class HidPulseSource
{
    private readonly LocalInputConfig _config;
    private readonly JoystickPulseDetector _detector;
    private bool _lastPressed;
    private bool _ambiguous;
    /// <summary>
    /// Set on each arrival; until a report clears it, Tick does nothing and the next report is
    /// checked for a button that is already held.
    /// </summary>
    private bool _awaitingFirstSample = true;

    public HidPulseSource(LocalInputConfig config, string bridgeSession)
    {
        // Only a complete joystick configuration is accepted, so JoystickButton, PulseMaxMs and a
        // HID interface path are known to be valid from here on.
        if (!LocalInputContract.IsJoystick(config) || LocalInputContract.Missing(config).Count > 0)
            throw new ArgumentException("HID-pulsconfiguratie onvolledig", nameof(config));
        _config = config;
        _detector = new JoystickPulseDetector(config);
        BridgeSession = bridgeSession;
        BoundPath = config.DevicePath.Trim();
    }

    public string BridgeSession { get; }
    public string BoundPath { get; }
    public bool Connected { get; private set; }
    /// <summary>Tijdstip van het laatste detector-event (monotone klok).</summary>
    public long? LastEventAtMonotonicMs { get; private set; }
    /// <summary>Laatste fout van deze bron; null zolang geen probleem bekend is.</summary>
    public string? LastError { get; private set; } = "apparaat nog niet gezien";

    public event EventHandler<HidPulseObservation>? Pulse;
    public event EventHandler<HidSourceDiagnostic>? Diagnostic;

    public static bool SamePath(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Werkt de aanwezigheid van het gebonden pad bij; precies één treffer geldt als verbonden.</summary>
    public void UpdatePresentDevices(IEnumerable<string> presentPaths, long nowMonotonicMs)
    {
        // Paths are compared trimmed and case-insensitively; zero matches means absent, and two or
        // more means ambiguous.
        var n = presentPaths.Count(p => SamePath(p, BoundPath));
        var was = Connected;
        if (n == 1)
        {
            _ambiguous = false;
            if (!was)
            {
                Connected = true;
                LastError = null;
                // A fresh connection discards the remembered press so that Tick cannot replay a
                // state from the previous connection.
                _awaitingFirstSample = true;
                _lastPressed = false;
                Diag(HidSourceDiagnosticKind.DeviceArrived, 0, nowMonotonicMs);
            }
            return;
        }
        Connected = false;
        // Losing a connection tells the detector first, which may emit its own Interrupted event
        // if the button was held.
        if (was) Interrupt(nowMonotonicMs);
        if (n > 1)
        {
            // Dubbel pad in de snapshot is dubbelzinnig - nooit een willekeurig apparaat kiezen.
            if (!_ambiguous) Diag(HidSourceDiagnosticKind.Ambiguous, 0, nowMonotonicMs);
            // The flag keeps the Ambiguous diagnostic from repeating while the duplicates persist.
            _ambiguous = true;
            LastError = "meerdere apparaten met hetzelfde pad - geweigerd";
            return;
        }
        _ambiguous = false;
        // Right after a loss this reports Interrupted once; each later call while the device is
        // still absent reports WrongDevice.
        Diag(was ? HidSourceDiagnosticKind.Interrupted : HidSourceDiagnosticKind.WrongDevice, 0, nowMonotonicMs);
        LastError = was ? "apparaat losgekoppeld" : "gekozen apparaat niet aanwezig";
    }

    /// <summary>Bezette knoppen per HID-rapport - alleen bij het exacte pad.</summary>
    public void OnReport(string devicePath, IReadOnlyCollection<int> pressedButtons, long nowMonotonicMs)
    {
        // Reports from other devices are ignored, but a diagnostic is raised with their own path.
        if (!SamePath(devicePath, BoundPath)) { Diag(HidSourceDiagnosticKind.WrongDevice, 0, nowMonotonicMs, devicePath); return; }
        // Reports for the bound path are dropped until UpdatePresentDevices has seen exactly one
        // match.
        if (!Connected) return;
        var p = pressedButtons.Contains(_config.JoystickButton);
        if (_awaitingFirstSample)
        {
            _awaitingFirstSample = false;
            if (p) Diag(HidSourceDiagnosticKind.HeldAtStartup, 0, nowMonotonicMs);
        }
        _lastPressed = p;
        Feed(p, nowMonotonicMs);
    }

    public void Tick(long nowMonotonicMs)
    {
        // Resamples the last known state so that a held button can become Stuck even when no new
        // reports arrive.
        if (!Connected || _awaitingFirstSample) return;
        Feed(_lastPressed, nowMonotonicMs);
    }

    private void Feed(bool pressed, long now)
    {
        if (_detector.Sample(pressed, now) is not { } e) return;
        LastEventAtMonotonicMs = now;
        var kind = e.Kind switch
        {
            JoystickPulseKind.Pulse => HidSourceDiagnosticKind.Pulse,
            JoystickPulseKind.TooShort => HidSourceDiagnosticKind.TooShort,
            JoystickPulseKind.TooLong => HidSourceDiagnosticKind.TooLong,
            JoystickPulseKind.Stuck => HidSourceDiagnosticKind.Stuck,
            JoystickPulseKind.Cooldown => HidSourceDiagnosticKind.Cooldown,
            _ => HidSourceDiagnosticKind.Interrupted,
        };
        // Every detector event becomes a diagnostic that carries the detector's sequence; only an
        // accepted Pulse also raises Pulse.
        Diagnostic?.Invoke(this, new HidSourceDiagnostic(kind, e.DurationMs, now, e.Sequence, BoundPath));
        if (e.Kind == JoystickPulseKind.Pulse)
            Pulse?.Invoke(this, new HidPulseObservation(BridgeSession, e.Sequence, e.DurationMs, now, BoundPath, _config.JoystickButton));
    }

    private void Interrupt(long now)
    {
        _lastPressed = false;
        if (_detector.Disconnected(now) is { } e)
            Diagnostic?.Invoke(this, new HidSourceDiagnostic(
                HidSourceDiagnosticKind.Interrupted, e.DurationMs, now, e.Sequence, BoundPath));
    }

    /// <summary>
    /// Source-level diagnostics use sequence 0, which the detector never emits because its counter
    /// is pre-incremented from 0.
    /// </summary>
    private void Diag(HidSourceDiagnosticKind kind, int duration, long now, string? path = null) =>
        Diagnostic?.Invoke(this, new HidSourceDiagnostic(kind, duration, now, 0, path ?? BoundPath));
}
