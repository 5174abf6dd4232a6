/*
 * Records that map a device's configuration snapshot to and from JSON, using System.Text.Json
 * attributes to bind snake_case keys to properties. DeviceConfigResponse holds DeviceRemoteTools
 * and DeviceBlockStatus as nested objects, and keeps some sections as raw JsonElement values that
 * are not parsed here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CydaTro.Core.Config;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Configuration snapshot pulled by the device.
/// </summary>
public sealed record DeviceConfigResponse
{
    /// <summary>
    /// JsonIgnore keeps this out of the JSON in both directions, so it is only ever set by code
    /// through init.
    /// </summary>
    [JsonIgnore]
    public ConfigRequestOwner? RequestOwner { get; init; }

    /// <summary>
    /// Because it is required, object initializers must set it, and System.Text.Json throws if
    /// desired_version is absent.
    /// </summary>
    [JsonPropertyName("desired_version")]
    public required string DesiredVersion { get; init; }

    [JsonPropertyName("config")]
    public required BoothDesiredState Config { get; init; }

    [JsonPropertyName("config_fingerprint")]
    public string? ConfigFingerprint { get; init; }

    /// <summary>
    /// Server-reported apply outcome for this snapshot.
    /// </summary>
    [JsonPropertyName("apply_status")]
    public required string ApplyStatus { get; init; }

    [JsonPropertyName("printer")]
    public DevicePrinterConfig? Printer { get; init; }

    [JsonPropertyName("experience")]
    public DeviceExperiencePackage? Experience { get; init; }

    [JsonPropertyName("remote_tools")]
    public DeviceRemoteTools? RemoteTools { get; init; }

    /// <summary>
    /// These sections stay as raw JSON with no typed shape, and they are null when the key is
    /// missing.
    /// </summary>
    [JsonPropertyName("lighting")]
    public JsonElement? Lighting { get; init; }

    [JsonPropertyName("camera")]
    public JsonElement? Camera { get; init; }

    [JsonPropertyName("cash_interface2")]
    public JsonElement? CashInterface2 { get; init; }

    [JsonPropertyName("payter_psp")]
    public JsonElement? PayterPsp { get; init; }

    [JsonPropertyName("guest_json")]
    public string? GuestJson { get; init; }

    [JsonPropertyName("guest_sha256")]
    public string? GuestSha256 { get; init; }

    /// <summary>
    /// This is not nullable, so a missing issued_at leaves default(DateTimeOffset).
    /// </summary>
    [JsonPropertyName("issued_at")]
    public DateTimeOffset IssuedAt { get; init; }

    [JsonPropertyName("block")]
    public DeviceBlockStatus? Block { get; init; }

    [JsonPropertyName("license")]
    public BoothLicenseState? License { get; init; }
}

/// <summary>
/// Remote-desktop signal.
/// </summary>
public sealed record DeviceRemoteTools
{
    [JsonPropertyName("virtual_display_allowed")]
    public bool VirtualDisplayAllowed { get; init; }
}

/// <summary>
/// Fleet blocklist flag.
/// </summary>
public sealed record DeviceBlockStatus
{
    /// <summary>
    /// Being nullable, a missing flag stays null rather than becoming false.
    /// </summary>
    [JsonPropertyName("blocked")]
    public bool? Blocked { get; init; }

    [JsonPropertyName("scope")]
    public string? Scope { get; init; }

    [JsonPropertyName("checked_at")]
    public DateTimeOffset? CheckedAt { get; init; }
}
