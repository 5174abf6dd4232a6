using System.Diagnostics;
using CydaTro.Core.Payments;

namespace CydaTro.Setup;

/// <summary>
/// Gedeelde stappen voor de vastgeprikte partnerinstallers (digiCamControl, CASH-Interface2):
/// HTTPS-download met groottegrens naar een eigen tijdelijke map en een stille run. De
/// SHA-256-controle doet de pin van de aanroeper.
/// </summary>
internal static class PinnedInstaller
{
    /// <summary>Probeert de bronnen op volgorde; true als één ervan precies op <paramref name="path"/> staat.</summary>
    internal static bool Download(IEnumerable<string> urls, string path, long sizeBytes, Action<string> log)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        foreach (var url in urls)
        {
            try
            {
                using var response = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)
                    .GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                if (response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps
                    || response.Content.Headers.ContentLength > sizeBytes)
                    throw new InvalidDataException("ongeldige download");
                using (var source = response.Content.ReadAsStream())
                using (var destination = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long total = 0;
                    int count;
                    while ((count = source.Read(buffer)) > 0)
                    {
                        // Never more than the pinned size reaches disk.
                        total += count;
                        if (total > sizeBytes)
                            throw new InvalidDataException("download is te groot");
                        destination.Write(buffer, 0, count);
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException)
            {
                log($"  {url}: {ex.Message}");
            }
        }
        return false;
    }

    /// <summary>
    /// Start de gecontroleerde installer stil (Inno Setup) en wacht op de exitcode. Een onbekend
    /// installerframework krijgt geen argumenten.
    /// </summary>
    internal static int Run(string path)
    {
        var kind = Ci2InstallerKindDetection.Detect(File.ReadAllBytes(path));
        var start = new ProcessStartInfo(path) { UseShellExecute = false };
        foreach (var argument in Ci2InstallerKindDetection.SilentArguments(kind))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)
                            ?? throw new InvalidOperationException(Path.GetFileName(path) + " kon niet starten.");
        process.WaitForExit();
        return process.ExitCode;
    }

    internal static void Delete(DirectoryInfo directory)
    {
        try { directory.Delete(recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
