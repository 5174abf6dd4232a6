/*
 * Keeps a fixed list of optional tool definitions keyed by string id and turns them into status
 * records and reports. Get finds a definition by exact id, and Unmeasured builds a
 * declared-but-unmeasured status from it. ToolRegistryReport wraps such statuses with a contract
 * number, timestamp and source. It writes them as camelCase JSON and parses that JSON back,
 * returning null on blank or malformed input. It also flattens them into a telemetry dictionary
 * with snake_case keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Core.Tools;

/// <summary>
/// Optionele experiment-/systeemonderdelen ("tooling") met hun provenance.
/// </summary>
public static class ToolCatalog
{
    /// <summary>
    /// These values must match the ids written as literals in All character for character, because
    /// Get compares with case-sensitive string equality.
    /// </summary>
    public const string VirtualDisplay = "virtual_display";
    public const string CashInterface2 = "cash_interface2";
    public const string BreezeHub = "breeze_hub";
    public const string UsbRelayManagerExternal = "usb_relay_manager_external";
    public const string OpenRgb = "openrgb";

    /// <summary>
    /// Get returns the first entry whose id matches, so a duplicate id added later in this list
    /// would never be found.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> All =
    [
        new("virtual_display", "Virtueel scherm voor beheer op afstand", "bundled",
            true, "MIT", false, true,
            "Virtuele Windows-monitor (VirtualDrivers/Virtual-Display-Driver). Levert alleen een monitor, geen verbinding op afstand; nooit nodig voor camera, printer of betaling."),
        new("cash_interface2", "CASH-Interface2 (casino-software.de)", "external",
            false, null, false, false,
            "Externe software van de fabrikant. Alleen detectie; koppeling via de bestaande betaaladapter, nooit een toetsdruk als betaalbewijs."),
        new("breeze_hub", "Breeze Hub", "external",
            false, null, false, false,
            "Externe Breeze-software. Alleen detectie; geen bewezen CydaTro-koppeling en geen printfallback."),
        new("usb_relay_manager_external", "USB Relay Manager (Blitz Testapp)", "external",
            false, null, false, false,
            "Leverancier niet geïdentificeerd; niet meegeleverd. Gebruik de ingebouwde relaistest in het servicemenu."),
        new("openrgb", "OpenRGB 1.0 (LED-aansturing via SDK)", "bundled",
            false, "GPL-2.0-only", false, true,
            "Optioneel, vastgepind portable pakket; SDK-server alleen op 127.0.0.1:6742. Geen kerneldrivers (geen WinRing0/PawnIO); USB/HID-controllers per model onbekend tot getest."),
    ];

    /// <summary>
    /// The lookup is a linear, case-sensitive search, and an unknown id throws instead of returning
    /// null. For example, Get("OpenRGB") throws because only "openrgb" is listed.
    /// </summary>
    public static ToolDefinition Get(string id) =>
        All.FirstOrDefault(t => t.Id == id)
        ?? throw new ArgumentException($"unknown tool '{id}'", nameof(id));

    /// <summary>Standaard-status: gedeclareerd, niet gemeten.</summary>
    public static ToolStatus Unmeasured(string id)
    {
        // An unknown id therefore throws here as well, before any status is built.
        var definition = Get(id);
        // Version and Detail stay at their defaults, and State Unknown marks that nothing was
        // measured.
        return new ToolStatus
        {
            Id = definition.Id, State = ToolState.Unknown, Source = definition.Source,
            RequiresAdmin = definition.RequiresAdmin, License = definition.License, Enabled = false,
        };
    }
}

/// <summary>
/// Momentopname van de tooling-registry: contract-schema "v1" met vast getoonde velden.
/// </summary>
public sealed record ToolRegistryReport
{
    public const int CurrentContract = 1;

    /// <summary>camelCase zoals de rest van het repo-JSON.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// These initializers also act as fallbacks when parsed JSON omits a field: Contract becomes 1,
    /// Source "unknown" and Tools empty. AtUtc keeps the default DateTimeOffset.
    /// </summary>
    public int Contract { get; init; } = CurrentContract;
    public DateTimeOffset AtUtc { get; init; }
    public string Source { get; init; } = "unknown";
    public IReadOnlyList<ToolStatus> Tools { get; init; } = Array.Empty<ToolStatus>();

    /// <summary>
    /// The Web defaults write camelCase names, so AtUtc is serialized as "atUtc".
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static ToolRegistryReport? TryParse(string json)
    {
        // Empty or whitespace-only input returns null without calling the deserializer.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // The JSON literal null also deserializes to a null report.
            return JsonSerializer.Deserialize<ToolRegistryReport>(json, Json);
        }
        catch (JsonException)
        {
            return null; // malformed JSON wordt nooit als geldige registry beschouwd
        }
    }

    /// <summary>Telemetrie-payload (<c>tool_registry_snapshot</c>): per tool alle velden.</summary>
    public Dictionary<string, object?> ToTelemetry() => new()
    {
        ["contract"] = Contract,
        ["at"] = AtUtc.ToString("O"),
        ["source"] = Source,
        ["items"] = Tools.Select(t => new Dictionary<string, object?>
        {
            ["id"] = t.Id, ["state"] = t.State.ToString(), ["version"] = t.Version,
            ["source"] = t.Source, ["requires_admin"] = t.RequiresAdmin, ["license"] = t.License,
            ["last_error"] = t.LastError, ["enabled"] = t.Enabled,
            ["restart_required"] = t.RestartRequired, ["detail"] = t.Detail,
        }).ToArray(),
    };
}
