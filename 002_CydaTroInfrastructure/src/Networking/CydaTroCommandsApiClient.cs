/*
 * Client for the device command endpoints: fetching pending commands, acknowledging them and
 * querying their status. Every call first obtains the device credential. It then signs the HTTP
 * method, path and exact body string with the device key and attaches the signed fields as
 * x-torrinia headers through AddHeaders. The request goes out on the injected HttpClient. A
 * non-success status code becomes a DeviceApiException carrying the status and raw body, while a
 * success body is deserialized with case-insensitive property matching.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using CydaTro.Infrastructure.Security;

namespace CydaTro.Infrastructure.Networking;

public sealed class CydaTroCommandsApiClient
{
    /// <summary>
    /// The paths are relative and resolve against the client's base address. The same string is
    /// passed to the signer, so the signed path matches the path actually requested.
    /// </summary>
    public const string CommandsPath = "/api/public/booth/device/commands";
    public const string CommandAckPath = "/api/public/booth/device/commands-ack";
    public const string CommandStatusPath = "/api/public/booth/device/commands-status";
    private readonly HttpClient _httpClient;
    private readonly DeviceCredentialService _credentialService;
    private readonly DeviceRequestSigner _signer;
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    public CydaTroCommandsApiClient(HttpClient httpClient, DeviceCredentialService credentialService, DeviceRequestSigner signer)
    {
        _httpClient = httpClient;
        _credentialService = credentialService;
        _signer = signer;
        // A base address is filled in only when the injected client has none, so a preconfigured
        // address wins. Without any base address the relative paths could not be sent.
        _httpClient.BaseAddress ??= new Uri("https://app.kiosk.example");
    }

    public async Task<DeviceCommandsResponse> GetCommandsAsync(CancellationToken cancellationToken = default)
    {
        var cred = await _credentialService.GetOrCreateAsync(cancellationToken);
        // A GET has no body, so the empty string is what gets signed.
        var signed = _signer.Sign(cred.DeviceKey, HttpMethod.Get, CommandsPath, string.Empty);
        using var request = new HttpRequestMessage(HttpMethod.Get, CommandsPath);
        AddHeaders(request, signed);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new DeviceApiException((int)response.StatusCode, body);
        // A literal JSON null body yields an empty response object instead of an error, unlike the
        // ack and status calls, which throw in that case.
        return JsonSerializer.Deserialize<DeviceCommandsResponse>(body, _jsonOptions) ?? new DeviceCommandsResponse();
    }

    public async Task<DeviceCommandAckResponse> AckAsync(DeviceCommandAckRequest ack, CancellationToken cancellationToken = default)
    {
        var cred = await _credentialService.GetOrCreateAsync(cancellationToken);
        var json = JsonSerializer.Serialize(ack, _jsonOptions);
        // The body is serialized once, and that same string is both signed and sent. Serializing
        // twice could produce text that the signature does not cover.
        var signed = _signer.Sign(cred.DeviceKey, HttpMethod.Post, CommandAckPath, json);
        using var request = new HttpRequestMessage(HttpMethod.Post, CommandAckPath);
        AddHeaders(request, signed);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new DeviceApiException((int)response.StatusCode, body);
        return JsonSerializer.Deserialize<DeviceCommandAckResponse>(body, _jsonOptions) ??
               throw new InvalidOperationException("Ongeldig antwoord op command-ack.");
    }

    public async Task<DeviceCommandStatusResponse> GetStatusesAsync(IReadOnlyList<string> commandIds, CancellationToken cancellationToken = default)
    {
        var cred = await _credentialService.GetOrCreateAsync(cancellationToken);
        // Only the first 20 IDs are sent. For example, with 25 IDs the last 5 are silently dropped
        // and get no status in this response.
        var json = JsonSerializer.Serialize(new DeviceCommandStatusRequest { CommandIds = commandIds.Take(20).ToArray() }, _jsonOptions);
        var signed = _signer.Sign(cred.DeviceKey, HttpMethod.Post, CommandStatusPath, json);
        using var request = new HttpRequestMessage(HttpMethod.Post, CommandStatusPath);
        AddHeaders(request, signed);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new DeviceApiException((int)response.StatusCode, body);
        return JsonSerializer.Deserialize<DeviceCommandStatusResponse>(body, _jsonOptions) ??
               throw new InvalidOperationException("Ongeldig antwoord op command-status.");
    }

    /// <summary>
    /// The headers are added without validation, so the values go out as the signer produced them.
    /// </summary>
    private static void AddHeaders(HttpRequestMessage request, SignedDeviceRequest signed)
    {
        request.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
        request.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
        request.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
        request.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);
    }
}
