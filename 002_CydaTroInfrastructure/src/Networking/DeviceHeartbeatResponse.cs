using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Response body of POST /api/v1/device-heartbeat: the
/// server's advisory state. Only Ok is guaranteed; an older control
/// server that has not shipped the endpoint answers without it
/// (treated as ok, isBlocked false).
/// </summary>
public sealed record DeviceHeartbeatResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    /// <summary>
    /// When the reply omits heartbeat_seconds, deserialization keeps this initializer, so the
    /// interval falls back to 30 seconds rather than 0.
    /// </summary>
    [JsonPropertyName("heartbeat_seconds")] public int HeartbeatSeconds { get; init; } = 30;
    /// <summary>Desired app version (parsed sku.json); null when unset.</summary>
    [JsonPropertyName("desired_version")] public string? DesiredVersion { get; init; }
    /// <summary>The applied config generation is behind the latest outbox item.</summary>
    [JsonPropertyName("config_stale")] public bool ConfigStale { get; init; }
    [JsonPropertyName("server_time")] public DateTimeOffset? ServerTime { get; init; }
    /// <summary>
    /// Null when the reply carries no block object.
    /// </summary>
    [JsonPropertyName("block")] public DeviceBlockStatus? Block { get; init; }
}
