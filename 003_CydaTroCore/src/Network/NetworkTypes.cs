namespace CydaTro.Core.Network;

/// <summary>Beveiliging van een WiFi-netwerk, zoals TORRINIA die kan verbinden.</summary>
public enum WifiSecurity
{
    Unsupported,
    Open,
    Wpa2Personal,
    Wpa3Personal,
    Enterprise,
}

/// <summary>Uitkomst van de internetpeiling (DNS, NCSI, cloud).</summary>
public enum InternetState
{
    Unknown,
    NotConnected,
    DnsFailed,
    Unreachable,
    CaptivePortal,
    CloudUnreachable,
    Reachable,
    /// <summary>The hardware probe's name for Unreachable.</summary>
    Blocked = Unreachable,
}

/// <summary>Eén WiFi-netwerk uit de scan, per interface.</summary>
public sealed record WifiNetworkInfo(
    Guid InterfaceId,
    string InterfaceName,
    string Ssid,
    string? Security,
    WifiSecurity Kind,
    int SignalQuality,
    bool IsKnown,
    bool HasSavedProfile,
    string? ProfileName,
    bool Connectable = true);

/// <summary>Read-only peiling van adapters en internet.</summary>
public interface INetworkProbe
{
    IReadOnlyList<AdapterInfo> Adapters();

    Task<InternetState> InternetAsync(CancellationToken cancellationToken);
}
