/*
 * Detects the machine-wide WebView2 Runtime from its EdgeUpdate registration and, when it is
 * absent, downloads Microsoft's bootstrapper, checks its origin, size and signer, runs it silently
 * and then reads the registration again. DetectWebView2 decides both the first check and the final
 * result. DetectAndWrite passes the detected version to the dependency matrix and saves the
 * resulting report as JSON.
 */
using System.IO;
using System.Net.Http.Headers;
using CydaTro.Core.Runtime;
using CydaTro.Core.Tools.Windows;
using Microsoft.Win32;
using System.Runtime.Versioning;
using Wf = System.Windows.Forms;

namespace CydaTro.Setup;

[SupportedOSPlatform("windows")]
static class Prerequisites
{
    // Fixed Microsoft channel identity, not a moving version. Microsoft's
    // public installer acquisition point is the bootstrapper; both views are
    // checked because machine and update decisions can differ by architecture.
    const string WebView2ClientId = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    const string WebView2RegistryPath =
        @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + WebView2ClientId;
    const string WebView2Bootstrapper = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    /// <summary>
    /// 12 × 1024 × 1024 = 12,582,912 bytes, applied both to the declared Content-Length and to the
    /// bytes actually streamed.
    /// </summary>
    const long MaxBootstrapperBytes = 12L * 1024 * 1024;
    public static string? DetectWebView2()
    {
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var client = baseKey.OpenSubKey(WebView2RegistryPath);
            if (client?.GetValue("pv") is string version && Version.TryParse(version, out var v) && v.Major > 0)
                return version;
        }

        return null;
    }

    public static async Task<string?> EnsureWebView2Async()
    {
        var existing = DetectWebView2();
        if (existing != null) return existing;

        // A new uniquely named directory on each call, so CreateNew below cannot collide with an
        // older file and cleanup removes everything at once.
        var directory = Directory.CreateTempSubdirectory("torrinia-webview2-");
        var bootstrapper = Path.Combine(directory.FullName, "MicrosoftEdgeWebview2Setup.exe");
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            using var http = new HttpClient(new HttpClientHandler { MaxAutomaticRedirections = 5 });
            // Completing on headers lets the final address and declared length be checked before
            // the body is read; the two-minute token also covers the streaming below.
            using var response = await http.GetAsync(
                WebView2Bootstrapper, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            // After redirects this is the address the file really came from, and it must be HTTPS
            // on the default port with a host under microsoft.com. A missing Content-Length
            // compares as false, which leaves the size limit to the copy loop.
            var final = response.RequestMessage?.RequestUri;
            if (final == null || final.Scheme != Uri.UriSchemeHttps || !final.IsDefaultPort
                || !final.Host.EndsWith(".microsoft.com", StringComparison.OrdinalIgnoreCase)
                || response.Content.Headers.ContentLength > MaxBootstrapperBytes)
                throw new InvalidDataException("Ongeldige WebView2-download van Microsoft.");
            await using var source = await response.Content.ReadAsStreamAsync(timeout.Token);
            await using (var destination = new FileStream(bootstrapper, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long bytes = 0;
                int count;
                // The running total is checked before each write, so after 12,550,000 bytes an
                // 81,920-byte chunk gives 12,631,920 and throws without being written.
                while ((count = await source.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    bytes += count;
                    if (bytes > MaxBootstrapperBytes)
                        throw new InvalidDataException("WebView2-download is te groot.");
                    await destination.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
                }
            }

            // The inner block has already closed the file, so the signature covers the complete
            // bytes. Both the CN and the O parts of the signer subject must name Microsoft
            // Corporation.
            var signature = new WindowsPackageFileInspector().VerifySignature(bootstrapper);
            if (!signature.Valid || signature.Subject == null
                || !signature.Subject.Contains("CN=Microsoft Corporation", StringComparison.Ordinal)
                || !signature.Subject.Contains("O=Microsoft Corporation", StringComparison.Ordinal))
                throw new InvalidDataException("WebView2-bootstrapper heeft geen geldige Microsoft-handtekening.");

            var start = new System.Diagnostics.ProcessStartInfo(bootstrapper)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            start.ArgumentList.Add("/silent");
            start.ArgumentList.Add("/install");
            using var process = System.Diagnostics.Process.Start(start)
                ?? throw new IOException("WebView2-installatie kon niet starten.");
            using var installTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            // The wait lasts ten minutes at most, and expiry throws from it; the exit code only
            // appears in the failure message.
            await process.WaitForExitAsync(installTimeout.Token);
            // Re-read the registration rather than trusting the bootstrapper's
            // exit code, whose success values are not a stable product contract.
            var installed = DetectWebView2();
            if (installed != null) return installed;
            throw new InvalidOperationException(
                $"Machinebrede WebView2 Runtime ontbreekt na installatie (exit {process.ExitCode}).");
        }
        finally
        {
            // Best effort cleanup must not hide a successful install/error result.
            try { directory.Delete(recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Only WebView2 is probed during setup; SelfContained and PrintRequired are fixed to true and
    /// the queue and hardware facts stay null.
    /// </summary>
    public static DependencyReport DetectAndWrite()
    {
        var report = DependencyMatrix.Evaluate(new DependencyFacts
        {
            WebView2Version = DetectWebView2(),
            WebView2Probed = true,
            SelfContained = true,
            PrintRequired = true,
            SelectedQueue = null,
            QueueInstalled = null,
            UvcCameraPresent = null,
            RelayBoard = null,
            PaymentAdapter = null
        }, DateTimeOffset.UtcNow, "setup");
        try
        {
            // Saving is best effort: a failure here is ignored and the report is still returned.
            // An existing dependency-status.json is overwritten.
            var dataRoot = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "CydaTro", "Data");
            Directory.CreateDirectory(dataRoot);
            File.WriteAllText(Path.Combine(dataRoot, "dependency-status.json"), report.ToJson());
        }
        catch { }
        return report;
    }
}
