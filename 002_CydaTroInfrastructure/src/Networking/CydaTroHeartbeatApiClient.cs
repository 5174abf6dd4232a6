/*
 * Sends a heartbeat for this device by serializing the caller's request, signing it with the
 * stored device key over method, path and body, posting it with the signing headers and
 * deserializing the reply. It follows the same signed-request shape as enrollment but has no
 * licence handling and no argument checks.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using CydaTro.Infrastructure.Security;

namespace CydaTro.Infrastructure.Networking;

public sealed class CydaTroHeartbeatApiClient
{
    public const string HeartbeatPath = "/api/public/booth/device/heartbeat";

    private readonly HttpClient _httpClient;
    private readonly DeviceCredentialService _credentialService;
    private readonly DeviceRequestSigner _signer;
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public CydaTroHeartbeatApiClient(
        HttpClient httpClient,
        DeviceCredentialService credentialService,
        DeviceRequestSigner signer)
    {
        _httpClient = httpClient;
        _credentialService = credentialService;
        _signer = signer;
        // An existing base address on the injected client is left alone; otherwise the heartbeat
        // path resolves against this default.
        _httpClient.BaseAddress ??= new Uri("https://app.photobooth-service.example");
    }

    public async Task<DeviceHeartbeatResponse> SendAsync(
        DeviceHeartbeatRequest heartbeat,
        CancellationToken cancellationToken = default)
    {
        // Credentials are fetched from the credential service on each send rather than cached in
        // this class.
        var credentials = await _credentialService.GetOrCreateAsync(cancellationToken);
        // This one serialized string is both signed and sent as content, which keeps the signature
        // and the body in step.
        var body = JsonSerializer.Serialize(heartbeat, _jsonOptions);
        var path = HeartbeatPath;
        var signed = _signer.Sign(
            credentials.DeviceKey,
            HttpMethod.Post,
            path,
            body);

        using var request = new HttpRequestMessage(HttpMethod.Post, path);
        request.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
        request.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
        request.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
        request.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        // The default completion option buffers the whole response before the status is checked.
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new DeviceApiException((int)response.StatusCode, responseBody);
        }

        // A body of JSON null becomes an InvalidOperationException instead of a null result.
        return JsonSerializer.Deserialize<DeviceHeartbeatResponse>(
                responseBody,
                _jsonOptions)
            ?? throw new InvalidOperationException("De heartbeat API gaf geen geldig antwoord.");
    }
}
