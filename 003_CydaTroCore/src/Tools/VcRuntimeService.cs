/*
 * Installs the VC++ runtime through an injected runner and a detection callback. Both public entry
 * points first collect block reasons, from the guard or the elevation flag plus the license flag,
 * and return every reason at once. Only when there are none do they enter the shared
 * verify-and-run path. That path evaluates the runtime, downloads, checks the signer and the
 * version, runs the installer and evaluates again, so the result reflects the machine's state and
 * not just the exit code.
 */
namespace CydaTro.Core.Tools;

/// <summary>
/// Installeert de VC++-runtime. Na de installatie herevalueert
/// VcRuntimePolicy de runtime: Done alleen als die bruikbaar is. Bij een
/// herstartcode zonder bruikbare runtime volgt RestartPendingNotUsable.
/// Er wordt nooit automatisch herstart.
/// </summary>
public sealed class VcRuntimeService
{
    /// <summary>
    /// Every side effect goes through this runner: download, signature and version reads, execution
    /// and deletion.
    /// </summary>
    private readonly IVcRedistRunner runner;
    /// <summary>
    /// Called before installing and, once the installer has run, again after it, so each call must
    /// reflect the machine's current state.
    /// </summary>
    private readonly Func<VcRuntimeFacts> detect;

    public VcRuntimeService(IVcRedistRunner runner, Func<VcRuntimeFacts> detect)
    {
        this.runner = runner;
        this.detect = detect;
    }

    public async Task<VcRedistResult> InstallAsync(
        VirtualDisplayGuardFacts guard, bool licenseAccepted,
        CancellationToken ct)
    {
        // ToList copies the guard's reasons into a list that the license reason can be appended
        // to.
        var blocks = VirtualDisplayGuard.Blocks(VirtualDisplayAction.Install, guard).ToList();
        if (!licenseAccepted) blocks.Add("license_not_accepted");
        // Reasons accumulate, so a caller blocked by the guard who also lacks the license sees
        // both.
        if (blocks.Count > 0)
            return new VcRedistResult(VcRedistResultStatus.Blocked, false, blocks, "geblokkeerd");

        return await VerifyAndRunAsync(ct);
    }

    /// <summary>
    /// Dezelfde verificatie als <see cref="InstallAsync"/>, maar geblokkeerd op
    /// een expliciet rechtensignaal i.p.v. de virtual-display-guard.
    /// </summary>
    public async Task<VcRedistResult> InstallForSetupAsync(
        bool elevated, bool licenseAccepted, CancellationToken ct)
    {
        var blocks = new List<string>();
        if (!elevated) blocks.Add("not_elevated");
        if (!licenseAccepted) blocks.Add("license_not_accepted");
        if (blocks.Count > 0)
            return new VcRedistResult(VcRedistResultStatus.Blocked, false, blocks, "geblokkeerd");

        return await VerifyAndRunAsync(ct);
    }

    /// <summary>
    /// Al bruikbaar → AlreadyOk (geen download). Defecte of gedeeltelijke
    /// installatie → Blocked. Anders downloaden, handtekening en versie
    /// controleren, uitvoeren en herevalueren. Downloadfout → Failed;
    /// verificatiefout → VerificationFailed; downgrade → Blocked. Het tijdelijke
    /// bestand wordt altijd opgeruimd.
    /// </summary>
    private async Task<VcRedistResult> VerifyAndRunAsync(CancellationToken ct)
    {
        // Present returns before any download, so a runtime that is already usable is never
        // touched.
        var before = VcRuntimePolicy.Evaluate(detect());
        if (before.State == VcRuntimeState.Present)
            return new VcRedistResult(VcRedistResultStatus.AlreadyOk, false, [], before.Detail);
        // An inconsistent install is reported by its state name in lowercase, "inconsistent", and
        // nothing is run over it.
        if (before.State is VcRuntimeState.Inconsistent)
            return new VcRedistResult(
                VcRedistResultStatus.Blocked, false,
                new[] { before.State.ToString().ToLowerInvariant() },
                before.Detail);

        var path = await runner.DownloadAsync("https://aka.ms/vc14/vc_redist.x64.exe", ct);
        // A null path means no file exists, so the cleanup in the try block below is not needed
        // here.
        if (path is null)
            return new VcRedistResult(VcRedistResultStatus.Failed, false, new[] { "download_failed" }, "Download van Microsoft mislukt; niets gewijzigd.");

        // From here on a downloaded file exists, and the finally deletes it on every return,
        // including verification failures and exceptions.
        try
        {
            var sig = runner.VerifySignature(path);
            if (!sig.Valid)
                return new VcRedistResult(VcRedistResultStatus.VerificationFailed, false, new[] { "signature_invalid" }, $"Handtekening ongeldig ({sig.Error ?? "onbekend"}).");
            // Both the CN and O parts must appear, compared case-sensitively, and a missing
            // subject fails the same way as a wrong one.
            if (sig.Subject is null
                || !sig.Subject.Contains("CN=Microsoft Corporation", StringComparison.Ordinal)
                || !sig.Subject.Contains("O=Microsoft Corporation", StringComparison.Ordinal))
                return new VcRedistResult(VcRedistResultStatus.VerificationFailed, false, new[] { "wrong_signer" }, $"Onverwachte ondertekenaar '{sig.Subject}'.");

            var version = runner.FileVersion(path);
            // A null version counts as too old.
            if (version is null || version < VcRedistPrerequisite.MinimumVersion)
                return new VcRedistResult(VcRedistResultStatus.VerificationFailed, false, new[] { "version_too_old" }, $"Download is versie {version?.ToString() ?? "onbekend"}; vereist {VcRedistPrerequisite.MinimumVersion}.");
            var installed = before.Installed;
            // The download is compared with the version found before installing, so installed
            // 14.40 with download 14.38 returns Blocked without running anything.
            if (installed is not null && version < installed)
                return new VcRedistResult(VcRedistResultStatus.Blocked, false, new[] { "would_downgrade" }, $"Geïnstalleerd {installed} is nieuwer dan download {version}; niets gewijzigd.");

            var exitCode = runner.Run(path, VcRedistPrerequisite.Arguments);
            // Re-detection decides success, so exit code 0 with a runtime that is still not
            // Present falls to the last arm and becomes Failed with "exit_0".
            var after = VcRuntimePolicy.Evaluate(detect());
            var result = exitCode switch
            {
                // 1638: al een nieuwere Redistributable aanwezig; telt als
                // succes zolang de runtime bruikbaar is.
                0 or 1638 when after.State == VcRuntimeState.Present => new VcRedistResult(VcRedistResultStatus.Done, false, [], after.Detail),
                // 3010/1641: herstart gemeld; nooit automatisch herstarten.
                3010 or 1641 when after.State == VcRuntimeState.Present => new VcRedistResult(VcRedistResultStatus.Done, true, [], after.Detail + " Windows meldt: herstart nodig. Herstart zelf op een rustig moment."),
                3010 or 1641 => new VcRedistResult(VcRedistResultStatus.RestartPendingNotUsable, true, ["restart_required", "runtime_not_yet_usable"], after.Detail + " Windows meldt: herstart nodig; runtime nog niet bruikbaar. Herstart zelf op een rustig moment; TORRINIA herstart nooit automatisch."),
                1602 => new VcRedistResult(VcRedistResultStatus.Failed, false, new[] { "cancelled" }, "Installatie geannuleerd."),
                _ => new VcRedistResult(VcRedistResultStatus.Failed, false, new[] { $"exit_{exitCode}" }, $"Installatie gaf code {exitCode}; {after.Detail}"),
            };
            return result;
        }
        finally
        {
            runner.Delete(path);
        }
    }
}
