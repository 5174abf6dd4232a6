/*
 * Fetches a release manifest, checks it, then downloads, verifies and unpacks an update package to
 * return the path of the installer inside it. ReadReleaseAsync and PrepareAsync both call
 * Validate, so every release they handle has passed the version, URL, hash and size rules before
 * it is used. PrepareAsync writes into a directory it creates itself and deletes that directory on
 * any failure. Every stream copy goes through CopyBoundedAsync, which throws once a declared limit
 * is exceeded.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CydaTro.Core.Runtime;

public sealed record OperatorUpdateRelease([property:JsonPropertyName("version")]string Version,[property:JsonPropertyName("url")]string Url,[property:JsonPropertyName("sizeBytes")]long SizeBytes,[property:JsonPropertyName("sha256")]string Sha256,[property:JsonPropertyName("installerSha256")]string InstallerSha256,[property:JsonPropertyName("installerBytes")]long InstallerBytes);

public static class ServiceUpdatePackage
{
 public static Uri ManifestUri{get;}=new("http"+"s://app.kiosk-vendor.example/website/downloads/windows/operator-update.json");
 public const long MaxPackageBytes=943_718_400;
 public const long MaxExtractedBytes=1_887_436_800;
 /// <summary>
 /// The version is checked twice: the regex keeps it to digits and dots, because it is built into
 /// the download path and the installer file name. The range check then caps the parts at 255, 255
 /// and 65535. For example, "1.2.10" requires the path
 /// "/downloads/windows/cydatro-windows-1.2.10.zip". Both hashes must be 64 lowercase hex
 /// characters.
 /// </summary>
 public static void Validate(OperatorUpdateRelease release){static bool Hash(string? value)=>value!=null&&Regex.IsMatch(value,"^[a-f0-9]{64}$");if(!Regex.IsMatch(release.Version??"","^\\d{1,3}\\.\\d{1,3}\\.\\d{1,5}$")||!Version.TryParse(release.Version,out var version)||version.Major>255||version.Minor>255||version.Build>65_535)throw new InvalidDataException("invalid_version");if(!Uri.TryCreate(release.Url,UriKind.Absolute,out var uri)||uri.Scheme!="http"+"s"||uri.Host!="kiosk-vendor.example"||!uri.IsDefaultPort||uri.UserInfo.Length>0||uri.Query.Length>0||uri.Fragment.Length>0||uri.AbsolutePath!="/downloads/windows/cydatro-windows-"+release.Version+".zip")throw new InvalidDataException("invalid_download_url");if(!Hash(release.Sha256)||!Hash(release.InstallerSha256)||release.SizeBytes<=0||release.SizeBytes>MaxPackageBytes||release.InstallerBytes<=0||release.InstallerBytes>MaxPackageBytes)throw new InvalidDataException("invalid_package_proof");}
 /// <summary>
 /// Throws if the installed version does not parse. Otherwise the comparison is numeric per part,
 /// so "1.2.10" is newer than "1.2.9".
 /// </summary>
 public static bool IsNewer(OperatorUpdateRelease release,string? installed){Validate(release);if(!Version.TryParse(installed,out var current))throw new InvalidDataException("installed_version_unknown");return Version.Parse(release.Version)>current;}
 public static async Task<OperatorUpdateRelease> ReadReleaseAsync(HttpClient http,CancellationToken ct){
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);
  deadline.CancelAfter(TimeSpan.FromSeconds(20));
  ct=deadline.Token;
  // A new GUID query on each call keeps a cached manifest from being reused.
  var uri=new UriBuilder(ManifestUri){Query=$"check={Guid.NewGuid():N}"}.Uri;
  using var request=new HttpRequestMessage(HttpMethod.Get,uri);
  request.Headers.CacheControl=new CacheControlHeaderValue{NoCache=true,NoStore=true};
  using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
  response.EnsureSuccessStatusCode();
  // HttpClient sets RequestUri to the final address after following redirects, so any redirect
  // fails this equality check.
  if(response.RequestMessage?.RequestUri!=uri)throw new InvalidDataException("manifest_redirect");
  await using var input=await response.Content.ReadAsStreamAsync(ct);
  using var output=new MemoryStream();
  // A manifest larger than 16,384 bytes throws "download_too_large" before it is parsed.
  await CopyBoundedAsync(input,output,16_384,null,ct);
  var release=JsonSerializer.Deserialize<OperatorUpdateRelease>(output.ToArray())??throw new InvalidDataException("missing_release");
  Validate(release);
  return release;
 }
 /// <summary>
 /// The directory must not already exist. A bare catch deletes it recursively on any failure and
 /// rethrows; an IOException during that delete is ignored. The steps run in order: download, size
 /// check, hash check, extraction, then the installer hash check. The caller's progress callback is
 /// only given download progress.
 /// </summary>
 public static async Task<string> PrepareAsync(HttpClient http,OperatorUpdateRelease release,string directory,Action<int>? progress,CancellationToken ct){
  Validate(release);
  if(Directory.Exists(directory))throw new IOException("update_directory_exists");
  Directory.CreateDirectory(directory);
  try{
   var zipPath=Path.Combine(directory,"package.zip");
   using(var response=await http.GetAsync(release.Url,HttpCompletionOption.ResponseHeadersRead,ct)){
    response.EnsureSuccessStatusCode();
    if(response.RequestMessage?.RequestUri?.AbsoluteUri!=release.Url)throw new InvalidDataException("download_redirect");
    // A missing Content-Length skips this check, but the byte count returned by the copy is still
    // compared afterwards.
    if(response.Content.Headers.ContentLength is{} length&&length!=release.SizeBytes)throw new InvalidDataException("package_size_mismatch");
    await using(var input=await response.Content.ReadAsStreamAsync(ct))await using(var output=File.Create(zipPath))if(await CopyBoundedAsync(input,output,release.SizeBytes,progress,ct)!=release.SizeBytes)throw new InvalidDataException("package_size_mismatch");
   }
   // The hash is computed by reading the saved file back from disk.
   if(!await MatchesAsync(zipPath,release.Sha256,release.SizeBytes,ct))throw new InvalidDataException("package_hash_mismatch");
   var target=Path.Combine(directory,"files");Directory.CreateDirectory(target);
   using(var zip=ZipFile.OpenRead(zipPath)){
    // Names are compared case-insensitively, so "A.txt" and "a.txt" count as a duplicate. total
    // sums the declared uncompressed sizes.
    var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
    if(zip.Entries.Count>128)throw new InvalidDataException("too_many_entries");
    foreach(var entry in zip.Entries){
     ct.ThrowIfCancellationRequested();
     // Trimming the trailing slash first means a directory entry "docs/" yields the single part
     // "docs".
     var name=entry.FullName;var parts=name.TrimEnd('/').Split('/');
     // Rejects empty names, backslashes, colons, leading slashes, and empty, ".", ".." or dot- or
     // space-ended segments ("a//b" has an empty one). It also rejects repeated names and entries
     // whose Unix mode in the high 16 attribute bits is the symlink type 0xA000.
     if(string.IsNullOrWhiteSpace(name)||name.Contains('\\')||name.Contains(':')||name.StartsWith('/')||parts.Any(s=>s is""or"."or".."||s.EndsWith('.')||s.EndsWith(' '))||!names.Add(name.TrimEnd('/'))||((entry.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("unsafe_archive_path");
     // checked makes an overflowing sum throw. The limit is twice MaxPackageBytes.
     total=checked(total+entry.Length);if(total>MaxExtractedBytes)throw new InvalidDataException("archive_too_large");
     var destination=Path.Combine(target,Path.Combine(parts));
     if(name.EndsWith('/'))Directory.CreateDirectory(destination);
     else{
      Directory.CreateDirectory(Path.GetDirectoryName(destination)??target);
      // CreateNew throws if the file already exists.
      await using var input=entry.Open();await using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None);
      if(await CopyBoundedAsync(input,output,entry.Length,null,ct)!=entry.Length)throw new InvalidDataException("entry_size_mismatch");
     }
    }
   }
   // For version "1.2.10" this is files/extra/CydaTro-Online-Edition-1.2.10-x64.msi.
   var setup=Path.Combine(target,"extra","CydaTro-Online-Edition-"+release.Version+"-x64.msi");
   if(!await MatchesAsync(setup,release.InstallerSha256,release.InstallerBytes,ct))throw new InvalidDataException("setup_hash_mismatch");
   File.Delete(zipPath);return setup;
  }catch{try{Directory.Delete(directory,true);}catch(IOException){}throw;}
 }
 /// <summary>
 /// Returns false without hashing when the file is missing or its length differs. The comparison
 /// ignores case because ToHexString produces uppercase while Validate requires lowercase.
 /// </summary>
 public static async Task<bool> MatchesAsync(string path,string hash,long bytes,CancellationToken ct){
  if(!File.Exists(path)||new FileInfo(path).Length!=bytes)return false;
  await using var stream=File.OpenRead(path);
  return Convert.ToHexString(await SHA256.HashDataAsync(stream,ct)).Equals(hash,StringComparison.OrdinalIgnoreCase);
 }
 /// <summary>
 /// Returns the number of bytes copied; callers compare it with the expected size to catch short
 /// streams.
 /// </summary>
 static async Task<long> CopyBoundedAsync(Stream input,Stream output,long max,Action<int>? progress,CancellationToken ct){
  var buffer=new byte[81_920];long total=0;int previous=-1;
  for(int read;(read=await input.ReadAsync(buffer,ct))!=0;)
  {total+=read;if(total>max)throw new InvalidDataException("download_too_large");await output.WriteAsync(buffer.AsMemory(0,read),ct);var progress_value=(int)(total*100/Math.Max(1,max));if(progress_value!=previous){progress?.Invoke(progress_value);previous=progress_value;}}
  return total;
 }
}
