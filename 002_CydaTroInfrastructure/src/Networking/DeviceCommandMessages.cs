using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

/// <summary>Reply of GET /api/public/booth/device/commands: the pending commands.</summary>
public sealed record DeviceCommandsResponse
{
    [JsonPropertyName("commands")]
    public IReadOnlyList<DeviceCommandItem> Commands { get; init; } = [];
}

/// <summary>Body of POST commands-ack: the outcome of one command.</summary>
public sealed record DeviceCommandAckRequest
{
    [JsonPropertyName("command_id")]
    public required string CommandId { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("result")]
    public IReadOnlyDictionary<string, object?>? Result { get; init; }
}

/// <summary>Reply of POST commands-ack.</summary>
public sealed record DeviceCommandAckResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }
}

/// <summary>Body of POST commands-status: at most 20 command ids.</summary>
public sealed record DeviceCommandStatusRequest
{
    [JsonPropertyName("command_ids")]
    public IReadOnlyList<string> CommandIds { get; init; } = [];
}

/// <summary>Reply of POST commands-status: the server's status per command id.</summary>
public sealed class DeviceCommandStatusResponse : Dictionary<string, string>;

/// <summary>Body of POST config-ack: what the device received and applied.</summary>
public sealed record DeviceConfigAckRequest
{
    /// <summary>The owner captured for the config request; never sent.</summary>
    [JsonIgnore]
    public ConfigRequestOwner? RequestOwner { get; init; }

    [JsonPropertyName("received_version")]
    public string? ReceivedVersion { get; init; }

    [JsonPropertyName("config_fingerprint")]
    public string? ConfigFingerprint { get; init; }

    [JsonPropertyName("applied_version")]
    public string? AppliedVersion { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    [JsonPropertyName("state")]
    public BoothDesiredState? State { get; init; }

    [JsonPropertyName("applied_design")]
    public AppliedDesignReport? AppliedDesign { get; init; }
}
