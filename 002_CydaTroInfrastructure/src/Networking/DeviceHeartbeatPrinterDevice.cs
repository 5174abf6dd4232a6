using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// One non-DUMMY printer queue as observed this tick.
/// Conditions serialize camelCase (the server parses them
/// with Zod z.enum, not the lenient dropUnknown path) and Serialized\*
/// conditions are never emitted.
/// </summary>
public sealed record DeviceHeartbeatPrinterDevice
{
    /// <summary>
    /// Queue, Source, ReadAt and State are C# required members: construction must set them, and
    /// System.Text.Json rejects input missing any of them.
    /// </summary>
    [JsonPropertyName("queue")] public required string Queue { get; init; }
    /// <summary>"spooler" | "setupapi" | "both".</summary>
    [JsonPropertyName("source")] public required string Source { get; init; }
    [JsonPropertyName("read_at")] public required DateTimeOffset ReadAt { get; init; }
    /// <summary>"ready" | "busy" | "printing" | "offline" | "error" | "out_of_paper" | "setupapi_inf".</summary>
    [JsonPropertyName("state")] public required string State { get; init; }
    /// <summary>
    /// Null when unset; the optional fields below likewise go out as null unless set.
    /// </summary>
    [JsonPropertyName("raw_status")] public uint? RawStatus { get; init; }
    /// <summary>camelCase condition names; empty by default.</summary>
    [JsonPropertyName("conditions")] public string[] Conditions { get; init; } = System.Array.Empty<string>();
    [JsonPropertyName("driver")] public string? Driver { get; init; }
    [JsonPropertyName("port")] public string? Port { get; init; }
    [JsonPropertyName("last_error")] public string? LastError { get; init; }
    [JsonPropertyName("remaining_prints")] public int? RemainingPrints { get; init; }
    [JsonPropertyName("remaining_source")] public string? RemainingSource { get; init; }
    /// <summary>
    /// Not nullable, so a tick that never sets it sends 0 rather than omitting the field.
    /// </summary>
    [JsonPropertyName("ttl_seconds")] public int TtlSeconds { get; init; }
    /// <summary>
    /// Per-tick vendor-interface media reading; null when the tick collected
    /// none.
    /// </summary>
    [JsonPropertyName("media")] public DeviceHeartbeatPrinterMedia? Media { get; init; }
}
