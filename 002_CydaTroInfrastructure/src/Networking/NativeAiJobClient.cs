/*
 * Sends one signed AI job request for a capture and turns the HTTP reply into a NativeAiJobReply.
 * RequestAsync serializes the request once, signs that exact body with the device key, posts it,
 * and hands the status and body text to Parse whatever the status code. Parse and Str are static,
 * so a reply can be decoded without a client.
 */
namespace CydaTro.Infrastructure.Networking;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CydaTro.Infrastructure.Security;

public sealed class NativeAiJobClient : INativeAiJobApi
{
    public const string Path = "/api/public/booth/device/ai-job";
    private HttpClient http; private Func<CancellationToken, Task<string>> deviceKey;
    private DeviceRequestSigner signer;
    public NativeAiJobClient(HttpClient http, Func<CancellationToken, Task<string>> deviceKey, DeviceRequestSigner signer) { this.http = http; this.deviceKey = deviceKey; this.signer = signer; }
    public async Task<NativeAiJobReply> RequestAsync(NativeAiJobRequest r, CancellationToken ct)
    {
        // One 45-second deadline, linked to the caller's token, covers the key fetch, the send and
        // the body read together.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(45));
        // The signed string is the one sent, so the body must not be re-serialized after signing.
        // A null Source is written as source_b64 null.
        var body=JsonSerializer.Serialize(new{session_id=r.SessionId,credit_id=r.CreditId,capture_index=r.CaptureIndex,source_sha256=r.SourceSha256,capture_id=r.CaptureId,capture_round=r.CaptureRound,style_id=r.StyleId,capture_upload_key=r.CaptureUploadKey,
            source_b64=r.Source is null?null:Convert.ToBase64String(r.Source)});
        var key=await deviceKey(deadline.Token); var sig=signer.Sign(key,HttpMethod.Post,Path,body);
        // If the HttpClient has no BaseAddress, a fixed fallback host is used.
        using var req=new HttpRequestMessage(HttpMethod.Post,new Uri(http.BaseAddress??new("https://app.device-portal.example"),Path));
        req.Headers.TryAddWithoutValidation("x-torrinia-device",sig.DeviceKey); req.Headers.TryAddWithoutValidation("x-torrinia-timestamp",sig.Timestamp);
        req.Headers.TryAddWithoutValidation("x-torrinia-nonce",sig.Nonce); req.Headers.TryAddWithoutValidation("x-torrinia-signature",sig.Signature);
        req.Content = new StringContent(body,Encoding.UTF8,"application/json");
        // Non-success statuses are not thrown; Parse gets them so the server's reason and
        // retryable flag still reach the caller.
        using var res=await http.SendAsync(req,deadline.Token); var status=(int)res.StatusCode; var s=await res.Content.ReadAsStringAsync(deadline.Token); return Parse(status,s);
    }
    public static NativeAiJobReply Parse(int status,string text)
    {
        int I(JsonElement i,string o){return i.ValueKind==JsonValueKind.Object&&i.TryGetProperty(o,out var p)&&p.ValueKind==JsonValueKind.Number?p.GetInt32():0;}
        // A body that is not JSON gives reason "invalid_reply", retryable only for 5xx or 429. For
        // example, 503 gives true and 400 gives false.
        JsonElement root; try{root=JsonDocument.Parse(text).RootElement;}catch(JsonException){return new(status,null,null,"invalid_reply",status>=500||status==429,null,null,0,0,null);}
        // Only a literal JSON true counts; a missing flag, or "true" as a string, gives false.
        var retryable=root.TryGetProperty("retryable",out var f)&&f.ValueKind==JsonValueKind.True;
        var result=root.TryGetProperty("result",out var resultValue)?resultValue:default;
        // Invalid base64 yields null bytes instead of an exception.
        byte[]? bytes=null; var encoded=Str(result,"data_b64"); if(encoded!=null){try{bytes=Convert.FromBase64String(encoded);}catch(FormatException){bytes=null;}}
        return new NativeAiJobReply(status,Str(root,"job_id"),Str(root,"state"),Str(root,"reason"),retryable,Str(result,"sha256"),Str(result,"content_type"),I(result,"width"),I(result,"height"),bytes);
    }
    /// <summary>
    /// Returns null unless e is an object whose property k is a JSON string.
    /// </summary>
    internal static string? Str(JsonElement e,string k){return e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(k,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;}
}
