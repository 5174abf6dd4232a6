/*
 * Runs one AI style request for a session capture and records the outcome, reusing earlier work
 * instead of repeating it. An instance-wide semaphore lets one run proceed at a time. RunAsync
 * hashes the source, resolves the capture identity and looks for a prior record with the same
 * index and source hash. It then returns that record, reuses its job, or saves a new "requested"
 * record before calling the API. A successful result is validated and written once, beside the
 * retained source, into a file named by its hash, with the caller's check and the capture check
 * repeated after the long steps.
 */
using System.Security.Cryptography;
using CydaTro.Infrastructure.Networking;
namespace CydaTro.Infrastructure.Storage;
public sealed class NativeAiRecovery(NativeSessionStore sessions, INativeAiJobApi api)
{
private readonly NativeSessionStore sessions = sessions; private readonly INativeAiJobApi api = api; private readonly SemaphoreSlim flight = new(1, 1);
public async Task<NativeAiRecord> RunAsync(NativeSessionToken token,int index,string source,string style,Func<Task> verify,CancellationToken ct){
await flight.WaitAsync(ct);
try{await verify();
// The whole source is read into memory, and its hash identifies the capture before retention.
var bytes=await File.ReadAllBytesAsync(source,ct);var sourceSha=Hash(bytes);
var capture=await sessions.AiCaptureIdentityAsync(token,index,source,sourceSha,ct);
// Re-runs the caller's check and confirms that the capture ID, sequence and source hash are still
// the retained ones.
async Task VerifyRetained(){await verify();await sessions.VerifyAiCaptureAsync(token,index,capture.captureId,capture.sequence,sourceSha,ct);}
var existing=await sessions.AiRecordsAsync(token,ct,false);
// A prior record must match the index and source hash, and also the capture ID unless it was saved
// with an empty one.
var prior=existing.FirstOrDefault(r=>r.CaptureIndex==index&&r.SourceSha256==sourceSha&&(r.CaptureId==capture.captureId||r.CaptureId.Length==0));
// A match saved without a capture ID forces the empty identity, so the request and later saves
// stay consistent with that record.
if(prior!=null&&prior.CaptureId.Length==0)capture=("",0);
if(prior != null && prior.StyleId != style) throw new InvalidOperationException("ai_style_changed");
// With no capture identity and no match, any record for this index from the wider lookup means the
// source changed; a failed record is returned without being saved.
if (capture.captureId.Length == 0 && prior == null && (await sessions.AiRecordsAsync(token, ct, true)).Any(r => r.CaptureIndex == index)) return new(index, style, sourceSha, null, "failed", "source_changed", null, null, "", 0);
// Failed or uncertain outcomes are final: they are returned unchanged and no new request is sent.
if(prior?.State is "failed" or "uncertain"){ return prior; }
var retained=await sessions.RetainAiSourceAsync(token,index,source,style,ct,capture.captureId,capture.sequence);
// A succeeded record is returned only if its result file still hashes to the stored value;
// otherwise ai_result_unreadable is thrown rather than re-requesting.
if(prior?.State=="succeeded"&&prior.ResultPath is not null&&prior.ResultSha256 is not null){
 if(File.Exists(prior.ResultPath)&&Hash(await File.ReadAllBytesAsync(prior.ResultPath,ct))==prior.ResultSha256){await VerifyRetained();return prior;}else throw new IOException("ai_result_unreadable");}
// The request hash is taken from the retained copy, not from the original source file.
var retainedBytes=await File.ReadAllBytesAsync(retained,ct);var sha=Hash(retainedBytes);
// Reuse one job (same idempotency key) across transparent retries.
var current=prior??await sessions.SaveAiAsync(token,new(index,style,sha,null,"requested",null,null,null,capture.captureId,capture.sequence),ct);
// Network errors, and timeouts not caused by ct, become synthetic replies tagged "offline" or
// "timeout" instead of propagating.
NativeAiJobReply reply;
try{
 // Once the fallback was accepted the request carries no image bytes.
 bool reuse=await sessions.AiFallbackAcceptedAsync(token,ct);reply=await api.RequestAsync(new(token.SessionId,token.CreditId,index,sha,style,reuse?null:retainedBytes,null,capture.captureId.Length==0?null:capture.captureId,capture.sequence),ct);
}catch(HttpRequestException){reply=new(0,current.JobId,null,"offline",true,null,null,0,0,null);
}catch(OperationCanceledException) when (!ct.IsCancellationRequested){reply=new(0,current.JobId,null,"timeout",true,null,null,0,0,null);
}
// Caller cancellation still ends the run here, even when the request path swallowed a timeout.
ct.ThrowIfCancellationRequested();
await VerifyRetained();
// Once a job ID is known, the server must return the same one; a different ID aborts without
// saving.
if(current.JobId!=null&&reply.JobId!=null&&current.JobId!=reply.JobId) throw new InvalidOperationException("ai_job_changed");
if(reply.Succeeded&&reply.ResultBytes!=null&&reply.ResultSha256!=null){
 // The result hash must be exactly 64 hex characters, and the result may be at most 20 MiB
 // (20971520 bytes).
 if(reply.ResultSha256.Length!=64||reply.ResultSha256.Any(c=>!Uri.IsHexDigit(c))||reply.ResultBytes.Length>20971520)throw new IOException("ai_result_invalid");
 if(Hash(reply.ResultBytes)!=reply.ResultSha256.ToLowerInvariant()) throw new IOException("ai_result_hash_mismatch");
 // Only JPEG and PNG results are accepted, and the file extension follows the content type.
 var ext=reply.ResultContentType switch{"image/jpeg"=>"jpg","image/png"=>"png",_=>throw new IOException("ai_result_type")};
 var target=Path.Combine(Path.GetDirectoryName(retained)??throw new IOException(),"result-"+reply.ResultSha256+"."+ext);
 // Immutable result file; never a public ID or URL in the path.
 await ImmutableWrite(target,reply.ResultBytes,ct);
 await VerifyRetained();
 return await sessions.SaveAiAsync(token,new(index,style,sha,reply.JobId,"succeeded",null,target,reply.ResultSha256.ToLowerInvariant(),capture.captureId,capture.sequence),ct);
}
// The reply's state wins, otherwise the current state is kept; a non-retryable reply with no state
// becomes "failed", so a retryable stateless reply leaves "requested" as it was.
var state=reply.State??current.State;if(!reply.Retryable&&reply.State==null) state="failed";
return await sessions.SaveAiAsync(token,new(index,style,sha,reply.JobId??current.JobId,state,reply.Reason,null,null,capture.captureId,capture.sequence),ct);
}finally{flight.Release();}
}
/// <summary>
/// Lowercase hex; every hash comparison in this class relies on this casing.
/// </summary>
internal static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
/// <summary>
/// Writes a file once: an existing file with identical content is accepted, a different one throws
/// ai_file_conflict, and new content goes through a write-through temporary file and a no-overwrite
/// rename.
/// </summary>
public static async Task ImmutableWrite(string target,byte[] bytes,CancellationToken ct){
Directory.CreateDirectory(Path.GetDirectoryName(target)??throw new IOException());
if(File.Exists(target)){if(Hash(await File.ReadAllBytesAsync(target,ct))!=Hash(bytes)) throw new IOException("ai_file_conflict");return;}
var temp=target+"."+Guid.NewGuid().ToString("N")+".tmp";
try{await using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,FileOptions.WriteThrough)){await f.WriteAsync(bytes,ct);f.Flush(true);}File.Move(temp,target,false);}
finally{if(File.Exists(temp))File.Delete(temp);}}}
