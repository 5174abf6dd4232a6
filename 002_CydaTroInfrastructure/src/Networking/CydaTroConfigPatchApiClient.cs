/*
 * Posts a signed config patch made of a base version, a change ID and a dictionary of changed
 * values, and reduces the reply to its status and the server's desired version. A 409 Conflict is
 * treated as a normal answer rather than an error, so the response body decides the outcome. Every
 * other non-success code throws DeviceApiException. A reply is accepted only when its status is
 * stored or conflict.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using CydaTro.Infrastructure.Security;

namespace CydaTro.Infrastructure.Networking;

public sealed class CydaTroConfigPatchApiClient
{
    public const string Path = "/api/public/booth/device/config-patch";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly DeviceCredentialService _credentials;
    private readonly DeviceRequestSigner _signer;

    public CydaTroConfigPatchApiClient(
        HttpClient http, DeviceCredentialService credentials, DeviceRequestSigner signer)
    {
        _http = http;
        _credentials = credentials;
        _signer = signer;
        _http.BaseAddress ??= new Uri("https://app.kiosk.example");
    }

    public async Task<Result> SendAsync(
        string baseVersion,
        string changeId,
        IReadOnlyDictionary<string, object> changes,
        CancellationToken ct = default)
    {
        var credential = await _credentials.GetOrCreateAsync(ct);
        // The anonymous object's snake_case property names become the JSON field names. This exact
        // string is both signed and sent as the content.
        var body = JsonSerializer.Serialize(
            new
            {
                base_version = baseVersion,
                change_id = changeId,
                changes
            }, Json);
        var signed = _signer.Sign(
            credential.DeviceKey, HttpMethod.Post, Path, body);
        using var request = new HttpRequestMessage(HttpMethod.Post, Path);
        request.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
        request.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
        request.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
        request.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, ct);
        var responseBody = await response.Content.ReadAsStringAsync(ct);
        // A Conflict passes through here so its body can report the current server version.
        if (response.StatusCode != HttpStatusCode.Conflict && !response.IsSuccessStatusCode)
            throw new DeviceApiException((int)response.StatusCode, responseBody);
        using var document = System.Text.Json.JsonDocument.Parse(
            string.IsNullOrWhiteSpace(responseBody) ? "{}" : responseBody);
        // A status that is present but not a string makes GetString throw, while a JSON null
        // status becomes an empty string.
        var status = document.RootElement.TryGetProperty("status", out var s)
            ? s.GetString() ?? "" : "";
        // Any desired_version that is not a string, including a number, yields null.
        var desired = document.RootElement.TryGetProperty(
            "desired_version", out var d) && d.ValueKind == System.Text.Json.JsonValueKind.String
            ? d.GetString() : null;
        // For example, a 409 with status conflict and desired_version 12 returns Result(conflict,
        // 12). A 200 with status conflict is accepted the same way.
        if (status != "stored" && status != "conflict")
            throw new InvalidOperationException("Onverwacht antwoord van Beheer.");
        return new Result(status, desired);
    }

    /// <summary>status is stored of conflict; desired_version is de actuele serverversie.</summary>
    public sealed record Result(string Status, string? DesiredVersion);
}
