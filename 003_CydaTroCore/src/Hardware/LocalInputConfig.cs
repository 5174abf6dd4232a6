using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaTro.Core.Hardware;

/// <summary>Configuratie van een lokale knop of pedaal (`local_input_devices`).</summary>
public sealed record LocalInputConfig
{
    public LocalInputType Type { get; init; }
    public string DevicePath { get; init; } = string.Empty;
    public string PulseProtocol { get; init; } = "unknown";
    public int Baud { get; init; } = 9600;
    public int DataBits { get; init; } = 8;
    public string Parity { get; init; } = "n";
    public int StopBits { get; init; } = 1;
    public int PulseMinMs { get; init; } = 30;
    /// <summary>
    /// 0 means no upper limit, which joystick configurations reject.
    /// </summary>
    public int PulseMaxMs { get; init; }
    /// <summary>
    /// The default 0 is outside the 1 to 32 range that a joystick requires.
    /// </summary>
    public int JoystickButton { get; init; }
    /// <summary>Extra wachttijd boven <see cref="PulseMaxMs"/> voordat een ingehouden knop als vastzittend geldt.
    /// Mag niet verward worden met <see cref="TimeoutMs"/>.</summary>
    public int ReleaseWaitMs { get; init; } = 1000;
    public int DebounceMs { get; init; } = 250;
    public int CooldownMs { get; init; } = 3000;
    public int TimeoutMs { get; init; } = 120000;
    public int LongPressMs { get; init; } = 1200;
    public bool ActiveLow { get; init; }
    public LocalInputAction Action { get; init; }
}

public static class LocalInputContract
{
    /// <summary>
    /// Matches the whole string only: COM1 to COM256, /dev/ paths up to 60 characters, HID: ids up
    /// to 80, JOY:0 to JOY:15, and \\?\ paths up to 240 characters.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DevicePathPattern =
        new("^(COM([1-9]|[1-9]\\d|1\\d\\d|2[0-4]\\d|25[0-6])|/dev/[A-Za-z0-9._/-]{1,60}|HID:[A-Za-z0-9._:#{}\\\\-]{1,80}|JOY:(1[0-5]|[0-9])|\\\\\\\\\\?\\\\[A-Za-z0-9._:#{}&\\\\-]{1,240})$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    private static readonly int[] AllowedBaud = [300, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600];

    /// <summary>Controleert een device-pad.</summary>
    public static bool IsValidDevicePath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && DevicePathPattern.IsMatch(path.Trim());

    /// <summary>Een leeg protocol of `unknown` geldt niet als gekozen protocol.</summary>
    public static bool IsKnownProtocol(string? protocol)
    {
        var p = (protocol ?? string.Empty).Trim();
        return p.Length > 0 && !string.Equals(p, "unknown", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsJoystick(LocalInputConfig config) =>
        string.Equals(config.PulseProtocol?.Trim(), "joystick", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the names of invalid fields. An empty list means complete, and type None always
    /// returns empty. A name can appear twice, e.g. device_path from both path checks.
    /// </summary>
    public static IReadOnlyList<string> Missing(LocalInputConfig config)
    {
        var missing = new List<string>();
        if (config.Type == LocalInputType.None) return missing;
        var serial = config.Type is LocalInputType.Dtr or LocalInputType.Cts;
        if (!IsValidDevicePath(config.DevicePath)) missing.Add("device_path");
        // Bekabeld-serieel dwingt een protocolkeuze af.
        if (serial && !IsKnownProtocol(config.PulseProtocol)) missing.Add("pulse_protocol");
        // Serial settings are checked for every type, joystick included, so their defaults must
        // stay valid.
        if (Array.IndexOf(AllowedBaud, config.Baud) < 0) missing.Add("baud");
        if (config.DataBits is < 5 or > 8) missing.Add("data_bits");
        if (config.Parity is not ("n" or "e" or "o")) missing.Add("parity");
        if (config.StopBits is not (1 or 2)) missing.Add("stop_bits");
        if (config.PulseMinMs is < 1 or > 60000) missing.Add("pulse_min_ms");
        if (config.DebounceMs is < 0 or > 60000) missing.Add("debounce_ms");
        if (config.CooldownMs is < 0 or > 600000) missing.Add("cooldown_ms");
        if (config.TimeoutMs is < 1000 or > 3600000) missing.Add("timeout_ms");
        if (config.LongPressMs is < 200 or > 10000) missing.Add("long_press_ms");
        // A non-zero limit must lie between PulseMinMs and 60000.
        if (config.PulseMaxMs != 0 && (config.PulseMaxMs < config.PulseMinMs || config.PulseMaxMs > 60000)) missing.Add("pulse_max_ms");
        if (IsJoystick(config))
        {
            // HID: and JOY: forms pass the general pattern but fail this stricter \\?\HID# check.
            if (!IsHidInterfacePath(config.DevicePath)) missing.Add("device_path");
            if (config.JoystickButton is < 1 or > 32) missing.Add("joystick_button");
            // Een joystick zonder maximale pulslengte geeft anders elk ingehouden contact door.
            if (config.PulseMaxMs == 0) missing.Add("pulse_max_ms");
            if (config.ReleaseWaitMs is < 100 or > 10000) missing.Add("release_wait_ms");
        }
        else if (config.DevicePath.StartsWith("JOY:", StringComparison.Ordinal))
            missing.Add("pulse_protocol");
        return missing;
    }

    /// <summary>Stabiel HID-interfacepad: `\\?\HID#`-vorm met minstens drie `#`-scheidingstekens.</summary>
    public static bool IsHidInterfacePath(string? path) =>
        IsValidDevicePath(path) && path!.Trim().StartsWith("\\\\?\\HID#", StringComparison.OrdinalIgnoreCase)
        && path.Trim().Count(c => c == '#') >= 3;

    public static LocalInputState State(LocalInputConfig config, bool devicePresent, bool eventSeen)
    {
        if (config.Type == LocalInputType.None) return LocalInputState.Disabled;
        if (Missing(config).Count > 0) return LocalInputState.NoGo;
        // Ready needs both the device present and an event seen. Anything less is Unconfirmed.
        return devicePresent && eventSeen ? LocalInputState.Ready : LocalInputState.Unconfirmed;
    }

    /// <summary>Soort knopdruk naar duur: onder DebounceMs genegeerd, vanaf LongPressMs een lange druk, daartussen een korte druk.</summary>
    public static string ButtonPressKind(LocalInputConfig config, int heldMs)
    {
        // E.g. DebounceMs 250 and LongPressMs 1200: 249 ms is ignored, 250 is short, 1200 is long.
        if (heldMs < config.DebounceMs) return "ignored";
        return heldMs < config.LongPressMs ? "short" : "long";
    }
}
