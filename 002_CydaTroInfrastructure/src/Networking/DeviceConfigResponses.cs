using System.Text.Json.Serialization;

namespace CydaTro.Infrastructure.Networking;

/// <summary>Response from POST /api/device/config/ack — tells the agent which version the server holds as applied.</summary>
public sealed record DeviceConfigAckResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    /// <summary>
    /// Stays null if the reply omits this key; only keys present in the JSON are assigned.
    /// </summary>
    [JsonPropertyName("desired_version")]
    public string DesiredVersion { get; init; }

    [JsonPropertyName("applied_version")]
    public string AppliedVersion { get; init; }

    [JsonPropertyName("conflict")]
    public bool Conflict { get; init; }
}

/// <summary>Body for POST /api/screen/applied — the device reports which design template was applied.</summary>
public sealed record AppliedDesignReport
{
    /// <summary>
    /// Attributes fix the wire names; renaming properties leaves the body unchanged.
    /// </summary>
    [JsonPropertyName("screen_id")]
    public string ScreenId { get; init; }

    [JsonPropertyName("template_id")]
    public string TemplateId { get; init; }
}
