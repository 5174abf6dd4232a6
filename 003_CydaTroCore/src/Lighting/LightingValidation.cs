using System;
using System.Net;
using System.Net.Sockets;

namespace CydaTro.Core.Lighting;

/// <summary>
/// Pure validation for lighting configuration. No I/O — all functions take data
/// and return (bool, reason). This is the security gate: provider addresses are
/// either a validated private LAN IP or a tightly constrained COM port.
/// </summary>
public static class LightingValidation
{
    public const int MaxFlashMs = 2000;
    public const int MinOffsetMs = -500;
    public const int MaxOffsetMs = 500;
    public const int MaxLedCount = 2048;

    /// <summary>Null when valid; a human-readable reason otherwise.</summary>
    public static string? Validate(LightingSettings s)
    {
        // A disabled config passes without any checks, so it may hold out-of-range values. They
        // are only checked once Enabled is true.
        if (!s.Enabled) return null;                     // disabled = skip detailed checks
        if (s.Provider == LightProviderKind.None) return "Kies een LED-aansturing.";

        if (s.FlashMs is < 20 or > MaxFlashMs)
            return $"Flitsduur moet tussen 20 en {MaxFlashMs} ms liggen.";
        if (s.OffsetMs is < MinOffsetMs or > MaxOffsetMs)
            return $"Verschuiving moet tussen {MinOffsetMs} en {MaxOffsetMs} ms liggen.";

        // Cue checks run before the provider checks, and only the first failure is returned. Only
        // cues present in the dictionary are checked.
        foreach (var (cue, cueSet) in s.Cues)
        {
            if (!Rgb.TryParse(cueSet.Color, out _))
                return $"Kleur voor {cue} is ongeldig (gebruik #RRGGBB).";
            if (cueSet.Brightness is < 0 or > 255)
                return $"Helderheid voor {cue} moet tussen 0 en 255 liggen.";
        }

        // Each case returns, so only the selected provider's fields are checked. For example,
        // RelayChannel -1 is ignored unless the provider is UsbRelay.
        switch (s.Provider)
        {
            case LightProviderKind.WledLan:
                if (!IsPrivateLanAddress(s.Address))
                    return "Gebruik een privé IPv4-adres in het lokale netwerk (bijv. 192.168.1.50).";
                return null;

            case LightProviderKind.OpenRgbSdk:
                if (!IsLoopbackOrPrivate(s.Address))
                    return "OpenRGB moet op deze pc of in het lokale netwerk draaien.";
                if (s.Port is < 1 or > 65535) return "Ongeldige poort.";
                // 0 is allowed because it means all LEDs.
                if (s.LedCount is < 0 or > MaxLedCount) return "Ongeldig aantal LEDs.";
                // A null key passes; only keys longer than 512 characters fail.
                if (s.ControllerKey is { Length: > 512 }) return "Ongeldige controller.";
                if (s.DeviceIndex < 0) return "Ongeldige controller.";
                return null;

            case LightProviderKind.WledSerial:
                if (!IsComPort(s.Address))
                    return "Kies een COM-poort, bijvoorbeeld COM3.";
                return null;

            case LightProviderKind.BleGatt:
                if (s.Ble is not { } profile)
                    return "Kies een Bluetooth-apparaat en profiel.";
                return BleLightProfile.Validate(profile);

            case LightProviderKind.UsbRelay:
                if (!IsComPort(s.Address))
                    return "Kies een COM-poort, bijvoorbeeld COM3.";
                // Exact, case-sensitive comparison; a null model fails too.
                if (s.RelayModel != "numato_usb_relay_8")
                    return "Dit relaismodel wordt niet ondersteund (alleen Numato 8-kanaals).";
                if (s.RelayChannel is < 0 or > 7)
                    return "Relaiskanaal moet 0..7 zijn.";
                return null;

            default:
                return "Deze LED-aansturing wordt niet ondersteund.";
        }
    }

    /// <summary>Accepts COMn where n is 1..256 (4..6 chars).</summary>
    public static bool IsComPort(string? s)
        => s is { Length: >= 4 and <= 6 }
           && s.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
           && int.TryParse(s.AsSpan(3), out var n) && n is >= 1 and <= 256;

    /// <summary>
    /// Accepts IPv4 addresses in private (RFC1918) ranges.
    /// This is the device safety gate: lighting is LAN-only / local-USB-only.
    /// </summary>
    public static bool IsPrivateLanAddress(string? s)
    {
        if (s is null || !IPAddress.TryParse(s, out var ip)) return false;
        // IPv6 is always rejected, including private or link-local forms.
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        // Reject non-canonical dotted-decimal spellings (e.g. "192.168.001.001")
        // so the byte checks below see exactly what was entered.
        if (ip.ToString() != s) return false;            // must be canonical dotted-decimal
        var b = ip.GetAddressBytes();
        return b[0] switch
        {
            10 => true,                                   // 10.0.0.0/8
            172 => b[1] is >= 16 and <= 31,               // 172.16.0.0/12
            192 => b[1] == 168,                           // 192.168.0.0/16
            _ => false,
        };
    }

    /// <summary>127.0.0.1 specifically, or any private LAN address.</summary>
    public static bool IsLoopbackOrPrivate(string? s)
        => s == "127.0.0.1" || IsPrivateLanAddress(s);
}
