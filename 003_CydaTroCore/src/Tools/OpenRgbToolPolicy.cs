/*
 * Turns one snapshot of observed OpenRGB facts into a plan: a server action plus the status record
 * for the openrgb catalog entry. A server already answering on the loopback port is judged first.
 * Only when none answers does the rule weigh the bundled package, an external install, the runtime
 * and competing LED owners. Checks run in a fixed order and the first match returns, so reordering
 * them changes which outcome and error a user sees.
 */
namespace CydaTro.Core.Tools;

/// <summary>
/// None and UseExisting launch nothing; StartBundled is returned only at the very end of Plan,
/// after every bundled-path check has passed.
/// </summary>
public enum OpenRgbServerAction { None, UseExisting, StartBundled, Refuse }

public sealed record OpenRgbPlan(OpenRgbServerAction Action, ToolStatus Status);

/// <summary>
/// Pure beslisregel (tools.md §4.2). Een bestaande OpenRGB-server gaat altijd voor; TORRINIA start hooguit
/// één eigen loopback-server; WLED actief ⇒ OpenRGB wordt niet aangestuurd. Andere RGB-apps worden gemeld.
/// </summary>
public static class OpenRgbToolPolicy
{
    public static OpenRgbPlan Plan(OpenRgbFacts f)
    {
        var def = ToolCatalog.Get("openrgb");
        // Fills the shared fields from the catalog entry and the facts' Enabled flag; Version is
        // "1.0" only for a Detected status with source "bundled", so a foreign server (source
        // "external") reports null.
        ToolStatus Status(ToolState state, string detail, string? error = null, string source = "bundled") => new()
        {
            Id = def.Id,
            State = state,
            Source = source,
            RequiresAdmin = false,
            License = def.License,
            Enabled = f.Enabled,
            Version = state == ToolState.Detected && source == "bundled" ? "1.0" : null,
            Detail = detail,
            LastError = error,
        };

        // Een protocolserver op de poort is altijd leidend — ook als TORRINIA hem zelf startte.
        if (f.SdkProtocolOnLoopback is { } proto)
        {
            // A server TORRINIA runs itself keeps source "bundled", even though it was found
            // through the port.
            string via = f.OwnServerRunning ? "bundled" : "external";
            // Protocol comes before Enabled, so an old server, for example protocol 5, is refused
            // with protocol_too_old even when the tool is switched off.
            if (proto < 6)
                return new OpenRgbPlan(OpenRgbServerAction.Refuse, Status(ToolState.Detected,
                    $"OpenRGB-server spreekt protocol {proto}; TORRINIA vereist 6 (OpenRGB 1.0).", "protocol_too_old", via));
            if (!f.Enabled)
                return new OpenRgbPlan(OpenRgbServerAction.None, Status(ToolState.Detected,
                    "OpenRGB-server actief op deze pc; TORRINIA stuurt hem niet aan (staat uit).", source: via));
            if (f.WledActive)
                return new OpenRgbPlan(OpenRgbServerAction.Refuse, Status(ToolState.Detected,
                    "WLED is de gekozen LED-aansturing; geen tweede eigenaar.", "provider_conflict", via));
            // A null or empty tool name counts as no conflict.
            if (f.ConflictingRgbTool is { Length: > 0 } clash)
                return new OpenRgbPlan(OpenRgbServerAction.Refuse, Status(ToolState.Detected,
                    $"{clash} draait en bestuurt de RGB-hardware; sluit die eerst.", "rgb_tool_conflict", via));
            // A server TORRINIA already runs needs no action. A foreign server is reused and never
            // duplicated.
            return new OpenRgbPlan(
                f.OwnServerRunning ? OpenRgbServerAction.None : OpenRgbServerAction.UseExisting,
                Status(ToolState.Detected, f.OwnServerRunning
                    ? "Meegeleverde OpenRGB-server actief (alleen 127.0.0.1)."
                    : "Bestaande OpenRGB-server van de operator wordt gebruikt; TORRINIA start geen tweede.", source: via));
        }

        // Geen protocolserver op de poort: nooit een bundel of installatie blind starten.
        if (f.BundledVerified is null && f.ExternalInstalled is null)
            return new OpenRgbPlan(OpenRgbServerAction.None, ToolCatalog.Unmeasured(def.Id) with { Enabled = f.Enabled });
        // Null and false both end here; an external install takes precedence over the bundle
        // messages, and only an explicit false reports a missing or differing pinned package.
        if (f.BundledVerified is not true)
            return new OpenRgbPlan(OpenRgbServerAction.None, f.ExternalInstalled is true
                ? Status(ToolState.Detected,
                    "OpenRGB is geïnstalleerd maar de SDK-server draait niet. Zet in OpenRGB de SDK-server aan (alleen 127.0.0.1).",
                    "sdk_server_off", "external")
                : Status(ToolState.NotInstalled,
                    f.BundledVerified == false
                        ? "Meegeleverd pakket ontbreekt of wijkt af van de vastgepinde versie."
                        : "Niet meegeleverd in deze installer."));

        if (!f.Enabled)
            return new OpenRgbPlan(OpenRgbServerAction.None,
                Status(ToolState.Available, "Meegeleverd (OpenRGB 1.0, vastgepind); staat uit."));
        // An unknown runtime (null) is treated the same as a missing one.
        if (f.VcRuntimePresent is not true)
            return new OpenRgbPlan(OpenRgbServerAction.Refuse, Status(ToolState.Available,
                "Microsoft VC++ 2015-2022 x64 runtime ontbreekt; OpenRGB kan niet starten.", "vc_runtime_missing"));
        if (f.WledActive)
            return new OpenRgbPlan(OpenRgbServerAction.Refuse, Status(ToolState.Available,
                "WLED is de gekozen LED-aansturing; OpenRGB wordt niet gestart.", "provider_conflict"));
        if (f.ConflictingRgbTool is { Length: > 0 } conflict)
            return new OpenRgbPlan(OpenRgbServerAction.Refuse, Status(ToolState.Available,
                $"{conflict} draait en bestuurt de RGB-hardware; sluit die eerst.", "rgb_tool_conflict"));
        // State Available means Ready is false here; only Detected results without LastError, such
        // as reuse of a running server, count as Ready.
        return new OpenRgbPlan(OpenRgbServerAction.StartBundled, Status(ToolState.Available,
            "Meegeleverde OpenRGB-server wordt gestart (alleen 127.0.0.1)."));
    }
}
