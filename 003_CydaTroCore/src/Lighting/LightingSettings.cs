using System.Collections.Generic;

namespace CydaTro.Core.Lighting;

// Studio lighting (LED / light feedback) configuration.
// Pure, hardware-free settings + validation shared by the provider
// implementations. Everything here is device-independent and unit-testable.

/// <summary>
/// Persisted lighting configuration.
/// Address format depends on the provider:
///   wled_lan    → "192.168.1.50"  (IP or hostname, validated)
///   openrgb_sdk → "127.0.0.1"     (OpenRGB runs here); DeviceIndex selects the controller
///   wled_serial → "COM3"          (USB serial port, case-insensitive "COMn", validated)
/// </summary>
public sealed record LightingSettings
{
    public bool Enabled { get; init; }
    public LightProviderKind Provider { get; init; }
    public string Address { get; init; }
    /// <summary>
    /// Stays 0 here. Parse substitutes 6742 when an OpenRGB config omits the port, and Validate
    /// requires 1..65535 for OpenRGB.
    /// </summary>
    public int Port { get; init; }                       // OpenRGB: 6742 default
    public int DeviceIndex { get; init; }                // OpenRGB controller index
    public string? ControllerKey { get; init; }          // OpenRGB stable key (preferred over index on re-probe)
    public int LedCount { get; init; }                   // 0 = all LEDs
    public int FlashMs { get; init; }                    // productie-flitsduur: hoe lang de LED's op capture-helderheid blijven (20–2000 ms)
    public int OffsetMs { get; init; }                   // nudge capture flash relative to shutter (-500..500)
    // --- BLE profile + USB relay ---
    public BleLightProfile? Ble { get; init; }           // wledMode=ble_gatt only
    public string? RelayModel { get; init; }             // wledMode=usb_relay only ("numato_usb_relay_8")
    public int RelayChannel { get; init; }               // wledMode=usb_relay only, -1 if unset
    public Dictionary<LightCue, LightCueSetting> Cues { get; init; }

    /// <summary>Safe defaults — lighting disabled.</summary>
    public LightingSettings()
    {
        Enabled = false;
        Provider = LightProviderKind.None;
        Address = "";
        Port = 0;
        DeviceIndex = 0;
        ControllerKey = null;
        LedCount = 0;
        // Matches the Parse fallback for a missing flash_ms and lies inside the validated 20..2000
        // ms range.
        FlashMs = 300;
        OffsetMs = 0;
        Ble = null;
        RelayModel = null;
        // -1 fails the 0..7 relay check, so a USB relay channel must be set explicitly.
        RelayChannel = -1;
        // Each constructor call builds a new dictionary. Parse starts from these entries and
        // overwrites only the cues present in the JSON.
        Cues = new Dictionary<LightCue, LightCueSetting>
        {
            [LightCue.Idle]       = new("#FFFFFF", 40),
            [LightCue.Countdown]  = new("#FFFFFF", 120),
            [LightCue.Capture]    = new("#FFFFFF", 255),
            [LightCue.Success]    = new("#22C55E", 120),
            [LightCue.Error]      = new("#EF4444", 120),
            [LightCue.Processing] = new("#FFFFFF", 80),
        };
    }
}
