/*
 * Serializes a pulse report, signs that exact JSON body with the device key from the credential
 * service, and posts it to the portal's pulse endpoint. The reply is parsed into a pulse response.
 * The two records fix the snake_case wire names. A non-success status is raised as a
 * DeviceApiException carrying the status code and the raw body.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CydaTro.Infrastructure.Security;

namespace CydaTro.Infrastructure.Networking;

/// <summary>The wire form of the booth's own Nayax pulse report.
/// Snake_case on the wire; optional members omitted when null.</summary>
public sealed record NayaxPulseReport
{
    [JsonPropertyName("terminal_serial")] public required string TerminalSerial { get; init; }
    [JsonPropertyName("duration_ms")] public required int DurationMs { get; init; }
    [JsonPropertyName("signal")] public required string Signal { get; init; }
    [JsonPropertyName("sequence")] public long Sequence { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, so bridge_session is always present in the
    /// JSON.
    /// </summary>
    [JsonPropertyName("bridge_session")] public string BridgeSession { get; init; } = string.Empty;
    [JsonPropertyName("amount_cents")] public int AmountCents { get; init; }
    [JsonPropertyName("pulse_ms")] public int PulseMs { get; init; }
    [JsonPropertyName("pulse_tolerance_ms")] public int PulseToleranceMs { get; init; }
    [JsonPropertyName("debounce_ms")] public int DebounceMs { get; init; }
    /// <summary>
    /// Unlike the members below, this one has no ignore condition, so an unset value is written as
    /// an explicit null.
    /// </summary>
    [JsonPropertyName("expected_signal")] public string? ExpectedSignal { get; init; }
    [JsonPropertyName("test_mode")] public bool TestMode { get; init; }
    /// <summary>
    /// These nullable members are dropped from the JSON entirely when null instead of being sent as
    /// null.
    /// </summary>
    [JsonPropertyName("intent_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? IntentId { get; init; }
    [JsonPropertyName("input_source"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InputSource { get; init; }
    [JsonPropertyName("device_path"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DevicePath { get; init; }
    [JsonPropertyName("key"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TerminalKey { get; init; }
    [JsonPropertyName("enrollment_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EnrollmentId { get; init; }
    [JsonPropertyName("config_hash"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ConfigHash { get; init; }
}

/// <summary>The server's reply to one pulse.</summary>
public sealed record NayaxPulseResponse
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("reason")] public string? Reason { get; init; }
    [JsonPropertyName("credit_id")] public string? CreditId { get; init; }
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; init; }
    [JsonPropertyName("duplicate")] public bool Duplicate { get; init; }
}

/// <summary>Posts signed pulse reports to the portal.</summary>
public sealed class CydaTroNayaxApiClient
{
    /// <summary>
    /// This is a relative path: it is resolved against the client's BaseAddress when sending, and
    /// the same string is what the signature covers.
    /// </summary>
    public const string PulsePath = "/api/public/booth/device/nayax-pulse";

    private readonly HttpClient _httpClient;
    private readonly DeviceCredentialService _credentialService;
    private readonly DeviceRequestSigner _signer;
    /// <summary>
    /// Web defaults would camelCase the names, but every wire member carries an explicit
    /// JsonPropertyName, so the attributes decide the names; case-insensitive matching lets reply
    /// fields parse whatever their casing.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public CydaTroNayaxApiClient(
        HttpClient httpClient,
        DeviceCredentialService credentialService,
        DeviceRequestSigner signer)
    {
        _httpClient = httpClient;
        _credentialService = credentialService;
        _signer = signer;
        _httpClient.BaseAddress ??= new Uri("https://portal.example");
    }

    public async Task<NayaxPulseResponse> ReportPulseAsync(
        NayaxPulseReport report,
        CancellationToken cancellationToken = default)
    {
        // The credential is looked up on every report, so the signing key comes from the
        // credential service at call time.
        var credential = await _credentialService.GetOrCreateAsync(cancellationToken);
        var body = JsonSerializer.Serialize(report, _jsonOptions);
        // The signature is computed over the serialized string, and that same string is sent as
        // the content below; serializing again in between could leave a body that no longer
        // matches the signature.
        var signed = _signer.Sign(credential.DeviceKey, HttpMethod.Post, PulsePath, body);

        using var request = new HttpRequestMessage(HttpMethod.Post, PulsePath);
        request.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
        request.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
        request.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
        request.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so that a failed call can put the server's text
        // into the exception.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new DeviceApiException((int)response.StatusCode, responseBody);
        }

        // Deserialize yields null for a literal JSON null body; that case becomes an empty
        // response with Ok false rather than a null return.
        return JsonSerializer.Deserialize<NayaxPulseResponse>(responseBody, _jsonOptions)
               ?? new NayaxPulseResponse();
    }
}
