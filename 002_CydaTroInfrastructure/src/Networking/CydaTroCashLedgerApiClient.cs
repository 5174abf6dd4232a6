/*
 * Pushes cash-ledger entries to a server and turns its reply into receipts. BuildBody serialises
 * each item's entry into a snake_case payload next to its precomputed hash and booth sequence
 * number. SendAsync signs that exact string with a device key fetched on each call, posts it with
 * four signing headers, and throws DeviceApiException on any non-success status. ParseReceipts
 * maps the reply's receipt array and drops entries lacking an id or status.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CydaTro.Core.CashBook;
using CydaTro.Infrastructure.Security;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// HTTP transport for the cash-ledger push: the signed booth cash-ledger API.
/// Each item carries its payload together with the CashLedgerPayload hash the
/// booth computed for it. The request is signed with the device envelope over
/// the exact body bytes.
/// </summary>
public sealed class CydaTroCashLedgerApiClient : ICashLedgerTransport
{
    /// <summary>
    /// The relative path is both the request target and an input to the signature, so changing it
    /// changes what the signer covers.
    /// </summary>
    public const string Path = "/api/public/booth/device/cash-ledger";

    /// <summary>
    /// Web defaults give case-insensitive property matching when reading receipts; the payload's
    /// dictionary keys are written exactly as given.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    /// <summary>
    /// Invoked on every send rather than once here, so a key that changes between batches is picked
    /// up by the next push.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _deviceKey;
    private readonly DeviceRequestSigner _signer;

    public CydaTroCashLedgerApiClient(
        HttpClient http,
        Func<CancellationToken, Task<string>> deviceKey,
        DeviceRequestSigner signer)
    {
        _http = http;
        _deviceKey = deviceKey;
        _signer = signer;
        // A caller-supplied base address wins; without one, the relative Path would have nothing
        // to resolve against.
        if (_http.BaseAddress is null)
        {
            _http.BaseAddress = new Uri("https://app.kiosk-vendor.example");
        }
        // HttpClient rejects Timeout changes after it has sent its first request, so this
        // constructor must run before the client is used elsewhere.
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>Exposed so the body a receipt is produced for is testable.</summary>
    public static string BuildBody(IReadOnlyList<CashSyncItem> items) => JsonSerializer.Serialize(new
    {
        items = items
            .Select(i => (i.Seq, i.Entry))
            .Select(x => new
            {
                payload = new Dictionary<string, object?>
                {
                    ["id"] = x.Entry.Id.ToLowerInvariant(),
                    ["idempotency_key"] = x.Entry.IdempotencyKey,
                    ["kind"] = x.Entry.Kind.ToString(),
                    ["amount_minor"] = x.Entry.AmountMinor,
                    ["currency"] = x.Entry.Currency,
                    ["booth_ref"] = x.Entry.BoothId,
                    ["event_id"] = x.Entry.EventId,
                    ["operator_id"] = x.Entry.OperatorId,
                    ["operator_source"] = "booth_local_service",
                    ["reason"] = x.Entry.Reason,
                    ["corrects_entry_id"] = x.Entry.CorrectsEntryId?.ToLowerInvariant(),
                    ["created_utc"] = CashLedgerPayload.CreatedUtcText(x.Entry),
                },
                payload_sha256 = CashLedgerPayload.Sha256(x.Entry),
                booth_seq = x.Seq,
            }),
    }, Json);

    /// <summary>
    /// Returns one receipt per item that reached the server. A transport
    /// failure or non-2xx response throws, so the caller can retry the whole
    /// batch later.
    /// </summary>
    public async Task<IReadOnlyList<CashReceipt>> SendAsync(
        IReadOnlyList<CashSyncItem> items,
        CancellationToken ct)
    {
        // The body is built once and reused for both signing and content, so the bytes the
        // signature covers are the bytes sent.
        var body = BuildBody(items);
        var signed = _signer.Sign(
            await _deviceKey(ct),
            HttpMethod.Post,
            Path,
            body);
        using var req = new HttpRequestMessage(HttpMethod.Post, Path);
        // TryAddWithoutValidation adds the signed values verbatim, skipping header format checks.
        req.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
        req.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
        req.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
        req.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);
        req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");

        using var res = await _http.SendAsync(req, ct);
        // The response text is read before the status check so a failure's server message travels
        // inside the exception.
        var text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            // Throwing instead of returning a partial list leaves the whole batch unacknowledged
            // for the caller.
            throw new DeviceApiException((int)res.StatusCode, text);
        }
        return ParseReceipts(text);
    }

    /// <summary>Exposed so the response parsing the push loop acts on is testable.</summary>
    public static IReadOnlyList<CashReceipt> ParseReceipts(string body)
    {
        // Invalid JSON throws JsonException; a literal null or a missing receipts field yields an
        // empty list. For example, three receipts where one has no status give two CashReceipt
        // values.
        var parsed = JsonSerializer.Deserialize<Response>(body, Json);
        return parsed?.Receipts?
            .Where(r => r.Id is not null && r.Status is not null)
            .Select(r => new CashReceipt(
                r.Id!,
                r.Status!,
                r.Reason,
                r.SignedEffectMinor,
                r.ExpectedAfterMinor,
                r.PayloadSha256,
                r.IdempotencyKey,
                r.BoothSeq,
                r.BoothRef))
            .ToList()
            ?? (IReadOnlyList<CashReceipt>)[];
    }

    /// <summary>
    /// Only the receipts field is bound; any other top-level response fields are ignored.
    /// </summary>
    private sealed record Response(
        [property: System.Text.Json.Serialization.JsonPropertyName("receipts")] List<ReceiptDto>? Receipts);

    /// <summary>
    /// Every field is nullable so partial receipts still deserialise; only Id and Status are
    /// required later by the filter in ParseReceipts.
    /// </summary>
    private sealed record ReceiptDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string? Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("status")] string? Status,
        [property: System.Text.Json.Serialization.JsonPropertyName("reason")] string? Reason,
        [property: System.Text.Json.Serialization.JsonPropertyName("signed_effect_minor")] long? SignedEffectMinor,
        [property: System.Text.Json.Serialization.JsonPropertyName("expected_after_minor")] long? ExpectedAfterMinor,
        [property: System.Text.Json.Serialization.JsonPropertyName("payload_sha256")] string? PayloadSha256,
        [property: System.Text.Json.Serialization.JsonPropertyName("idempotency_key")] string? IdempotencyKey,
        [property: System.Text.Json.Serialization.JsonPropertyName("booth_seq")] long? BoothSeq,
        [property: System.Text.Json.Serialization.JsonPropertyName("booth_ref")] string? BoothRef);
}
