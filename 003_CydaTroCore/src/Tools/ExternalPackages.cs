/*
 * Describes external and optional packages as plain data: an immutable record with one row's
 * string fields, and a static class holding a fixed list of such rows. Blocker is the only
 * nullable field. The list is built once and exposed read-only.
 * ExternalDeviceTelemetry.ToTelemetry places it under "packaging" in its snapshot. Nothing here
 * installs, detects, downloads or activates anything, because every field is a descriptive string.
 */
namespace CydaTro.Core.Tools;

/// <summary>
/// Status van een externe/optionele pakketregel in de packagingmatrix. Niets hier wordt
/// tijdens installatie of verificatie gedownload; dat gebeurt uitsluitend na operatoractivatie.
/// </summary>
public sealed record ExternalPackageStatus(
    string Id,
    string Label,
    string Install,
    string Detect,
    string Activate,
    string License,
    string Pin,
    string Runtime,
    string Adapter,
    string PhysicalTest,
    string? Blocker);

/// <summary>
/// De eerlijke pakketmatrix: welke externe/optionele regels bestaan, hoe ze eventueel worden
/// geïnstalleerd, en wat de licentie-/PIN-/fysieke-bewijsstatus is. Deze matrix is data; de echte
/// downloadadapters blijven uitgeschakeld tot operatoractivatie.
/// </summary>
public static class ExternalPackages
{
    /// <summary>
    /// The auto-property initializer runs once, when the class is first used, so every read returns
    /// the same instance holding eight rows in this fixed order. Each row's PhysicalTest is
    /// "not_performed". Blocker is null for openrgb and vdd and set for the other six. Nothing
    /// checks that Id values are unique, so a repeated Id would simply become a second row. Record
    /// equality compares all eleven fields by value.
    /// </summary>
    public static IReadOnlyList<ExternalPackageStatus> Matrix { get; } =
    [
        new ExternalPackageStatus(
            Id: "openrgb", Label: "OpenRGB",
            Install: "opt-in staged (-IncludeOpenRGB)", Detect: "loopback SDK probe",
            Activate: "Beheer LED-editor", License: "GPLv2 + bronaanbod", Pin: "zip+per-file SHA-256",
            Runtime: "VC++ 14.44+", Adapter: "SDK v6 adapter", PhysicalTest: "not_performed",
            Blocker: null),
        new ExternalPackageStatus(
            Id: "vdd", Label: "Virtual Display Driver",
            Install: "opt-in staged (-IncludeVDD)", Detect: "driver node record",
            Activate: "PIN + consent + UAC", License: "upstream licentie", Pin: "pins.json hash+signature",
            Runtime: "n.v.t.", Adapter: "VirtualDisplay", PhysicalTest: "not_performed", Blocker: null),
        new ExternalPackageStatus(
            Id: "wled_serial", Label: "WLED USB-serieel",
            Install: "geen installatie", Detect: "{v:true} info",
            Activate: "Beheer LED-editor", License: "n.v.t.", Pin: "n.v.t.", Runtime: "n.v.t.",
            Adapter: "persistente port-owner + state-echo", PhysicalTest: "not_performed",
            Blocker: "Zonder serieel antwoord (firmware) geen controllerbewijs."),
        new ExternalPackageStatus(
            Id: "ble_gatt", Label: "Bluetooth LE lamp",
            Install: "geen installatie", Detect: "WinRT DeviceWatcher (servicemenu)",
            Activate: "Beheer LED-editor, custom frame", License: "n.v.t.", Pin: "n.v.t.",
            Runtime: "Windows 10 1809+", Adapter: "GATT custom-frame adapter", PhysicalTest: "not_performed",
            Blocker: "Geen bewezen modelprofielen; alleen expliciet geconfigureerd frame."),
        new ExternalPackageStatus(
            Id: "numato_relay", Label: "Numato 8-kanaals USB-relais",
            Install: "geen installatie (CDC)", Detect: "ver / id get",
            Activate: "Beheer LED-editor", License: "n.v.t.", Pin: "n.v.t.", Runtime: "n.v.t.",
            Adapter: "relay on/off/read + read-back", PhysicalTest: "not_performed",
            Blocker: "LEO CR8 en andere relais niet ondersteund."),
        new ExternalPackageStatus(
            Id: "cash_interface2", Label: "CASH-Interface2",
            Install: "geen installatie", Detect: "CASH_READSETTINGS firmware",
            Activate: "operatoractivatie + gereedheid", License: "n.v.t.", Pin: "n.v.t.", Runtime: "n.v.t.",
            Adapter: "CI2 protocol + watchdog + ledger", PhysicalTest: "not_performed",
            Blocker: "Krediet naar kasboek; gaststart-verbruik van contant tegoed nog niet aangesloten."),
        new ExternalPackageStatus(
            Id: "breeze_hub", Label: "Breeze Hub",
            Install: "niet aangeboden", Detect: "nee", Activate: "nee",
            License: "geen interoperabiliteitslicentie bewezen", Pin: "geen", Runtime: "n.v.t.",
            Adapter: "geen", PhysicalTest: "not_performed",
            Blocker: "Breeze-eigen print/mailcomponent; geen tweede printspooler."),
        new ExternalPackageStatus(
            Id: "blitz_testapp", Label: "Blitz Testapp",
            Install: "niet aangeboden", Detect: "nee", Activate: "nee",
            License: "leverancier onbekend", Pin: "geen", Runtime: "n.v.t.",
            Adapter: "geen", PhysicalTest: "not_performed",
            Blocker: "Geen bewezen leverancier/protocol."),
    ];
}
