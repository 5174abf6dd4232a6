/*
 * Sealed records map device heartbeat data to JSON, with each property bound to a snake_case key
 * through JsonPropertyName for System.Text.Json. DeviceHeartbeatPrinter nests an array of
 * DeviceHeartbeatDetectedPrinter entries together with its own printer selection and queue fields,
 * while the queue and config records stand apart as separate sections.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

public sealed record DeviceHeartbeatQueue
{
    [JsonPropertyName("pending")]
    public int Pending { get; init; }

    /// <summary>
    /// Kept as text, so whatever timestamp format the sender writes passes through without being
    /// parsed.
    /// </summary>
    [JsonPropertyName("oldest_at")]
    public string? OldestAt { get; init; }

    [JsonPropertyName("parked")]
    public int Parked { get; init; }
}

public sealed record DeviceHeartbeatConfig
{
    [JsonPropertyName("applied_version")]
    public string? AppliedVersion { get; init; }

    [JsonPropertyName("experience_fingerprint")]
    public string? ExperienceFingerprint { get; init; }
}

public sealed record DeviceHeartbeatDetectedPrinter
{
    /// <summary>
    /// Marked required, so object initializers must set it and System.Text.Json rejects input that
    /// lacks "name".
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("driver")]
    public string? Driver { get; init; }

    [JsonPropertyName("port")]
    public string? Port { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    /// <summary>
    /// Nullable, so a missing job count stays null and is not confused with zero.
    /// </summary>
    [JsonPropertyName("jobs")]
    public int? Jobs { get; init; }

    /// <summary>
    /// When the key is absent this reads as false.
    /// </summary>
    [JsonPropertyName("is_default")]
    public bool IsDefault { get; init; }

    [JsonPropertyName("is_virtual")]
    public bool IsVirtual { get; init; }
}

public sealed record DeviceHeartbeatPrinter
{
    [JsonPropertyName("spooler_status")]
    public required string SpoolerStatus { get; init; }

    [JsonPropertyName("selected_name")]
    public string? SelectedName { get; init; }

    [JsonPropertyName("selection_source")]
    public string? SelectionSource { get; init; }

    [JsonPropertyName("selection_state")]
    public string? SelectionState { get; init; }

    [JsonPropertyName("desired_name")]
    public string? DesiredName { get; init; }

    [JsonPropertyName("pending_name")]
    public string? PendingName { get; init; }

    [JsonPropertyName("pending_status")]
    public string? PendingStatus { get; init; }

    [JsonPropertyName("selected_status")]
    public string? SelectedStatus { get; init; }

    [JsonPropertyName("queue_pending")]
    public int? QueuePending { get; init; }

    [JsonPropertyName("device_status")]
    public DeviceHeartbeatPrinterDevice? DeviceStatus { get; init; }

    /// <summary>
    /// Unlike QueuePending, this is not nullable, so an absent value reads as 0.
    /// </summary>
    [JsonPropertyName("queue_failed")]
    public int QueueFailed { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an object built or read without "detected" has no null array
    /// to guard against.
    /// </summary>
    [JsonPropertyName("detected")]
    public DeviceHeartbeatDetectedPrinter[] Detected { get; init; } = [];

    [JsonPropertyName("cut")]
    public DeviceHeartbeatCut? Cut { get; init; }

    [JsonPropertyName("last_job")]
    public DeviceHeartbeatPrintJob? LastJob { get; init; }
}
