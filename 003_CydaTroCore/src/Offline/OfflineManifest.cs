/*
 * Describes an offline bundle as System.Text.Json reads and writes it. Snake_case JSON names map
 * onto init-only properties, and the defaults fill any property the JSON omits.
 */
using System.Text.Json.Serialization;

namespace CydaTro.Core.Offline;

public sealed record OfflineManifest
{
    [JsonPropertyName("schema")] public int Schema { get; init; } = 1;
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("tenant_id")] public string TenantId { get; init; } = "";
    [JsonPropertyName("device_id")] public string DeviceId { get; init; } = "";
    [JsonPropertyName("event_id")] public string EventId { get; init; } = "";
    [JsonPropertyName("config_fingerprint")] public string ConfigFingerprint { get; init; } = "";
    /// <summary>
    /// This value is used when the JSON has no "entry" property.
    /// </summary>
    [JsonPropertyName("entry")] public string Entry { get; init; } = "index.html";
    [JsonPropertyName("files")] public List<OfflineFile> Files { get; init; } = new();
}
