/*
 * Sends a signed config acknowledgement and accepts it only when the server's answer confirms it.
 * A config request owner is verified with active set to false both before the request goes out and
 * after the response body is read. That owner is either the one carried on the ack or one captured
 * from a new LocalDatabase. Only after the second verification is the status code checked. The
 * body then goes through ValidateResponse, which is public and static, so it can check a body
 * without making a request.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Infrastructure.Networking;

public sealed class CydaTroConfigAckApiClient
{
    public const string ConfigAckPath = "/api/public/booth/device/config-ack";
    private readonly HttpClient _httpClient;
    private readonly DeviceCredentialService _credentialService;
    private readonly DeviceRequestSigner _signer;
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    public CydaTroConfigAckApiClient(HttpClient httpClient, DeviceCredentialService credentialService, DeviceRequestSigner signer)
    {
        _httpClient = httpClient;
        _credentialService = credentialService;
        _signer = signer;
        _httpClient.BaseAddress ??= new Uri("https://app.kiosk.example");
    }

    public async Task<DeviceConfigAckResponse> SendAsync(DeviceConfigAckRequest ack, CancellationToken cancellationToken = default)
    {
        var database = new LocalDatabase();
        // An ack that carries no owner of its own falls back to capturing one now.
        var owner = ack.RequestOwner ?? await ConfigRequestOwner.CaptureAsync(database, cancellationToken);
        var cred = await _credentialService.GetOrCreateAsync(cancellationToken);
        var json = JsonSerializer.Serialize(ack, _jsonOptions);
        var signed = _signer.Sign(cred.DeviceKey, HttpMethod.Post, ConfigAckPath, json);
        using var request = new HttpRequestMessage(HttpMethod.Post, ConfigAckPath);
        request.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
        request.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
        request.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
        request.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);
        request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

        // The same check runs again once the response has been read, so both sides of the network
        // call are covered before any result is used.
        await owner.VerifyAsync(database, active: false, cancellationToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        await owner.VerifyAsync(database, active: false, cancellationToken);

        if (!response.IsSuccessStatusCode)
            throw new DeviceApiException((int)response.StatusCode, body);

        return ValidateResponse(ack, body);
    }

    public static DeviceConfigAckResponse ValidateResponse(DeviceConfigAckRequest ack, string body)
    {
        var envelope = JsonSerializer.Deserialize<DeviceConfigAckResponse>(
            body, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // For example, an ack with status applied and version 7, answered with ok true, no
        // conflict and applied version 6, throws. For any status other than applied, the versions
        // are not compared.
        if (envelope is null || !envelope.Ok || envelope.Conflict
            || (ack.Status == "applied" && envelope.AppliedVersion != ack.AppliedVersion))
            throw new InvalidOperationException("config_ack_not_confirmed");
        return envelope;
    }
}
