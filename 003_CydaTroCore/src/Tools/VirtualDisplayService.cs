/*
 * Reports and changes the state of a virtual display driver, touching only instances it has
 * recorded as its own. Status maps the platform, a runner detection and, when nothing is
 * installed, a package verification onto one ToolStatus. Execute runs the guard, verifies the
 * package unless removing, and detects current instances. It then splits them into owned and
 * external using the ownership store, and uninstalls and/or installs through the runner while
 * updating the store. Repair is an uninstall of owned instances followed by a fresh install from
 * the package directory.
 */
namespace CydaTro.Core.Tools;

/// <summary>
/// Virtual Display Driver: detectie en eigendom (Detected vs Owned). Elke
/// staatsverandering verloopt via de guard + pakket-verifier.
/// </summary>
public sealed class VirtualDisplayService(IVirtualDisplayDriverRunner runner, IPackageFileInspector files,
    string installFolder, IVirtualDisplayOwnershipStore? ownership = null)
{
    /// <summary>
    /// When no store is supplied, the service falls back to NoOwnershipStore, and whatever that
    /// store loads is the only basis for treating a detected instance as owned.
    /// </summary>
    private readonly IVirtualDisplayOwnershipStore _ownership = ownership ?? new NoOwnershipStore();

    private string PackageDir => VirtualDisplayPackage.PackageDirectory(installFolder);

    public ToolStatus Status(bool isWindows, bool isX64, bool allowedByAdmin)
    {
        var d = ToolCatalog.Get("virtual_display");
        // Unsupported platforms return before the runner is called, so Detect never runs off
        // Windows x64.
        if (!isWindows || !isX64) return S(ToolState.Unsupported, "alleen Windows x64");

        VirtualDisplayDetection det;
        try
        {
            det = runner.Detect();
        }
        catch (Exception ex)
        {
            return S(ToolState.Unknown, "detectie mislukt", error: ex.Message);
        }

        // A null Installed means detection could not decide. It is reported as Unknown with the
        // runner's error text rather than guessed.
        if (det.Installed is null) return S(ToolState.Unknown, "niet vast te stellen", error: det.Error);
        if (det.Installed.Value) return S(ToolState.Detected, "virtuele monitor geïnstalleerd", det.DriverVersion);

        // The package is verified only when no driver is installed, to tell whether an install is
        // possible (Available) or not (NotInstalled).
        var pkg = VirtualDisplayPackageVerifier.Verify(PackageDir, files);
        if (!pkg.Ok) return S(ToolState.NotInstalled, pkg.Detail);
        return S(ToolState.Available, $"niet geïnstalleerd; {pkg.Detail}");

        ToolStatus S(ToolState s, string detail, string? version = null, string? error = null) => new()
        {
            Id = d.Id, State = s, Source = d.Source, RequiresAdmin = true, License = d.License,
            Enabled = allowedByAdmin, Detail = detail, Version = version, LastError = error,
        };
    }

    /// <summary>
    /// Guard → pakket → detectie → ownership → bewerking → ownership-bijwerken.
    /// Externe VDD's en ongeverifieerde pakketten worden nooit aangeraakt; of een
    /// herstart nodig is, komt uit de driverbewerkingen terug.
    /// </summary>
    public VirtualDisplayResult Execute(VirtualDisplayAction action, VirtualDisplayGuardFacts facts)
    {
        // VcRuntimeInstall belongs to the same enum but is not a driver action, so it is refused
        // before the guard runs.
        if (action == VirtualDisplayAction.VcRuntimeInstall)
            return new VirtualDisplayResult(VirtualDisplayResultStatus.Blocked, false, ["unknown_action"],
                "geen driveractie");
        var blocks = VirtualDisplayGuard.Blocks(action, facts);
        if (blocks.Count > 0) return new VirtualDisplayResult(VirtualDisplayResultStatus.Blocked, false, blocks, "geblokkeerd");

        bool restart = false;
        PackageCheck? pkg = null;
        // Remove skips package verification, so an owned driver can still be uninstalled when the
        // package folder is missing or fails verification.
        if (action != VirtualDisplayAction.Remove)
        {
            pkg = VirtualDisplayPackageVerifier.Verify(PackageDir, files);
            if (!pkg.Ok) return new VirtualDisplayResult(VirtualDisplayResultStatus.Failed, false,
                [pkg.Verdict.ToString()], pkg.Detail);
        }

        try
        {
            var before = runner.Detect();
            // Onbekende detectie: nooit gokken.
            if (before.Installed is null)
                return new VirtualDisplayResult(VirtualDisplayResultStatus.Failed, false,
                    ["detection_unknown"], before.Error ?? "detectie onbekend; niets gewijzigd");

            var owned = _ownership.Load();
            // Ids are compared case-insensitively. Example: the store holds [A] and detection
            // finds [a, B]. Then ownedPresent is [A] and external is [B], so Remove and Repair are
            // blocked. Stored ids that are no longer present are ignored.
            var ownedPresent = owned.Intersect(before.InstanceIds, StringComparer.OrdinalIgnoreCase).ToList();
            var external = before.InstanceIds.Except(ownedPresent, StringComparer.OrdinalIgnoreCase).ToList();

            if (action is VirtualDisplayAction.Remove or VirtualDisplayAction.Repair)
            {
                if (external.Count > 0)
                    return new VirtualDisplayResult(VirtualDisplayResultStatus.Blocked, false,
                        ["external_vdd_not_owned"],
                        "Er is een virtuele monitor die niet door TORRINIA is geïnstalleerd; die blijft ongemoeid.");
                // With no owned instance present, Remove counts as already done, while Repair has
                // nothing of its own to reinstall and is blocked.
                if (ownedPresent.Count == 0)
                    return action == VirtualDisplayAction.Remove
                        ? new VirtualDisplayResult(VirtualDisplayResultStatus.Done, false,
                            Array.Empty<string>(), "geen TORRINIA-virtuele monitor aanwezig")
                        : new VirtualDisplayResult(VirtualDisplayResultStatus.Blocked, false,
                            ["nothing_owned_to_repair"], "geen TORRINIA-installatie om te herstellen");
                var u = runner.Uninstall(ownedPresent);
                restart |= u.RestartRequired;
                if (!u.Success) return new VirtualDisplayResult(VirtualDisplayResultStatus.Failed, restart,
                    ["uninstall_failed"], u.Error ?? "verwijderen mislukt");
                // The store is cleared only after a successful uninstall, so a failed uninstall
                // keeps the ids for a later attempt.
                _ownership.Save(Array.Empty<string>());
                if (action == VirtualDisplayAction.Remove)
                    return new VirtualDisplayResult(VirtualDisplayResultStatus.Done, restart,
                        Array.Empty<string>(), "virtuele monitor verwijderd");
                // Repair: daarna installeren (hieronder).
            }
            else // Install
            {
                // Install refuses whenever any instance exists, owned or not. The reason code only
                // tells an external instance apart from an existing install.
                if (before.InstanceIds.Count > 0 || before.Installed == true)
                    return new VirtualDisplayResult(VirtualDisplayResultStatus.Blocked, false,
                        [external.Count > 0 ? "external_vdd_present" : "already_installed"],
                        "Er is al een virtuele monitor aanwezig.");
            }

            // Install, and a Repair that gets this far, both install from these two files in the
            // package directory.
            var infPath = Path.Combine(PackageDir, "MttVDD.inf");
            var settingsPath = Path.Combine(PackageDir, "vdd_settings.xml");
            var inst = runner.Install(infPath, settingsPath);
            restart |= inst.RestartRequired;
            if (inst.Success)
            {
                // Eigendom uitsluitend bij zeker eigen resultaat (instance-id bekend).
                if (inst.InstanceId is { Length: > 0 } iid) _ownership.Save([iid]);
            }
            return inst.Success
                ? new VirtualDisplayResult(VirtualDisplayResultStatus.Done, restart, Array.Empty<string>(),
                    action == VirtualDisplayAction.Repair ? "virtuele monitor hersteld" : "virtuele monitor geïnstalleerd")
                : new VirtualDisplayResult(VirtualDisplayResultStatus.Failed, restart, ["install_failed"],
                    inst.Error ?? "installeren mislukt");
        }
        catch (Exception ex)
        {
            // restart keeps any restart requirement reported before the exception, such as one
            // from a completed uninstall during Repair.
            return new VirtualDisplayResult(VirtualDisplayResultStatus.Failed, restart, ["exception"], ex.Message);
        }
    }
}
