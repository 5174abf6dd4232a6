using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaTro.Core.Tools;

/// <summary>
/// Detectie van leverancier-/partnersoftware: alleen detectie, geen verbinding, geen drukknop.
/// Zoekt op DisplayName-patroon in de opgegeven lijst van geïnstalleerde programma's.
/// </summary>
public static class ExternalToolDetector
{
    /// <param name="installed">
    /// DisplayName/DisplayVersion-paren; null levert een niet-gemeten status op.
    /// </param>
    public static IReadOnlyList<ToolStatus> Detect(IReadOnlyCollection<(string name, string? version)>? installed)
    {
        var list = installed;
        // The relay tool never consults the installed list. It is Unsupported even when that list
        // is null.
        var usbRelayDef = ToolCatalog.Get(ToolCatalog.UsbRelayManagerExternal);
        return
        [
            Find(ToolCatalog.CashInterface2, ["CASH-Interface2", "CASH Interface2", "CashInterface2"], ref list),
            Find(ToolCatalog.BreezeHub, ["Breeze Hub"], ref list),
            // Vendor unverified: nooit claimen dat software aanwezig is zonder bewijs.
            new ToolStatus
            {
                Id = usbRelayDef.Id, State = ToolState.Unsupported, Source = usbRelayDef.Source,
                Detail = "extern pakket niet geïdentificeerd; ingebouwde relaistest gebruiken",
            },
        ];
    }

    private static ToolStatus Find(string id, string[] needles, ref IReadOnlyCollection<(string name, string? version)>? installed)
    {
        var definition = ToolCatalog.Get(id);
        // Null means nothing was measured (Unknown). That differs from Disabled, which means
        // measured and not found.
        if (installed == null)
            return ToolCatalog.Unmeasured(id);

        // The match is a case-insensitive substring test, so "Breeze Hub Pro" matches "Breeze
        // Hub". The first installed entry matching any needle wins. With no match, hit is the
        // default tuple and hit.name is null.
        var hit = installed.FirstOrDefault(p =>
            needles.Any(n => p.name.Contains(n, StringComparison.OrdinalIgnoreCase)));
        return new ToolStatus
        {
            Id = id,
            State = hit.name != null ? ToolState.Ok : ToolState.Disabled,
            Version = hit.version,
            Source = definition.Source,
            RequiresAdmin = definition.RequiresAdmin,
            License = definition.License,
            Detail = hit.name != null ? $"gevonden: {hit.name} (alleen detectie)" : "niet gevonden in geïnstalleerde programma's",
        };
    }
}
