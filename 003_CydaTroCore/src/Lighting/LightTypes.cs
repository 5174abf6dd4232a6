using System;

namespace CydaTro.Core.Lighting;

/// <summary>Snapshot of the LED controller's health and last command.</summary>
public sealed record LightStatus(
    LightHealth Health,
    LightProviderKind Provider,
    LightCue? CurrentCue,
    string? LastError,
    long? LastFlashSequenceId,
    double? LastCommandMs,
    string SyncClaim,
    double? LastLightOnVsShutterMs = null);

/// <summary>
/// 24-bit sRGB. Hex parse expects '#' followed by six hex digits. Scale multiplies
/// each channel by brightness/255 using integer division (truncating).
/// </summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    /// <summary>Parse "#RRGGBB". Invalid or null input is a clean "no parse" false.</summary>
    public static bool TryParse(string? hex, out Rgb rgb)
    {
        rgb = default;
        if (hex is null || hex.Length != 7 || hex[0] != '#') return false;
        // Six hex digits fit in 24 bits, so the uint cannot overflow.
        if (!uint.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out var v))
            return false;
        // E.g. "#1A2B3C" gives R 0x1A, G 0x2B, B 0x3C; each byte cast keeps the low 8 bits.
        rgb = new Rgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }

    /// <summary>Per-channel brightness/255 with integer division.
    /// Brightness is clamped to [0,255] first.</summary>
    public Rgb Scale(int brightness)
    {
        var b = Math.Clamp(brightness, 0, 255);
        // E.g. R 200 at brightness 128: 25600 / 255 = 100. Products stay at most 65025 and the
        // result never exceeds the channel, so the byte cast cannot wrap.
        return new Rgb((byte)(R * b / 255), (byte)(G * b / 255), (byte)(B * b / 255));
    }

    /// <summary>
    /// Uppercase two-digit output is accepted by TryParse, so values round-trip.
    /// </summary>
    public override string ToString() => $"#{R:X2}{G:X2}{B:X2}";
}

/// <summary>One cue's color and brightness.</summary>
public sealed record LightCueSetting(string Color, int Brightness);
