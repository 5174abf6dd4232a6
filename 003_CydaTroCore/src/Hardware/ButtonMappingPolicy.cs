/*
 * Decides how booth buttons are handled: it sorts input devices into support classes, picks
 * whether a locally learned button or the central configuration applies, routes raw key events by
 * UI state, and checks learned keys. Effective relies on Superseded to compare versions. Every
 * method is a stateless static function. The records carry override, binding, result and pulse
 * data between callers.
 */
using System;

namespace CydaTro.Core.Hardware;

/// <summary>
/// The binding and fingerprint fields default to null; Effective treats a missing TenantId or
/// BoothDeviceId as an override that is not tied to any booth.
/// </summary>
public sealed record LocalButtonOverride(string DevicePath, int VirtualKey, string DesiredVersionAtSet, DateTimeOffset SetAtUtc, string? TenantId = null, string? BoothDeviceId = null, string? ConfigFingerprintAtSet = null);
public sealed record ButtonBinding(string TenantId, string BoothDeviceId);
public sealed record EffectiveButton(string Source, string? DevicePath, int? VirtualKey, string Reason);

public static class ButtonMappingPolicy {
    // Keyboard is learnable; serial is configured centrally; HID game/joystick devices are
    // configured centrally as joystick; everything else is unsupported.
    public static InputDeviceSupport Classify(string kind, string? model) {
        // A null model becomes empty so that Contains cannot fail. Lowercasing lets "GamePad"
        // match, but kind itself is matched case-sensitively.
        var m = (model ?? string.Empty).ToLowerInvariant();
        return kind switch {
            "keyboard" => InputDeviceSupport.KeyboardLearnable,
            "serial" => InputDeviceSupport.SerialViaConfig,
            "hid" when m.Contains("game") || m.Contains("joystick") => InputDeviceSupport.JoystickViaConfig,
            _ => InputDeviceSupport.Unsupported
        };
    }
    public static string SupportText(InputDeviceSupport s) => s switch {
        InputDeviceSupport.KeyboardLearnable => "toetsenbord-emulator: kies en leer hier een knop",
        InputDeviceSupport.SerialViaConfig => "serieel (COM): protocol via Beheer → invoer; puls hieronder testen",
        InputDeviceSupport.JoystickViaConfig => "HID-joystick: knopnummer via Beheer → invoer",
        _ => "niet ondersteund als knop (geen invoerklasse die TORRINIA leest)"
    };

    /// <summary>
    /// The checks run in a fixed order and the first one that fails returns "central" with its
    /// reason. Only an override that is bound to this tenant and booth, and is not superseded or
    /// out of date, yields "local".
    /// </summary>
    public static EffectiveButton Effective(LocalButtonOverride? local, string? currentDesiredVersion, string? currentFingerprint, ButtonBinding? binding) {
        if (local is null) return new("central", null, null, "geen lokale knop");
        // No known central binding -> central wins.
        if (binding is null) return new("central", null, null, "koppeling van deze booth onbekend; lokale knop niet actief");
        if (string.IsNullOrWhiteSpace(local.TenantId) || string.IsNullOrWhiteSpace(local.BoothDeviceId))
            return new("central", null, null, "lokale knop zonder koppeling (oudere versie); opnieuw leren");
        if (!string.Equals(local.TenantId, binding.TenantId, StringComparison.Ordinal)
            || !string.Equals(local.BoothDeviceId, binding.BoothDeviceId, StringComparison.Ordinal))
            return new("central", null, null, "lokale knop hoort bij een andere koppeling; niet actief");
        if (Superseded(local.DesiredVersionAtSet, currentDesiredVersion))
            return new("central", null, null, "lokale knop vervangen door nieuwere Beheer-configuratie");
        // Same desiredVersion but different configuration content: central wins.
        if (string.Equals(local.DesiredVersionAtSet, currentDesiredVersion, StringComparison.Ordinal)
            && !string.IsNullOrEmpty(local.ConfigFingerprintAtSet) && !string.IsNullOrEmpty(currentFingerprint)
            && !string.Equals(local.ConfigFingerprintAtSet, currentFingerprint, StringComparison.OrdinalIgnoreCase))
            return new("central", null, null, "configuratie-inhoud gewijzigd sinds leren; Beheer geldt");
        return new("local", local.DevicePath, local.VirtualKey, "lokaal geleerd op deze booth");
    }

    public static RawKeyRoute Route(bool pinPromptOpen, bool panelVisible, bool grantValid, bool desktopPaused, bool learning, bool testing) {
        if (pinPromptOpen) return RawKeyRoute.Ignore;
        // The panel counts as interactive only when it is visible, the grant is valid and the
        // desktop is not paused.
        var interactive = panelVisible && grantValid && !desktopPaused;
        // If learning and testing are both set, learning wins. Example: learning while the panel
        // is hidden gives CancelModes.
        if (learning || testing) return interactive ? (learning ? RawKeyRoute.Learn : RawKeyRoute.Test) : RawKeyRoute.CancelModes;
        // Outside learn and test modes, a visible panel or a paused desktop swallows the key
        // instead of passing it to the guest.
        if (panelVisible || desktopPaused) return RawKeyRoute.Ignore;
        return RawKeyRoute.Guest;
    }
    // Comparison domain is desiredVersion (long ticks): differing versions supersede the override
    // when either is not numeric or the current version is newer than the one at set time.
    public static bool Superseded(string? atSet, string? current)
        => !string.Equals(atSet, current, StringComparison.Ordinal)
           && (!long.TryParse(atSet, out var set) || !long.TryParse(current, out var cur) || cur > set);
    /// <summary>
    /// Returns the first refusal code, or null if the key may be learned. Unlike Effective, device
    /// paths are compared ignoring case.
    /// </summary>
    public static string? LearnRefusal(string? selectedPath, string? eventPath, int virtualKey, bool pinPromptOpen) {
        if (pinPromptOpen) return "pin_prompt_open";
        if (string.IsNullOrWhiteSpace(selectedPath)) return "no_device_selected";
        if (!string.Equals(selectedPath, eventPath, StringComparison.OrdinalIgnoreCase)) return "other_device";
        // Valid keys are 1 to 254, the same range that ForwardToGuest accepts.
        if (virtualKey <= 0 || virtualKey > 254) return "invalid_key";
        // These listed codes are refused as modifier_only.
        if (virtualKey is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5) return "modifier_only";
        return null;
    }
    public static bool ForwardToGuest(int virtualKey) => virtualKey > 0 && virtualKey <= 254;
}

public readonly record struct HidSourceDiagnostic(
    HidSourceDiagnosticKind Kind,
    int DurationMs,
    long MonotonicAtMs,
    long Sequence,
    string DevicePath);

/// <summary>Geldige puls van het gekozen knop-interface.</summary>
public sealed record HidPulseObservation(string BridgeSession, long Sequence, int DurationMs, long MonotonicAtMs, string DevicePath, int Button);
