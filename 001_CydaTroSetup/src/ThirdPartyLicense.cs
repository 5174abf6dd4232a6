/*
 * Defines fixed license details for two third-party products as static read-only records, each
 * giving product, version, vendor, license and a link.
 */
namespace CydaTro.Setup;

/// <summary>
/// NoteKey is optional and can be null, as it is for the proprietary entry, so any reader must
/// handle a missing note.
/// </summary>
internal sealed record ThirdPartyLicense(
    string Product,
    string Version,
    string Vendor,
    string License,
    string Url,
    string? NoteKey);

internal static class ThirdPartyLicenses
{
    public static readonly ThirdPartyLicense DigiCamControl = new(
        Product: "digiCamControl",
        Version: "2.1.7.0",
        Vendor: "digiCamControl (Lars Benning)",
        License: "MIT",
        Url: "https://github.com/dukus/digiCamControl",
        NoteKey: "licDccNote");

    public static readonly ThirdPartyLicense CashInterface2 = new(
        Product: "CASH-Interface2 Keystroke Edition",
        Version: "2.8.4.8",
        Vendor: "bksoft / casino-software.de",
        License: "Proprietary",
        Url: "https://www.casino-software.de/cash-interface2_e.htm",
        NoteKey: null);
}
