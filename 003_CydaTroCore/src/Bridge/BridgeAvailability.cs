using System.Text.Json.Serialization;
using CydaTro.Core.Hardware;

namespace CydaTro.Core.Bridge;

/// <summary>Bridge presence as observed by the App: whether the service is
/// installed, its version, its last heartbeat, the device it is enrolled as
/// and whether its hardware test passed.</summary>
public sealed record BridgePresence(
    bool Installed,
    string? AgentVersion,
    long? LastHeartbeatAtMs,
    string? PublicDeviceId,
    bool HardwareTestPassed);

/// <summary>
/// Fields missing from incoming JSON keep their initializers. A payload without payment_blocked
/// reads as blocked, and one without version reads as 0.0.0, which is below MinimumAgentVersion.
/// </summary>
public sealed record BridgeHealthSnapshot
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("service")] public bool Service { get; init; } = true;
    [JsonPropertyName("version")] public string Version { get; init; } = "0.0.0";
    [JsonPropertyName("port")] public int Port { get; init; }
    [JsonPropertyName("app_connected")] public bool AppConnected { get; init; }
    [JsonPropertyName("app_port")] public int AppPort { get; init; }
    [JsonPropertyName("paired")] public bool Paired { get; init; }
    [JsonPropertyName("boothId")] public string? BoothId { get; init; }
    [JsonPropertyName("payment_blocked")] public bool PaymentBlocked { get; init; } = true;
    [JsonPropertyName("payment_block_reason")] public string? PaymentBlockReason { get; init; }
    [JsonPropertyName("at_utc")]
    public DateTimeOffset AtUtc { get; init; }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, BridgeJson.Options);
}
