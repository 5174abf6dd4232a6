/*
 * Records carry WiFi connect requests, adapter details, the current link and a network snapshot,
 * and one rule turns raw flags into a security kind.
 */
namespace CydaTro.Core.Network;

public sealed record WifiConnectRequest(
    Guid InterfaceId,
    string Ssid,
    string ProfileName,
    string Password,
    WifiSecurity Kind,
    bool UseSavedProfile);

public static class WifiSecurityRules
{
    /// <summary>
    /// An unsecured network counts as Open only with auth 1 and cipher 0. A secured one needs auth
    /// 7 with cipher 4, or auth 9 with cipher 4 or 8. Anything else is Unsupported; secured, auth
    /// 9, cipher 8 gives Wpa3Personal.
    /// </summary>
    public static WifiSecurity Classify(bool secured, uint auth, uint cipher)
    {
        if (!secured)
        {
            return auth == 1u && cipher == 0u ? WifiSecurity.Open : WifiSecurity.Unsupported;
        }

        return auth switch
        {
            7u when cipher == 4u => WifiSecurity.Wpa2Personal,
            9u when cipher == 4u || cipher == 8u => WifiSecurity.Wpa3Personal,
            _ => WifiSecurity.Unsupported
        };
    }
}

public sealed record AdapterInfo(
    string Name,
    string Kind,
    bool Up,
    string? Ip,
    string? Gateway,
    IReadOnlyList<string> Dns,
    string? Mac);

public sealed record WifiLink(
    string Ssid,
    string State,
    string? Security,
    int SignalQuality,
    Guid InterfaceId = default,
    string? ProfileName = null);

public sealed record NetworkSnapshot(
    bool WifiAdapterPresent,
    WifiLink? Wifi,
    IReadOnlyList<AdapterInfo> Adapters,
    bool LocalNetwork,
    InternetState Internet,
    string? Problem);
