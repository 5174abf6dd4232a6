using System.Net.Http;
using CydaTro.Core.Bridge;

namespace CydaTro.Infrastructure.Networking;

// Bewijst dat er op de loopback echt de lokale boothbrug luistert. Het bestaan
// van het brug-token zegt alléén dat de boothbrug zou moeten draaien, niet dat
// hij dat daadwerkelijk doet. Eén verzoek met een korte deadline; alles wat hierbij
// faalt telt als 'niet online'.
public static class LocalBridgeStatusProbe
{
    public static async Task<bool> ReadAsync(HttpClient client, int port, string token, CancellationToken ct)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 2 s limit is linked to the caller's token, so whichever fires first cancels the
        // probe.
        deadline.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            // The same invariant "O" string goes into both the canonical string and the header, so
            // the two match exactly.
            string timestamp = DateTimeOffset.UtcNow
                .ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            // 16 random bytes become 32 lowercase hex characters, fresh for every call.
            string nonce = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            // The empty string stands for the missing GET body in the canonical string.
            string signature = LocalBridgeSecurity.Sign(
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)),
                LocalBridgeSecurity.CanonicalString("GET", "/bridge/status", timestamp, nonce, string.Empty));
            using HttpRequestMessage request = new(HttpMethod.Get, $"http://127.0.0.1:{port}/bridge/status");
            request.Headers.TryAddWithoutValidation("X-Bridge-Token", token);
            request.Headers.TryAddWithoutValidation("X-Bridge-Signature", signature);
            request.Headers.TryAddWithoutValidation("X-Bridge-Timestamp", timestamp);
            request.Headers.TryAddWithoutValidation("X-Bridge-Nonce", nonce);
            using HttpResponseMessage response =
                await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if (!response.IsSuccessStatusCode) return false;
            using Stream stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            using System.Text.Json.JsonDocument doc =
                await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: deadline.Token);
            // A value such as "ok": 1 or "ok": "true" returns false; only the JSON literal true
            // counts.
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("ok", out System.Text.Json.JsonElement ok) &&
                   ok.ValueKind == System.Text.Json.JsonValueKind.True;
        }
        catch
        {
            // This covers the deadline, the caller's cancellation, connection errors and invalid
            // JSON, so the probe returns false instead of throwing.
            return false;
        }
    }
}
