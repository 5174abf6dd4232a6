/*
 * Sets up the VC++ x64 runtime and afterwards checks the installed app's crypto. Detect and
 * Install hand off to Core types. Install builds a VcRuntimeService from a Windows redist runner
 * and the detector, then blocks on its async install, passing whether the process is an
 * administrator and whether the license was accepted. ProbeInstalledPayload takes the install
 * folder from HKLM and runs the app with a self-test argument that points at a JSON report in the
 * temp folder. It then turns the exit code and the report into a ProbeResult.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text.Json;
using CydaTro.Core.Tools;
using CydaTro.Core.Tools.Windows;
using Microsoft.Win32;

namespace CydaTro.Setup;

/// <summary>
/// De Microsoft VC++ x64-runtime die libsodium (NSec) nodig heeft: detectie en installatie via
/// Core's <see cref="VcRuntimeService"/>, en na de MSI een Ed25519-zelftest van de geïnstalleerde app.
/// </summary>
internal static class SetupCryptoRuntime
{
    const string SelfTestArg = "--crypto-selftest=";
    /// <summary>
    /// The self-test gets one minute before it is killed.
    /// </summary>
    static readonly TimeSpan ProbeTimeout = TimeSpan.FromMinutes(1);

    internal static VcRuntimeVerdict Detect() => VcRuntimePolicy.Evaluate(WindowsVcRuntimeDetector.Detect());

    /// <summary>Downloadt, controleert en installeert de runtime; zonder toestemming Blocked.</summary>
    internal static VcRedistResult Install(bool licenseAccepted)
    {
        // The HttpClient lives only for this one blocking install call.
        using var http = new HttpClient();
        var service = new VcRuntimeService(
            new WindowsVcRedistRunner(http, new WindowsPackageFileInspector()), WindowsVcRuntimeDetector.Detect);
        return service.InstallForSetupAsync(IsElevated(), licenseAccepted, CancellationToken.None)
            .GetAwaiter().GetResult();
    }

    /// <summary>Alleen een runtime die na de run bruikbaar is, telt.</summary>
    internal static bool Usable(VcRedistResult result) =>
        result.Status is VcRedistResultStatus.AlreadyOk or VcRedistResultStatus.Done;

    /// <summary>
    /// Start <c>CydaTro.App.exe --crypto-selftest=&lt;json&gt;</c> uit de installatiemap (exit 0 en
    /// Ok in het rapport is geslaagd). Het rapport blijft staan als bewijs.
    /// </summary>
    internal static ProbeResult ProbeInstalledPayload()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TORRINIA Tech\CydaTro");
        // A missing key, a non-string value or a blank folder ends the probe without an evidence
        // path.
        if (key?.GetValue("InstallFolder") is not string folder || string.IsNullOrWhiteSpace(folder))
            return new ProbeResult(false, "InstallFolder ontbreekt in het register.", null);
        var app = Path.Combine(folder, "CydaTro.App.exe");
        if (!File.Exists(app))
            return new ProbeResult(false, "CydaTro.App.exe ontbreekt: " + app, null);

        var evidence = Path.Combine(Path.GetTempPath(), "cydatro-crypto-selftest.json");
        // A report left by an earlier run is removed first, so a stale file cannot pass as this
        // run's result.
        File.Delete(evidence);
        var start = new ProcessStartInfo(app)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = folder,
        };
        start.ArgumentList.Add(SelfTestArg + evidence);
        using var process = Process.Start(start)
                            ?? throw new InvalidOperationException("CydaTro.App.exe kon niet starten.");
        if (!process.WaitForExit(ProbeTimeout))
        {
            // Kill can throw when the process has already exited. That is ignored and the timeout
            // is still reported.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            return new ProbeResult(false, $"Crypto-zelftest reageerde niet binnen {ProbeTimeout.TotalSeconds:0} s.", null);
        }
        if (!File.Exists(evidence))
            return new ProbeResult(false, $"Crypto-zelftest schreef geen rapport (exit {process.ExitCode}).", null);

        // A malformed report throws JsonException, which is not caught here.
        using var report = JsonDocument.Parse(File.ReadAllText(evidence));
        var root = report.RootElement;
        string? Text(string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // Success needs both exit code 0 and a JSON true in Ok. For example, exit 0 with Ok false
        // fails, and so does Ok true with exit 1.
        var ok = process.ExitCode == 0
                 && root.TryGetProperty("Ok", out var okValue) && okValue.ValueKind == JsonValueKind.True;
        var detail = ok
            ? $"Ed25519 OK (libsodium: {Text("LibsodiumPath") ?? "?"}, vcruntime: {Text("VcRuntimePath") ?? "?"})"
            : $"Ed25519 mislukt (exit {process.ExitCode}): {Text("Error") ?? "geen foutmelding"}";
        // The report is kept and its path returned, whether the test passed or failed.
        return new ProbeResult(ok, detail, evidence);
    }

    static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    internal sealed record ProbeResult(bool Ok, string Detail, string? EvidencePath);
}
