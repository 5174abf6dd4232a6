/*
 * Defines immutable records that a System.Text.Json payload maps onto through explicit property
 * names, forming a device experience package with nested sections such as payment and branding.
 * Every property has an initializer or a value-type default, so a key missing from the JSON keeps
 * that default instead of becoming null. Init-only setters fix values once deserialization or an
 * object initializer finishes; changing one means a with-expression copy.
 */
using System;
using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// An operator-authored customer experience manifest. Every field is OPTIONAL
/// with a neutral fallback.
/// </summary>
public sealed record DeviceExperiencePackage
{
    /// <summary>
    /// Falls back to 3 when absent. This key is snake_case while the others are camelCase, so
    /// producers must spell it exactly as shown.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; init; } = 3;
    [JsonPropertyName("id")]
    public string Id { get; init; } = "default-welcome";
    /// <summary>
    /// No initializer, so a missing version reads as 0.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; init; }
    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; init; } = string.Empty;
    [JsonPropertyName("deviceName")]
    public string DeviceName { get; init; } = "Photobooth";
    /// <summary>
    /// Each section is created with new(), so a package parsed from {} still has non-null sections
    /// carrying whatever defaults those types define.
    /// </summary>
    [JsonPropertyName("screen")]
    public DeviceExperienceScreen Screen { get; init; } = new();
    [JsonPropertyName("template")]
    public DeviceExperienceTemplate Template { get; init; } = new();
    [JsonPropertyName("session")]
    public DeviceExperienceSession Session { get; init; } = new();
    [JsonPropertyName("outputs")]
    public DeviceExperienceOutputs Outputs { get; init; } = new();
    [JsonPropertyName("payment")]
    public DeviceExperiencePayment Payment { get; init; } = new();
    [JsonPropertyName("looks")]
    public DeviceExperienceLooks Looks { get; init; } = new();
    [JsonPropertyName("nativeAi")]
    public DeviceExperienceNativeAi NativeAi { get; init; } = new();
    [JsonPropertyName("branding")]
    public DeviceExperienceBranding Branding { get; init; } = new();
}

/// <summary>
/// Booleans default to false and strings to either a fixed token or empty, so an absent payment
/// block yields a predictable neutral configuration.
/// </summary>
public sealed record DeviceExperiencePayment
{
    [JsonPropertyName("autoStartAfterQrPayment")]
    public bool AutoStartAfterQrPayment { get; init; }
    [JsonPropertyName("mode")]
    public string Mode { get; init; } = "inherit";
    [JsonPropertyName("paid")]
    public bool Paid { get; init; }
    [JsonPropertyName("testMode")]
    public bool TestMode { get; init; }
    [JsonPropertyName("qrOnly")]
    public bool QrOnly { get; init; }
    [JsonPropertyName("source")]
    public string Source { get; init; } = "tenant-free";
    [JsonPropertyName("method")]
    public string Method { get; init; } = "qr";
    /// <summary>
    /// Whole cents as an int; absent means 0.
    /// </summary>
    [JsonPropertyName("priceCents")]
    public int PriceCents { get; init; }
    [JsonPropertyName("terminalSerial")]
    public string TerminalSerial { get; init; } = string.Empty;
    [JsonPropertyName("bridgePort")]
    public string BridgePort { get; init; } = string.Empty;
    [JsonPropertyName("inhibitCapability")]
    public string InhibitCapability { get; init; } = "none";
    [JsonPropertyName("inhibitProven")]
    public bool InhibitProven { get; init; }
    /// <summary>
    /// Stays null when absent, unlike the other fields here, which default to empty or false.
    /// </summary>
    [JsonPropertyName("inhibitProvenAt")]
    public DateTimeOffset? InhibitProvenAt { get; init; }
    [JsonPropertyName("inhibitProofSource")]
    public string InhibitProofSource { get; init; } = string.Empty;
    [JsonPropertyName("paymentAdapter")]
    public string PaymentAdapter { get; init; } = string.Empty;
    [JsonPropertyName("provider")]
    public string Provider { get; init; } = string.Empty;
    [JsonPropertyName("connection")]
    public string Connection { get; init; } = string.Empty;
}

/// <summary>
/// With no branding block, Name reads "CydaTro" while the logo and accent colour stay empty
/// strings.
/// </summary>
public sealed record DeviceExperienceBranding
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "CydaTro";
    [JsonPropertyName("logoUrl")]
    public string LogoUrl { get; init; } = string.Empty;
    [JsonPropertyName("accentColor")]
    public string AccentColor { get; init; } = string.Empty;
}
