using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;

namespace CydaTro.Core.Tools;

/// <summary>
/// Vaste basis van de Visual C++ x64-runtime die het portable OpenRGB-pakket nodig heeft:
/// permalink, bronpagina, licentie, ondertekenaar en vastgeprikte SHA-256.
/// </summary>
public static class VcRedistPrerequisite
{
    /// <summary>Herleidbare, vaste bron.</summary>
    public const string PermalinkUrl = "https://aka.ms/vc14/vc_redist.x64.exe";
    public const string SourcePage = "https://learn.microsoft.com/en-us/cpp/windows/latest-supported-vc-redist?view=msvc-170";

    /// <summary>Microsoft Software License Terms van de VC++ x64-runtime.</summary>
    public const string LicenseUrl = "https://visualstudio.microsoft.com/license-terms/vs2022-cruntime/";

    public const string SignerCommonName = "CN=Microsoft Corporation";
    public const string SignerOrganization = "O=Microsoft Corporation";

    /// <summary>Minimaal vereiste runtimeversie.</summary>
    public static readonly Version MinimumVersion = new(14, 44, 0, 0);

    /// <summary>Versie/SHA-256 van de gecontroleerde bron.</summary>
    public const string InspectedVersion = "14.51.36247.0";
    /// <summary>
    /// Lowercase hex of the installer at InspectedVersion. Changing the source means updating both
    /// values together.
    /// </summary>
    public const string InspectedSha256 = "843068991daaa1f73ad9f6239bce4d0f6a07a51f18c37ea2a867e9beca71295c";

    /// <summary>
    /// The passive install shows progress without prompts, and norestart suppresses the reboot.
    /// </summary>
    public static readonly IReadOnlyList<string> Arguments = ["/install", "/passive", "/norestart"];
}

/// <summary>Feiten over de onderliggende Windows-machine; alle optioneel om deterministisch testbaar te zijn.</summary>
public sealed record VcRuntimeFacts
{
    /// <summary>
    /// Lets a plain new VcRuntimeFacts() compile without setting DllVersions. The empty dictionary
    /// then counts every DLL as missing.
    /// </summary>
    [SetsRequiredMembers]
    public VcRuntimeFacts()
    {
        DllVersions = new Dictionary<string, Version?>();
    }

    /// <summary>Alleen Windows x64 wordt ondersteund.</summary>
    public bool IsX64Os { get; init; }

    /// <summary>Geregistreerd als geïnstalleerd, of null als niet leesbaar.</summary>
    public bool? RegistryInstalled { get; init; }

    /// <summary>Versie uit de registratie, of null als die ontbreekt.</summary>
    public Version? RegistryVersion { get; init; }

    /// <summary>Bestandsversie van de DLL's uit <see cref="OpenRgbPackage.VcRuntimeDlls"/>; ontbrekende DLL's staan op null.</summary>
    public required IReadOnlyDictionary<string, Version?> DllVersions { get; init; }
}

/// <summary>Bewijsvolle toestand van de prerequisite.</summary>
public sealed record VcRuntimeVerdict(VcRuntimeState State, string Detail, Version? Installed);

/// <summary>
/// Zuivere beleidsfunctie: alle Windows- en bestandsysteemlezingen gaan via <see cref="VcRuntimeFacts"/>,
/// zodat deze evaluatie deterministisch in CI te testen is. Commando's/processen starten hier niet.
/// </summary>
public static class VcRuntimePolicy
{
    /// <param name="f">Feiten over registratie, DLL-versies en os-architectuur; evaluatie is deterministisch.</param>
    public static VcRuntimeVerdict Evaluate(VcRuntimeFacts f)
    {
        var min = VcRedistPrerequisite.MinimumVersion;

        // Architecture is checked first, so non-x64 is Unsupported even when the registry is
        // unreadable.
        if (!f.IsX64Os)
            return new VcRuntimeVerdict(VcRuntimeState.Unsupported, "Alleen Windows x64.", null);

        // An unreadable registry gives Unknown before any DLL is examined.
        if (f.RegistryInstalled is null)
            return new VcRuntimeVerdict(VcRuntimeState.Unknown, "Runtime-registratie niet leesbaar.", null);

        // A DLL absent from the dictionary counts as missing, just like one mapped to null.
        var missing = OpenRgbPackage.VcRuntimeDlls.Where(d => f.DllVersions.GetValueOrDefault(d) is null).ToList();
        // Missing only when the registry says not installed and every listed DLL is absent. Any
        // partial presence falls through to Inconsistent.
        if (f.RegistryInstalled == false && missing.Count == OpenRgbPackage.VcRuntimeDlls.Count)
            return new VcRuntimeVerdict(VcRuntimeState.Missing, "Microsoft VC++ x64-runtime is niet geïnstalleerd.", null);

        // Registratie ontbreekt terwijl DLL's voorhanden zijn, versie-informatie ontbreekt of DLL's ontbreken.
        if (f.RegistryInstalled == false || f.RegistryVersion is null || missing.Count > 0)
            return new VcRuntimeVerdict(
                VcRuntimeState.Inconsistent,
                missing.Count > 0
                    ? $"Runtime onvolledig: {string.Join(", ", missing)} ontbreekt."
                    : "Runtime-bestanden zonder geldige registratie.",
                f.RegistryVersion);

        // Version compares component-wise, so 14.40.33810.0 is TooOld against 14.44.0.0. A
        // two-part 14.44 also compares lower, because its undefined build and revision are -1.
        if (f.RegistryVersion < min)
            return new VcRuntimeVerdict(VcRuntimeState.TooOld, $"Runtime {f.RegistryVersion} is ouder dan vereist {min}.", f.RegistryVersion);

        // Extra dictionary keys are ignored. Null entries were already reported as missing above.
        var under = f.DllVersions
            .Where(kv => OpenRgbPackage.VcRuntimeDlls.Contains(kv.Key) && kv.Value is { } v && v < min)
            .Select(kv => kv.Key)
            .ToList();
        if (under.Count > 0)
            return new VcRuntimeVerdict(VcRuntimeState.Inconsistent,
                $"Runtime geregistreerd als {f.RegistryVersion}, maar {string.Join(", ", under)} is ouder dan {min}.", f.RegistryVersion);

        // Reached only with the registry set, a version at or above the minimum, and every listed
        // DLL present at or above it.
        return new VcRuntimeVerdict(VcRuntimeState.Present, $"Microsoft VC++ x64-runtime {f.RegistryVersion} aanwezig.", f.RegistryVersion);
    }
}

/// <summary>Resultaat van een VC++-installer-run.</summary>
public sealed record VcRedistResult(VcRedistResultStatus Status, bool RestartRequired, IReadOnlyList<string> Reasons, string Detail);
