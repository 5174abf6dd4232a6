/*
 * Defines the JSON shapes of a device heartbeat: a request carrying online status, open-ended
 * network, hardware and storage maps, a queue, an errors list and optional printer, capability and
 * config sections, plus a print-job record and a capability report record. System.Text.Json takes
 * the property names from the attributes, so the heartbeat and print-job fields are snake_case
 * while the capability report uses camelCase keys.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Online defaults to true and the maps, queue and errors start empty, so a request that sets only
/// a few properties still serializes those members as empty values rather than null.
/// </summary>
public sealed record DeviceHeartbeatRequest
{
    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    [JsonPropertyName("online")]
    public bool Online { get; init; } = true;

    [JsonPropertyName("uptime_seconds")]
    public long? UptimeSeconds { get; init; }

    [JsonPropertyName("network")]
    public Dictionary<string, object?> Network { get; init; } = new();

    [JsonPropertyName("hardware")]
    public Dictionary<string, object?> Hardware { get; init; } = new();

    [JsonPropertyName("storage")]
    public Dictionary<string, object?> Storage { get; init; } = new();

    [JsonPropertyName("queue")]
    public DeviceHeartbeatQueue Queue { get; init; } = new();

    [JsonPropertyName("errors")]
    public string[] Errors { get; init; } = [];

    [JsonPropertyName("printer")]
    public DeviceHeartbeatPrinter? Printer { get; init; }

    [JsonPropertyName("capability_report")]
    public DeviceHeartbeatCapabilityReport? CapabilityReport { get; init; }

    [JsonPropertyName("config")]
    public DeviceHeartbeatConfig? Config { get; init; }
}

/// <summary>
/// RequestId, State and At are required, so an object initializer that omits any of them does not
/// compile; every other field may stay null.
/// </summary>
public sealed record DeviceHeartbeatPrintJob
{
    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("job_id")]
    public int? JobId { get; init; }

    [JsonPropertyName("printer")]
    public string? Printer { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    /// <summary>
    /// DateTimeOffset is written as an ISO 8601 string that keeps its offset.
    /// </summary>
    [JsonPropertyName("at")]
    public required DateTimeOffset At { get; init; }

    [JsonPropertyName("error_source")]
    public string? ErrorSource { get; init; }

    [JsonPropertyName("error_code")]
    public int? ErrorCode { get; init; }

    [JsonPropertyName("error_at")]
    public DateTimeOffset? ErrorAt { get; init; }

    [JsonPropertyName("remaining_media")]
    public int? RemainingMedia { get; init; }
}

/// <summary>
/// Every string has a fallback, so an unset field is sent as "unknown" or a Windows desktop default
/// instead of null.
/// </summary>
public sealed record DeviceHeartbeatCapabilityReport
{
    [JsonPropertyName("contractVersion")]
    public int ContractVersion { get; init; } = 2;

    [JsonPropertyName("platform")]
    public string Platform { get; init; } = "windows";

    [JsonPropertyName("architecture")]
    public string Architecture { get; init; } = "unknown";

    [JsonPropertyName("runtimeVersion")]
    public string RuntimeVersion { get; init; } = "unknown";

    [JsonPropertyName("appVersion")]
    public string AppVersion { get; init; } = "unknown";

    [JsonPropertyName("buildCommit")]
    public string BuildCommit { get; init; } = "unknown";

    [JsonPropertyName("deviceClass")]
    public string DeviceClass { get; init; } = "desktop";

    [JsonPropertyName("machineModel")]
    public string MachineModel { get; init; } = "Windows booth";

    [JsonPropertyName("osName")]
    public string OsName { get; init; } = "Windows";

    [JsonPropertyName("osVersion")]
    public string OsVersion { get; init; } = "unknown";

    [JsonPropertyName("capabilities")]
    public Dictionary<string, object?> Capabilities { get; init; } = new();
}
