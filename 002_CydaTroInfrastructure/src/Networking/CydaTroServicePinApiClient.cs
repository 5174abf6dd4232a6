using System.Net.Http.Json;
using System.Text.Json;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Security;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Fetches the store-issued Service PIN verifier from the back office so the
/// booth can enforce the operator PIN locally. The verifier is issued over a
/// SIGNED device request; this client never handles a plaintext PIN and never
/// sends one.
///
/// <para>Signs a synthetic empty-body POST request.</para>
///
/// <para>Path: <c>POST /api/public/booth/device/service-pin</c>.</para>
/// </summary>
public sealed class CydaTroServicePinApiClient
{
    public const string ServicePinPath = "/api/public/booth/device/service-pin";

    private readonly HttpClient _httpClient;
    private readonly DeviceCredentialService _credentialService;
    private readonly DeviceRequestSigner _signer;

    public CydaTroServicePinApiClient(
        HttpClient httpClient,
        DeviceCredentialService credentialService,
        DeviceRequestSigner signer)
    {
        _httpClient = httpClient;
        _credentialService = credentialService;
        _signer = signer;
        // Only fills in a base address when none was configured, because the request uses a
        // relative path that needs one.
        _httpClient.BaseAddress ??= new Uri("https://app.kiosk-api.example");
    }

    /// <summary>The store verifier, or null when not set / unusable. Never a
    /// plaintext PIN.</summary>
    public async Task<ServicePinVerifier?> GetVerifierAsync(CancellationToken cancellationToken = default)
    {
        var fetch = await FetchAsync(cancellationToken);
        // Not set and unusable both collapse to null here; a non-2xx reply still throws.
        return fetch.Verifier;
    }

    /// <summary>
    /// Tri-state fetch: a successful response that explicitly says the PIN is
    /// not set is <see cref="ServicePinFetchKind.NotSet"/>, distinct from a
    /// malformed/unusable verifier (<see cref="ServicePinFetchKind.Unusable"/>).
    /// Non-2xx THROWS via <see cref="DeviceApiException"/> so a transient error
    /// never looks like "not set".
    /// </summary>
    public async Task<ServicePinFetch> FetchAsync(CancellationToken cancellationToken = default)
    {
        var credential = await _credentialService.GetOrCreateAsync(cancellationToken);
        // The signed body must stay the empty string sent below, or the signature would not match
        // the request.
        var signed = _signer.Sign(credential.DeviceKey, HttpMethod.Post, ServicePinPath, body: string.Empty);

        using var request = new HttpRequestMessage(HttpMethod.Post, ServicePinPath)
        {
            Content = new StringContent(string.Empty)
        };
        request.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
        request.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
        request.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
        request.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // Read before the status check so the thrown exception carries the server's error body.
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new DeviceApiException((int)response.StatusCode, body);
        }

        return Classify(body);
    }

    /// <summary>Classify a successful 200 body by well-formed-verifier /
    /// explicit-not-set / unusable, WITHOUT touching the network, so the
    /// three-way decision is unit-testable. Malformed JSON is
    /// <see cref="ServicePinFetchKind.Unusable"/>.</summary>
    public static ServicePinFetch Classify(string body)
    {
        try
        {
            // A usable verifier wins first; only otherwise is the body checked for an explicit
            // not-set answer.
            if (ParseVerifier(body) is { } verifier)
            {
                return new ServicePinFetch(ServicePinFetchKind.Verifier, verifier);
            }

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Not set needs ok to be literally false and reason exactly "not_set"; ok true with a
            // bad verifier stays unusable.
            bool explicitlyNotSet = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("ok", out var ok)
                && ok.ValueKind == JsonValueKind.False
                && root.TryGetProperty("reason", out var reason)
                && reason.ValueKind == JsonValueKind.String
                && reason.GetString() == "not_set";
            return new ServicePinFetch(
                explicitlyNotSet ? ServicePinFetchKind.NotSet : ServicePinFetchKind.Unusable,
                null);
        }
        catch (JsonException)
        {
            // Also covers an empty body, since parsing it throws.
            return new ServicePinFetch(ServicePinFetchKind.Unusable, null);
        }
    }

    // Throws JsonException on malformed JSON. Returns null when the verifier
    // fields are absent/empty (unusable).
    public static ServicePinVerifier? ParseVerifier(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
        {
            return null;
        }

        if (!root.TryGetProperty("verifier", out var v) || v.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A field whose value is not a string counts as absent.
        static string? S(JsonElement o, string n) =>
            o.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        // Missing iterations, or a value that does not fit an int such as a quoted number, becomes
        // 0.
        int it = v.TryGetProperty("iterations", out var i) && i.TryGetInt32(out int n) ? n : 0;

        // Absent fields become empty strings so IsUsable alone decides whether the verifier is
        // kept.
        var verifier = new ServicePinVerifier(S(v, "algo") ?? "", it, S(v, "salt") ?? "", S(v, "hash") ?? "");
        return verifier.IsUsable ? verifier : null;
    }
}

/// <summary>The three ways the CydaTro API can answer a Service PIN fetch, so
/// a malformed response is NOT confused with "not set".</summary>
public enum ServicePinFetchKind
{
    /// <summary>200 carrying a well-formed, usable store verifier.</summary>
    Verifier,
    /// <summary>200 that explicitly says <c>not_set</c>.</summary>
    NotSet,
    /// <summary>Malformed/absent verifier.</summary>
    Unusable
}

/// <summary>Classified Service PIN fetch outcome: well-formed verifier,
/// explicit not-set, or unusable/missing.</summary>
public sealed record ServicePinFetch(ServicePinFetchKind Kind, ServicePinVerifier? Verifier);
