/*
 * Sends signed HTTP requests to a local bridge service on the given port to discover and install
 * printers, and returns the response body or null. Each request carries the stored bridge token, a
 * timestamp, a random nonce and a signature that LocalBridgeSecurity computes over method, path,
 * timestamp, nonce and body.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CydaTro.Core.Bridge;
using CydaTro.Infrastructure.Security;

namespace CydaTro.App;

internal static class PrivilegedPrinterClient
{
    /// <summary>
    /// One client is shared by all calls, with a 90 second timeout per request.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(90)
    };

    public static Task<string?> DiscoverAsync(int port, CancellationToken cancellationToken)
        => SendAsync(port, "/bridge/printer/discover", "GET", string.Empty, cancellationToken);

    public static Task<string?> InstallAsync(int port, string uri, string label, CancellationToken cancellationToken)
        => SendAsync(port, "/bridge/printer/install", "POST", JsonSerializer.Serialize(new { uri, label }), cancellationToken);

    /// <summary>
    /// A non-success status or an exception from any step, including timeout and cancellation,
    /// yields null, so callers cannot tell failures apart.
    /// </summary>
    private static async Task<string?> SendAsync(int port, string path, string method, string body, CancellationToken cancellationToken)
    {
        try
        {
            var token = BridgeTokenStore.LoadOrCreate();
            // The signing key is the SHA-256 of the token's UTF-8 bytes, not the token itself. The
            // nonce is 16 random bytes as 32 lowercase hex characters, and the timestamp is in
            // Unix seconds.
            var key = SHA256.HashData(Encoding.UTF8.GetBytes(token));
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var signature = LocalBridgeSecurity.Sign(key, LocalBridgeSecurity.CanonicalString(
                method,
                path,
                timestamp,
                nonce,
                body));
            using var request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{port}{path}");
            // GET carries no body but still signs the empty string that DiscoverAsync passes.
            if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            request.Headers.TryAddWithoutValidation("X-Bridge-Token", token);
            request.Headers.TryAddWithoutValidation("X-Bridge-Signature", signature);
            request.Headers.TryAddWithoutValidation("X-Bridge-Timestamp", timestamp);
            request.Headers.TryAddWithoutValidation("X-Bridge-Nonce", nonce);
            using var response = await Client.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadAsStringAsync(cancellationToken)
                : null;
        }
        catch
        {
            return null;
        }
    }
}
