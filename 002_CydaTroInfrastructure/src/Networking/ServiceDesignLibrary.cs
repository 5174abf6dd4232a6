/*
 * Loads and saves a kiosk's design library over the signed device channel. A single private
 * SendAsync signs and sends either a GET with no body or a POST with a JSON payload to the one
 * designs path. LoadAsync parses and validates the returned library, and SaveAsync requires an
 * explicit acknowledgement before it returns. ParseLibrary is public and static, so a library body
 * can be validated without making a request.
 */
using System.Text.Json;
using CydaTro.Infrastructure.Security;

namespace CydaTro.Infrastructure.Networking;

// The studio's approved template library for a kiosk (GET) and its save
// round-trip (POST), both over the signed device channel.

/// <summary>Screen choice (wire shape of the design API).</summary>
public sealed record ServiceScreenChoice(
    string Id,
    string Name,
    string BackgroundImage,
    string BackgroundImagePortrait);

/// <summary>
/// ParseLibrary requires both arrays to be present and every entry in them to have a non-blank Id.
/// </summary>
public sealed record ServiceDesignLibrary(
    DeviceExperienceTemplate[] Templates,
    ServiceScreenChoice[] Screens);

public sealed class CydaTroDesignApiClient
{
    private const string Path = "/api/public/booth/device/designs";

    /// <summary>
    /// These options are shared by all instances; the Web defaults give camelCase property names
    /// and case-insensitive reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly DeviceCredentialService _credentials;
    private readonly DeviceRequestSigner _signer;

    public CydaTroDesignApiClient(
        HttpClient http,
        DeviceCredentialService credentials,
        DeviceRequestSigner signer)
    {
        _http = http;
        _credentials = credentials;
        _signer = signer;
    }

    private async Task<string> SendAsync(
        HttpMethod method,
        object? payload,
        CancellationToken ct)
    {
        // The base address is set here rather than in the constructor, and ??= assigns only while
        // it is null, so later calls leave the client's settings unchanged.
        _http.BaseAddress ??= new Uri("https://app.photobooth-service.example");
        var creds = await _credentials.GetOrCreateAsync(ct);
        // A GET signs the empty string and carries no content, while a POST signs exactly the JSON
        // it sends.
        var body = payload is null
            ? string.Empty
            : JsonSerializer.Serialize(payload, Json);
        var signed = _signer.Sign(creds.DeviceKey, method, Path, body);

        using var request = new HttpRequestMessage(method, Path);
        request.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
        request.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
        request.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
        request.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);
        if (payload is not null)
        {
            request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        }

        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            // Bounded error token, never the raw body.
            throw new DeviceApiException((int)response.StatusCode, "design_request_failed");
        }
        // The body is read only after a success status has been confirmed.
        return await response.Content.ReadAsStringAsync(ct);
    }

    public static ServiceDesignLibrary ParseLibrary(string body)
    {
        // Top-level Web defaults cover this shape (single-word properties);
        // nested item records inherit them at deserialization.
        var library = JsonSerializer.Deserialize<ServiceDesignLibrary>(body, Json);
        // A single bad entry rejects the whole library: templates with Ids "a" and " " throw.
        // Empty arrays pass because Any finds nothing, and a missing array property deserializes
        // to null and fails.
        if (library is null
            || library.Templates is null
            || library.Screens is null
            || library.Templates.Any(static t => t is null || string.IsNullOrWhiteSpace(t.Id))
            || library.Screens.Any(static s => s is null || string.IsNullOrWhiteSpace(s.Id)))
        {
            throw new InvalidOperationException("design_library_invalid");
        }
        return library;
    }

    public async Task<ServiceDesignLibrary> LoadAsync(CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Get, null, ct);
        return ParseLibrary(body);
    }

    public async Task SaveAsync(object payload, CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Post, payload, ct);
        // Never report success without the server's "stored" ack.
        using var doc = JsonDocument.Parse(body);
        // The reply's root must carry a status equal to "stored"; a missing status or any other
        // value throws.
        if (!doc.RootElement.TryGetProperty("status", out var status)
            || status.GetString() != "stored")
        {
            throw new InvalidOperationException("design_save_unconfirmed");
        }
    }
}
