/*
 * Fetches the x64 Visual C++ redistributable installer to a uniquely named file under the common
 * application data folder, then offers the steps a caller combines: a signature check through the
 * injected inspector, reading the file version, running it and deleting it. DownloadAsync returns
 * a path only when the URL, final host, status and size all pass; every failure yields null.
 */
namespace CydaTro.Core.Tools.Windows;

using System.Diagnostics;
using System.Runtime.Versioning;

/// <summary>
/// Downloadt één HTTPS-stream, size-afgetopt, naar ProgramData-temp (64 MiB);
/// signatuurcontrole via <see cref="IPackageFileInspector"/>, versie via
/// FileVersionInfo.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsVcRedistRunner(HttpClient http, IPackageFileInspector signatures) : IVcRedistRunner
{
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864; enforced both on the declared Content-Length and on the bytes
    /// actually read.
    /// </summary>
    public const long MaxBytes = 67_108_864; // 64 MiB

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CydaTro", "Elevated", "downloads");

    public async Task<string?> DownloadAsync(string url, CancellationToken ct)
    {
        // Alleen de exacte, vaste URL wordt toegelaten.
        if (!string.Equals(url, "https://aka.ms/vc14/vc_redist.x64.exe", StringComparison.Ordinal))
            return null;
        try
        {
            Directory.CreateDirectory(Folder);
            // A fresh GUID per call keeps repeated or concurrent downloads from overwriting each
            // other.
            var path = Path.Combine(Folder, $"vc_redist.x64.{Guid.NewGuid():n}.exe");
            // ResponseHeadersRead returns once headers arrive, so status, host and length are
            // checked before any body is read.
            using var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!res.IsSuccessStatusCode) return null;
            // After redirects are followed, RequestMessage.RequestUri holds the final address; a
            // missing host becomes empty and fails the check below.
            var uriHost = res.RequestMessage?.RequestUri?.Host ?? "";
            if (!(uriHost.EndsWith(".microsoft.com", StringComparison.OrdinalIgnoreCase)))
                return null; // aka.ms redirect; uitvoerend host moet Microsoft zijn
            // A response without Content-Length passes here; the read loop still caps the size.
            if (res.Content.Headers.ContentLength is { } len && len > MaxBytes) return null;
            await using var src = await res.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(path);
            var buf = new byte[81920];
            long total = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                total += n;
                // If every read fills the 81,920-byte buffer, 819 reads total 67,092,480 bytes and
                // pass, while the 820th brings 67,174,400 > MaxBytes, so the partial file is
                // closed, deleted and null returned before that chunk is written.
                if (total > MaxBytes) { dst.Close(); File.Delete(path); return null; }
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
            }
            return path;
        }
        catch { return null; }
    }

    public SignatureCheck VerifySignature(string path) => signatures.VerifySignature(path);

    public Version? FileVersion(string path)
    {
        try
        {
            // Any failure, such as a missing file, yields null rather than an exception.
            var vi = FileVersionInfo.GetVersionInfo(path);
            return new Version(vi.FileMajorPart, vi.FileMinorPart, vi.FileBuildPart, vi.FilePrivatePart);
        }
        catch { return null; }
    }

    public int Run(string path, IReadOnlyList<string> arguments)
    {
        // Without the shell, the installer starts directly, and each argument is added separately
        // so no manual quoting is needed.
        var psi = new ProcessStartInfo(path) { UseShellExecute = false };
        foreach (var a in arguments) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        if (p is null) return -1;
        // Blocks until the installer exits, with no timeout; -1 is returned only when no process
        // was started.
        p.WaitForExit();
        return p.ExitCode;
    }

    public void Delete(string path) { try { File.Delete(path); } catch { /* best effort */ } }
}
