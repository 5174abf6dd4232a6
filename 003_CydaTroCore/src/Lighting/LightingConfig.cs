/*
 * Turns the optional "light" JSON object of an event config into a LightingSettings record and
 * also produces a comparison string for those settings. Parse falls back to a disabled default
 * record when the element is absent or not an object, or when reading it throws
 * InvalidOperationException or FormatException. Each field is read through the Str and Int
 * helpers, so wrongly typed values fall back to defaults instead of throwing. ParseBle fills the
 * Bluetooth profile only for the ble_gatt provider. Fingerprint serialises the operational fields,
 * with cues sorted by key, so that equal settings give an equal string.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace CydaTro.Core.Lighting;

/// <summary>Parses and fingerprints the `light` stanza from an event config.</summary>
public static class LightingConfig
{
    public static LightingSettings Parse(JsonElement? element)
    {
        // A null element or a non-object value such as an array or string gives the disabled
        // defaults.
        if (element is not { ValueKind: JsonValueKind.Object })
            return new LightingSettings();

        var el = element.Value;
        try
        {
            // A missing, non-string or unrecognised provider value maps to LightProviderKind.None.
            var kind = Str(el, "provider") switch
            {
                "wled_lan" => LightProviderKind.WledLan,
                "wled_serial" => LightProviderKind.WledSerial,
                "openrgb_sdk" => LightProviderKind.OpenRgbSdk,
                "ble_gatt" => LightProviderKind.BleGatt,
                "usb_relay" => LightProviderKind.UsbRelay,
                _ => LightProviderKind.None,
            };

            // Starts from the built-in cue table, so cues left out of the JSON keep their default
            // colour and brightness.
            var cues = new LightingSettings().Cues; // defaults
            if (el.TryGetProperty("cues", out var cuesEl) && cuesEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var cue in Enum.GetValues<LightCue>())
                {
                    // JSON keys are the lowercased enum names, for example LightCue.Countdown is
                    // read from "countdown".
                    var name = cue.ToString().ToLowerInvariant();
                    // A listed cue replaces the default as a whole: without "color" it becomes
                    // "#000000", and without "brightness" it becomes 0.
                    if (cuesEl.TryGetProperty(name, out var cueEl) && cueEl.ValueKind == JsonValueKind.Object)
                        cues[cue] = new LightCueSetting(Str(cueEl, "color") ?? "#000000",
                                                        Int(cueEl, "brightness") ?? 0);
                }
            }

            // Enabled is true only for the JSON literal true, so the string "true" leaves lighting
            // off. An empty controller_key becomes null.
            return new LightingSettings
            {
                Enabled = el.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True,
                Provider = kind,
                Address = Str(el, "address") ?? "",
                Port = Int(el, "port") ?? (kind == LightProviderKind.OpenRgbSdk ? 6742 : 0),
                DeviceIndex = Int(el, "device_index") ?? 0,
                ControllerKey = Str(el, "controller_key") is { Length: > 0 } k ? k : null,
                LedCount = Int(el, "led_count") ?? 0,
                FlashMs = Int(el, "flash_ms") ?? 300,
                OffsetMs = Int(el, "offset_ms") ?? 0,
                // --- BLE profile + USB relay ---
                Ble = kind == LightProviderKind.BleGatt ? ParseBle(el) : null,
                RelayModel = Str(el, "relay_model"),
                RelayChannel = Int(el, "relay_channel") ?? -1,
                Cues = cues,
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            // A present-but-malformed "light" block is non-critical: degrade to
            // lighting-disabled (defaults) rather than failing the whole event
            // config load.
            return new LightingSettings();
        }
    }

    private static BleLightProfile? ParseBle(JsonElement el)
    {
        if (!el.TryGetProperty("ble", out var ble) || ble.ValueKind != JsonValueKind.Object)
            return null;

        // Both GUIDs are required, and if either is missing or unparsable the whole profile is
        // null. The ack characteristic is optional.
        if (!Guid.TryParse(Str(ble, "service"), out var service) ||
            !Guid.TryParse(Str(ble, "characteristic"), out var characteristic))
            return null;

        Guid? ackChar = Guid.TryParse(Str(ble, "ack_characteristic"), out var ackGuid)
            ? ackGuid
            : null;

        return new BleLightProfile
        {
            DeviceId = Str(ble, "device_id") ?? "",
            Service = service,
            WriteCharacteristic = characteristic,
            WithResponse = Str(ble, "write_mode") == "with_response",
            FrameTemplate = Str(ble, "frame") ?? "",
            AckCharacteristic = ackChar,
            AckHex = Str(ble, "ack_hex") is { Length: > 0 } ah ? ah : null,
            ProfileId = Str(ble, "profile") ?? "custom_frame",
        };
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// TryGetInt32 rejects fractions and out-of-range numbers, so 1.5 or 3000000000 read as absent
    /// and the caller's default applies.
    /// </summary>
    private static int? Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)
            ? i : null;

    /// <summary>
    /// Fingerprint of the operational lighting settings only — used to detect a
    /// config change between runs. Stable ordering.
    /// </summary>
    public static string Fingerprint(LightingSettings s) => JsonSerializer.Serialize(new
    {
        s.Enabled, s.Provider, s.Address, s.Port,
        Ble = s.Ble is null ? null : JsonSerializer.Serialize(s.Ble),
        s.RelayModel, s.RelayChannel,
        s.DeviceIndex, s.ControllerKey, s.LedCount, s.FlashMs, s.OffsetMs,
        Cues = s.Cues.OrderBy(k => k.Key).Select(k => $"{k.Key}={k.Value.Color}/{k.Value.Brightness}"),
    });
}
