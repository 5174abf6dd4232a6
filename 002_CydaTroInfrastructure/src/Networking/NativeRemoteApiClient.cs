/*
 * Posts a signed JSON command to the device remote endpoint and returns the parsed reply. A
 * caller-supplied verify step runs before signing and again after the reply is parsed.
 */
namespace CydaTro.Infrastructure.Networking; using System.Net.Http.Headers;using System.Text;using System.Text.Json;using CydaTro.Infrastructure.Security;
public sealed class NativeRemoteApiClient{public const string Path="/api/public/booth/device/remote";private HttpClient http;private Func<CancellationToken,Task<string>> credential;private Func<string,HttpMethod,string,string,SignedDeviceRequest> sign;
 public NativeRemoteApiClient(HttpClient http,Func<CancellationToken,Task<string>> credential,Func<string,HttpMethod,string,string,SignedDeviceRequest> sign){this.http=http;this.credential=credential;this.sign=sign;}
 /// <summary>
 /// Path is relative, so the HttpClient needs a BaseAddress. Non-success statuses throw. The root
 /// is cloned because the parsed document is disposed on return.
 /// </summary>
 public async Task<JsonElement> SendAsync(object body,Func<CancellationToken,Task> verify,CancellationToken ct){var raw=JsonSerializer.Serialize(body);var key=await credential(ct);await verify(ct);var s=sign(key,HttpMethod.Post,Path,raw);using var req=new HttpRequestMessage(HttpMethod.Post,Path);req.Content=new StringContent(raw,Encoding.UTF8,"application/json");req.Headers.TryAddWithoutValidation("x-torrinia-device",s.DeviceKey);req.Headers.TryAddWithoutValidation("x-torrinia-timestamp",s.Timestamp);req.Headers.TryAddWithoutValidation("x-torrinia-nonce",s.Nonce);req.Headers.TryAddWithoutValidation("x-torrinia-signature",s.Signature);using var res=await http.SendAsync(req,ct);res.EnsureSuccessStatusCode();var text=await res.Content.ReadAsStringAsync(ct);using var doc=JsonDocument.Parse(text);await verify(ct);return doc.RootElement.Clone();}}
