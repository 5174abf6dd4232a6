/*
 * Runs one update step per call from the watchdog service: it reads a pending update record from a
 * JSON file, checks it through UpdateInstallPolicy, and then reports a final status, waits, or
 * downloads the installer and starts a silent msiexec run. The pending file is the only state kept
 * between calls; Store, Load and Clear manage it, and Done deletes it whenever a final status is
 * returned. Once msiexec has started, the record gets a StartedAt time, so later calls skip the
 * download and only check how long the install has been running. Before anything is installed, the
 * download is capped in size, hashed with SHA-256 and checked with WinVerifyTrust plus a subject
 * name match.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Watchdog;

// Watchdog-kant van de in-app updater. Draait in het watchdog-proces, zodat
// msiexec vanuit de service gestart wordt.
//
// Beurt: neem een aangenomen update over uit private/pending-update.json,
// download naar private\Updates\CydaTro-<versie>.msi, verifieer
// grootte/SHA-256/Authenticode/onderwerp, en start msiexec pas als het
// updatebeleid dat toestaat.
internal sealed class UpdateInstaller
{
    private static string PendingPath => Path.Combine(
        RecoveryPaths.PrivateDirectory, "pending-update.json");

    private static string DownloadDir => Path.Combine(
        RecoveryPaths.PrivateDirectory, "Updates");

    private const string RequiredPublisher = "TORRINIA";
    /// <summary>
    /// One client is reused for every download made by this instance.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(20) };
    private readonly Action<string> _log;

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(
        nint hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid action,
        ref WinTrustData data);

    private static readonly Guid WintrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public UpdateInstaller(Action<string> log) => _log = log;

    /// <summary>
    /// Mirrors the JSON record; StartedAt stays null until msiexec has been launched, and TickAsync
    /// uses it to tell a running install from one that still has to be downloaded.
    /// </summary>
    public sealed record Pending(
        string CommandId, string Version, string Url,
        string Sha256, long SizeBytes, DateTimeOffset ExpiresAt,
        DateTimeOffset? StartedAt = null);

    public void Store(Pending p)
        => File.WriteAllText(PendingPath, JsonSerializer.Serialize(p));

    /// <summary>
    /// Any read or parse error counts as no pending update, so TickAsync returns null and the file
    /// stays where it is.
    /// </summary>
    public Pending? Load()
    {
        try
        {
            return File.Exists(PendingPath)
                ? JsonSerializer.Deserialize<Pending>(File.ReadAllText(PendingPath))
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Delete errors are ignored; a record that survives is read again on the next tick.
    /// </summary>
    public void Clear()
    {
        try { File.Delete(PendingPath); } catch { }
    }

    /// <summary>Één beurt. Geeft ("succeeded", null), ("failed", reden) of null
    /// terug als de update nog loopt/wacht.</summary>
    public async Task<(string Status, string? Error)?> TickAsync(
        TimeSpan? appAge, bool? appBusy, bool appRunning, CancellationToken ct)
    {
        var pending = Load();
        if (pending is null) return null;

        // The stored record is checked again on every tick, and a record that fails parsing is
        // dropped with the policy's reason.
        if (!UpdateInstallPolicy.TryParse(
                pending.CommandId, pending.Version, pending.Url, pending.Sha256,
                pending.SizeBytes, pending.ExpiresAt,
                out var req, out var reason))
            return Done("failed", reason);

        // Decide gets the running watchdog version and the app state; any step other than the
        // three cases below falls through to the install path.
        var d = UpdateInstallPolicy.Decide(
            req, WatchdogRuntime.Version, DateTimeOffset.UtcNow, appAge, appBusy, appRunning);
        switch (d.Step)
        {
            case UpdateStep.Succeeded:
                return Done("succeeded", null);
            case UpdateStep.Failed:
                return Done("failed", d.Reason);
            case UpdateStep.Waiting:
                _log($"update {req.Version}: wacht ({d.Reason})");
                return null;
        }

        // msiexec is al gestart. Is die al meer dan 45 min bezig
        // (installatie + marge), dan rapporteer fout.
        if (pending.StartedAt is { } started)
            return DateTimeOffset.UtcNow - started > TimeSpan.FromMinutes(45)
                ? Done("failed", "install_did_not_complete")
                : null;

        // Download + verifieer (óók na vorige (mislukte) pogingen weer proberen)
        string msi;
        // Cancellation propagates. UpdateRejected means the file failed a check, so the record is
        // dropped. Any other exception, such as an error status from EnsureSuccessStatusCode,
        // keeps the record for a retry on the next tick.
        try { msi = await DownloadAndVerifyAsync(req, ct); }
        catch (OperationCanceledException) { throw; }
        catch (UpdateRejected ex) { return Done("failed", ex.Message); }
        catch (Exception ex)
        {
            // Tijdelijk (netwerk): alleen loggen, volgende beurt opnieuw
            _log($"update download mislukt ({ex.GetType().Name}); later opnieuw");
            return null;
        }

        // Start msiexec vanuit de service. /norestart: geen herstart van de PC.
        var logPath = Path.Combine(DownloadDir, $"install-{req.Version}.log");
        // /i installs the package, /qn hides all UI and /l*v writes a verbose log next to the
        // download. The process is not awaited, and disposing the handle leaves msiexec running.
        using var proc = Process.Start(new ProcessStartInfo("msiexec.exe",
            $"/i \"{msi}\" /qn /norestart /l*v \"{logPath}\"")
        { UseShellExecute = false, CreateNoWindow = true });
        if (proc is null) return Done("failed", "msiexec_start_failed");

        // StartedAt is written only after a successful start. Each later tick measures the
        // 45-minute window from it: started at 10:00, a tick at 10:46 reports
        // install_did_not_complete.
        Store(pending with { StartedAt = DateTimeOffset.UtcNow });
        _log($"update {req.Version}: msiexec gestart");
        return null; // nog bezig
    }

    /// <summary>
    /// Every final outcome deletes the pending record, so the same update is not tried again after
    /// success or failure.
    /// </summary>
    private (string Status, string? Error) Done(string status, string? error)
    {
        Clear();
        return (status, error);
    }

    /// <summary>
    /// Marks a permanent rejection; its message becomes the reported error.
    /// </summary>
    private sealed class UpdateRejected(string reason) : Exception(reason);

    private async Task<string> DownloadAndVerifyAsync(
        UpdateRequest req, CancellationToken ct)
    {
        Directory.CreateDirectory(DownloadDir);
        // The file name depends only on the version, so a later request for the same version
        // reuses or overwrites this file.
        var target = Path.Combine(DownloadDir, $"CydaTro-{req.Version}.msi");

        // Hergebruik een eerder geverifieerde cache
        if (!File.Exists(target) || !Matches(target, req))
        {
            // Stream naar .part, dan activeren, dan verifieren.
            var tmp = target + ".part";
            // ResponseHeadersRead lets Content-Length be checked before the body is read.
            using (var resp = await _http.GetAsync(req.Url,
                HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                // A declared length that differs is rejected at once; a missing header falls
                // through to the running count below.
                if (resp.Content.Headers.ContentLength is { } len &&
                    len != req.SizeBytes)
                    throw new UpdateRejected("size_mismatch");
                await using var src = await resp.Content.ReadAsStreamAsync(ct);
                await using var dst = File.Create(tmp);
                var buf = new byte[81920];
                long total = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    total += n;
                    // Stops as soon as the stream goes past the expected size, for example 80 MB
                    // expected and 80 MB plus one buffer received. A shorter body is caught by
                    // Matches after the move.
                    if (total > req.SizeBytes)
                        throw new UpdateRejected("size_mismatch");
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                }
            }
            // The .part file replaces any existing target. Verification comes afterwards, so a
            // failed hash deletes the new file.
            File.Move(tmp, target, overwrite: true);

            if (!Matches(target, req))
            {
                File.Delete(target);
                throw new UpdateRejected("sha256_mismatch");
            }
        }

        // Also runs for a cached file, so a cached file without a valid signature is deleted as
        // well.
        if (!AuthenticodeValid(target))
        {
            File.Delete(target);
            throw new UpdateRejected("signature_invalid");
        }
        return target;
    }

    private static bool Matches(string path, UpdateRequest req)
    {
        // Checking the length first avoids hashing a file whose size already rules it out.
        if (new FileInfo(path).Length != req.SizeBytes) return false;
        using var fs = File.OpenRead(path);
        var hash = Convert.ToHexString(SHA256.HashData(fs));
        // Convert.ToHexString returns uppercase hex, so the comparison ignores case.
        return hash.Equals(req.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static bool AuthenticodeValid(string path)
    {
        // On other systems every file counts as unsigned, so updates are always rejected there.
        if (!OperatingSystem.IsWindows()) return false;

        // Kernfunctie van de update-weigering: zónder geldige keten mag de
        // installer niet starten. (De publisher-check hieronder is alleen een
        // extra onderwerp-controle.)
        if (WinVerify(path) != 0)
            return false;

        try
        {
            // Reads the signer certificate embedded in the file; any exception here means
            // rejection.
            using var cert = new X509Certificate2(
                X509Certificate.CreateFromSignedFile(path));
            var name = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            // The required name may appear anywhere in the full subject or in the simple name,
            // compared without regard to case.
            return cert.Subject.Contains(RequiredPublisher,
                       StringComparison.OrdinalIgnoreCase)
                || name.Contains(RequiredPublisher, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /// <summary>
    /// Returns WinVerifyTrust's result. 0 means the signature and chain verified, and
    /// AuthenticodeValid treats any other value as invalid.
    /// </summary>
    private static int WinVerify(string path)
    {
        var file = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = path,
        };
        // The file info must sit in unmanaged memory because WinTrustData holds only a pointer to
        // it.
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,                // WTD_UI_NONE
                fdwRevocationChecks = 0x00000000,
                dwUnionChoice = 1,             // WTD_CHOICE_FILE
                pFile = filePtr,
                dwStateAction = 1,             // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x00000080,      // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            var result = WinVerifyTrust(
                nint.Zero, WintrustActionGenericVerifyV2, ref data);

            // The second call, with the close action, releases the state the verify call kept in
            // hWVTStateData.
            data.dwStateAction = 2; // CLOSE
            WinVerifyTrust(nint.Zero, WintrustActionGenericVerifyV2, ref data);
            return result;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the path string before the block itself
            // is freed.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }
}
