/*
 * A JSON-mapped settings record for one booth, covering camera, trigger input, printing, payment,
 * branding, audio and reset behaviour. Every stored property is init-only with an initializer, so
 * when System.Text.Json reads a document that lacks a key, that property keeps its default. Three
 * computed properties read the payment and input strings to decide whether Nayax can release a
 * session and how its pulse bridge is wired. Only the HID check trims and ignores case; the other
 * comparisons are exact and ordinal.
 */
using System;
using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Record equality compares CaptureModes by array reference, so two profiles with equal mode lists
/// but separate arrays are unequal.
/// </summary>
public sealed record BoothDeviceProfile
{
    [JsonPropertyName("boothType")] public string BoothType { get; init; } = "photobooth";
    [JsonPropertyName("cameraProvider")] public string CameraProvider { get; init; } = "auto";
    [JsonPropertyName("cameraModel")] public string CameraModel { get; init; } = string.Empty;
    /// <summary>
    /// A with-expression copies this reference, so a copy and its source share one array.
    /// </summary>
    [JsonPropertyName("captureModes")] public string[] CaptureModes { get; init; } = new[] { "photo" };
    [JsonPropertyName("button")] public string Button { get; init; } = "none";
    [JsonPropertyName("flash")] public string Flash { get; init; } = "none";
    [JsonPropertyName("inputDevicePath")] public string InputDevicePath { get; init; } = string.Empty;
    [JsonPropertyName("inputBaud")] public int InputBaud { get; init; } = 9600;
    [JsonPropertyName("inputDataBits")] public int InputDataBits { get; init; } = 8;
    /// <summary>
    /// Parity is a string, not an enum, so values such as "n" pass through unchecked.
    /// </summary>
    [JsonPropertyName("inputParity")] public string InputParity { get; init; } = "n";
    [JsonPropertyName("inputStopBits")] public int InputStopBits { get; init; } = 1;
    [JsonPropertyName("inputPulseMinMs")] public int InputPulseMinMs { get; init; } = 30;
    /// <summary>
    /// This property has no initializer, unlike the minimum, so it is 0 whenever the JSON omits it.
    /// </summary>
    [JsonPropertyName("inputPulseMaxMs")] public int InputPulseMaxMs { get; init; }
    /// <summary>
    /// This is 0 when the JSON omits it.
    /// </summary>
    [JsonPropertyName("inputJoystickButton")] public int InputJoystickButton { get; init; }
    [JsonPropertyName("inputDebounceMs")] public int InputDebounceMs { get; init; } = 250;
    [JsonPropertyName("inputCooldownMs")] public int InputCooldownMs { get; init; } = 3000;
    [JsonPropertyName("inputLongPressMs")] public int InputLongPressMs { get; init; } = 1200;
    [JsonPropertyName("inputActiveLow")] public bool InputActiveLow { get; init; }
    [JsonPropertyName("inputAction")] public string InputAction { get; init; } = "start_session";
    /// <summary>
    /// The HID check below trims this value and compares it case-insensitively against "joystick".
    /// </summary>
    [JsonPropertyName("inputPulseProtocol")] public string InputPulseProtocol { get; init; } = string.Empty;
    [JsonPropertyName("windowsBridgeRequired")] public bool WindowsBridgeRequired { get; init; }
    [JsonPropertyName("printerName")] public string PrinterName { get; init; } = string.Empty;
    [JsonPropertyName("printFormat")] public string PrintFormat { get; init; } = "none";
    [JsonPropertyName("copies")] public int Copies { get; init; } = 1;
    [JsonPropertyName("cutMode")] public string CutMode { get; init; } = "none";
    [JsonPropertyName("autoPrint")] public bool AutoPrint { get; init; }
    [JsonPropertyName("paymentProvider")] public string PaymentProvider { get; init; } = "none";
    /// <summary>
    /// NayaxReleaseAllowed compares this case-sensitively, so "API" or "Pulse_Bridge" would not
    /// count as enabled.
    /// </summary>
    [JsonPropertyName("nayaxMode")] public string NayaxMode { get; init; } = "disabled";
    [JsonPropertyName("nayaxTerminalId")] public string NayaxTerminalId { get; init; } = string.Empty;
    [JsonPropertyName("nayaxBridge")] public string NayaxBridge { get; init; } = "none";
    [JsonPropertyName("nayaxPort")] public string NayaxPort { get; init; } = string.Empty;
    [JsonPropertyName("nayaxPulseMs")] public int NayaxPulseMs { get; init; } = 200;
    [JsonPropertyName("nayaxTimeoutSeconds")] public int NayaxTimeoutSeconds { get; init; } = 120;
    /// <summary>
    /// An omitted price leaves this at zero cents.
    /// </summary>
    [JsonPropertyName("priceCents")] public int PriceCents { get; init; }
    [JsonPropertyName("offlinePolicy")] public string OfflinePolicy { get; init; } = "block";
    [JsonPropertyName("brandingProfileId")] public string BrandingProfileId { get; init; } = string.Empty;
    [JsonPropertyName("templateId")] public string TemplateId { get; init; } = string.Empty;
    [JsonPropertyName("qrEnabled")] public bool QrEnabled { get; init; } = true;
    [JsonPropertyName("audioEnabled")] public bool AudioEnabled { get; init; } = true;
    [JsonPropertyName("volumePercent")] public int VolumePercent { get; init; } = 70;
    [JsonPropertyName("resetPolicy")] public string ResetPolicy { get; init; } = "session_end";
    [JsonPropertyName("idleResetSeconds")] public int IdleResetSeconds { get; init; } = 120;

    /// <summary>
    /// The result depends on the provider and mode strings only; the terminal id, port and price
    /// are not checked. For example, provider "nayax" with mode "api" gives true, while "Nayax"
    /// gives false because the match is ordinal.
    /// </summary>
    public bool NayaxReleaseAllowed =>
        string.Equals(PaymentProvider, "nayax", StringComparison.Ordinal)
        && (string.Equals(NayaxMode, "pulse_bridge", StringComparison.Ordinal)
            || string.Equals(NayaxMode, "api", StringComparison.Ordinal));

    /// <summary>True when the pulse bridge is driven through a HID joystick input device.</summary>
    public bool NayaxHidPulseConfigured =>
        string.Equals(NayaxMode, "pulse_bridge", StringComparison.Ordinal)
        && string.Equals(InputPulseProtocol?.Trim(), "joystick", StringComparison.OrdinalIgnoreCase)
        && (InputDevicePath?.Trim().StartsWith("\\\\?\\HID#", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>True when the pulse bridge is configured with a bridge type and a port.</summary>
    public bool NayaxPulseBridgeConfigured =>
        string.Equals(NayaxMode, "pulse_bridge", StringComparison.Ordinal)
        && !string.Equals(NayaxBridge, "none", StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(NayaxPort);
}
