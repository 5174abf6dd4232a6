/*
 * Fetches the desired booth configuration with a signed GET and ties the result to the config
 * request owner captured before the request. The owner is verified with active set to true only
 * after a successful response has been deserialized. A with expression then copies the owner into
 * the returned record's RequestOwner. Callers therefore receive the config together with the owner
 * it was fetched under.
 */
using System.Text.Json;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Haalt desired configuratie op.
/// </summary>
public sealed class CydaTroConfigApiClient
{
    public const string ConfigPath = "/api/public/booth/device/config";
    private readonly HttpClient _httpClient;
    private readonly DeviceCredentialService _credentialService;
    private readonly DeviceRequestSigner _signer;
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    public CydaTroConfigApiClient(HttpClient httpClient, DeviceCredentialService credentialService, DeviceRequestSigner signer)
    {
        _httpClient = httpClient;
        _credentialService = credentialService;
        _signer = signer;
        _httpClient.BaseAddress ??= new Uri("https://app.kiosk.example");
    }

    public async Task<DeviceConfigResponse> GetConfigAsync(CancellationToken cancellationToken = default)
    {
        var database = new LocalDatabase();
        // The owner is captured before credentials are loaded or anything is sent, so the
        // verification after the response spans the whole fetch.
        var owner = await ConfigRequestOwner.CaptureAsync(database, cancellationToken);
        var cred = await _credentialService.GetOrCreateAsync(cancellationToken);
        var signed = _signer.Sign(cred.DeviceKey, HttpMethod.Get, ConfigPath, string.Empty);
        using var request = new HttpRequestMessage(HttpMethod.Get, ConfigPath);
        request.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
        request.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
        request.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
        request.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);
        // ResponseHeadersRead lets the send return as soon as the headers arrive. The body is then
        // read in full by the next call.
        using var response = await _httpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
            throw new DeviceApiException((int)response.StatusCode, body);

        var envelope = JsonSerializer.Deserialize<DeviceConfigResponse>(body, _jsonOptions);
        // This verification runs before the null check, so a failed verification takes precedence
        // over an empty envelope.
        await owner.VerifyAsync(database, active: true, cancellationToken);
        return (envelope ?? throw new InvalidOperationException("De Device API gaf geen geldige boothconfiguratie."))
               with { RequestOwner = owner };
    }
}
