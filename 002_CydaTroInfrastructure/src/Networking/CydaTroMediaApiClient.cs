/*
 * Implements the upload transport over HTTP. Every request goes through SendAsync, which fetches
 * the device key and signs method, path and a body string with DeviceRequestSigner. It adds the
 * four x-torrinia headers and sends against the client's base address or the default API base. The
 * status reads for media and session throw DeviceApiException on a non-success code. Chunk and
 * session posts turn every status into a ChunkResponse through ChunkReplyAsync. JSON fields are
 * read leniently by Str, Bool and Long, which fall back to null, false and 0 when a field is
 * missing or has another type.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CydaTro.Core.Sync;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// The signed media upload API behind ResumableMediaUploader. GET media?key= reports the bytes the
/// server holds ({received, complete, receipt}); POST media carries one chunk as octet-stream with
/// its identity in x-upload-* headers; POST session queues the session metadata. A 409 carries the
/// server's own byte position in "received". Chunk requests are signed over the path with an
/// empty body; the chunk's file is bound by x-upload-sha256.
/// </summary>
public sealed class CydaTroMediaApiClient : IMediaUploadTransport
{
    public const string MediaPath = "/api/public/booth/device/media";
    public const string SessionPath = "/api/public/booth/device/session";

    /// <summary>
    /// With Web defaults, the nested session object is written with camel-cased property names,
    /// unless its type sets its own names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<string>> _deviceKey;
    private readonly DeviceRequestSigner _signer;

    public CydaTroMediaApiClient(HttpClient http, Func<CancellationToken, Task<string>> deviceKey, DeviceRequestSigner signer)
    {
        _http = http;
        _deviceKey = deviceKey;
        _signer = signer;
    }

    public async Task<RemoteUploadStatus?> StatusAsync(string key, CancellationToken ct)
    {
        // The query is appended after signing. The signature covers only method, path and an empty
        // body, so the key value is not signed.
        using var response = await SendAsync(HttpMethod.Get, MediaPath, "?key=" + Uri.EscapeDataString(key), null, "", null, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw new DeviceApiException((int)response.StatusCode, text);
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // Missing fields read as 0 received, not complete and no receipt.
        return new RemoteUploadStatus(Long(root, "received"), Bool(root, "complete"), Receipt(root));
    }

    public async Task<ChunkResponse> PostChunkAsync(MediaChunk chunk, CancellationToken ct)
    {
        var content = new ReadOnlyMemoryContent(chunk.Bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The signed body is empty even though the content carries the chunk bytes. The chunk's
        // file is tied to the request by the x-upload-sha256 header instead.
        using var response = await SendAsync(HttpMethod.Post, MediaPath, "", content, "", request =>
        {
            request.Headers.TryAddWithoutValidation("x-upload-key", chunk.Key);
            // Invariant culture keeps the number text independent of the machine's culture
            // settings.
            request.Headers.TryAddWithoutValidation("x-upload-offset", chunk.Offset.ToString(System.Globalization.CultureInfo.InvariantCulture));
            request.Headers.TryAddWithoutValidation("x-upload-total", chunk.Total.ToString(System.Globalization.CultureInfo.InvariantCulture));
            request.Headers.TryAddWithoutValidation("x-upload-role", chunk.Role);
            request.Headers.TryAddWithoutValidation("x-upload-index", chunk.Index);
            request.Headers.TryAddWithoutValidation("x-upload-sha256", chunk.Sha256);
            request.Headers.TryAddWithoutValidation("x-upload-session", chunk.SessionId);
            request.Headers.TryAddWithoutValidation("x-upload-content-type", chunk.ContentType);
            // The primary flag goes as "1" or "0". The share-code header is sent only when a code
            // is set.
            request.Headers.TryAddWithoutValidation("x-upload-primary", chunk.Primary ? "1" : "0");
            if (chunk.ShareCode is not null) request.Headers.TryAddWithoutValidation("x-upload-share-code", chunk.ShareCode);
        }, ct);
        return await ChunkReplyAsync(response, ct);
    }

    public async Task<ChunkResponse> PostSessionAsync(SessionPayload session, CancellationToken ct)
    {
        // The body is serialized once, and the same string is both sent and signed, so the
        // signature matches the bytes on the wire.
        var body = JsonSerializer.Serialize(new { session_id = session.SessionId, session }, Json);
        using var response = await SendAsync(HttpMethod.Post, SessionPath, "",
            new StringContent(body, Encoding.UTF8, "application/json"), body, null, ct);
        return await ChunkReplyAsync(response, ct);
    }

    /// <summary>What the server holds for a queued session: found, and its immutable facts.</summary>
    public async Task<RemoteSessionStatus> SessionStatusAsync(string sessionId, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, SessionPath, "?session_id=" + Uri.EscapeDataString(sessionId), null, "", null, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw new DeviceApiException((int)response.StatusCode, text);
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // A missing session_id falls back to the requested id, and missing facts fall back to an
        // empty string.
        return new RemoteSessionStatus(Str(root, "session_id") ?? sessionId, Bool(root, "found"), Str(root, "immutable_facts") ?? "");
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string query, HttpContent? content,
        string signedBody, Action<HttpRequestMessage>? headers, CancellationToken ct)
    {
        var key = await _deviceKey(ct);
        var signed = _signer.Sign(key, method, path, signedBody);
        using var request = new HttpRequestMessage(method, new Uri(_http.BaseAddress ?? new Uri(RecoveryPaths.DefaultApiBase), path + query));
        request.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
        request.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
        request.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
        request.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);
        // Caller headers are added after the signature headers and are not covered by the
        // signature.
        headers?.Invoke(request);
        request.Content = content;
        return await _http.SendAsync(request, ct);
    }

    /// <summary>Any status is returned to the uploader, which decides on 409, retries and permanence.</summary>
    private static async Task<ChunkResponse> ChunkReplyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        JsonElement root;
        // A body that is not JSON, such as an HTML error page, becomes the status with received 0
        // and error invalid_reply instead of an exception.
        try { root = JsonDocument.Parse(text).RootElement; }
        catch (JsonException) { return new ChunkResponse((int)response.StatusCode, 0, false, "invalid_reply"); }
        // Complete means the server said complete, or a success reply has ok true and no received
        // field. For example, 200 {"ok":true} is complete, but 200 {"ok":true,"received":1024} is
        // not.
        var complete = Bool(root, "complete") || (response.IsSuccessStatusCode && Bool(root, "ok") && !root.TryGetProperty("received", out _));
        return new ChunkResponse((int)response.StatusCode, Long(root, "received"), complete, Str(root, "error"), Receipt(root));
    }

    private static UploadReceipt? Receipt(JsonElement root)
    {
        // A receipt is built only when both the root and its receipt are JSON objects. Its index
        // stays null unless it is an Int32.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("receipt", out var r) || r.ValueKind != JsonValueKind.Object)
            return null;
        int? index = r.TryGetProperty("index", out var i) && i.TryGetInt32(out var n) ? n : null;
        return new UploadReceipt(Str(r, "key") ?? "", Str(r, "session_id") ?? "", Str(r, "role") ?? "", index,
            Str(r, "sha256") ?? "", Long(r, "size"), Bool(r, "share_published"), Str(r, "guard"));
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool Bool(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing, non-numeric or out-of-range field reads as 0, so 0 also covers an unknown
    /// position.
    /// </summary>
    private static long Long(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : 0;
}
