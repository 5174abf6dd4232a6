namespace CydaTro.Hardware.Network;

/// <summary>
/// One Wi-Fi network as it is shown in a list to pick from:
/// is it secured, how strong is it, can it be connected.
/// </summary>
internal sealed record WifiNetwork(
    Guid      InterfaceId,
    string    InterfaceName,
    Core.Network.WifiSecurity Kind,
    string    Ssid,
    string    ProfileName,
    string    Security,
    int       SignalQuality,
    int       SignalDbm,
    bool      Connectable,
    bool      HasProfile)
{
    /// <summary>
    /// An empty SSID marks a hidden network and shows as "(verborgen)"; the result reads like "Lab
    /// •  WPA2  •  80% (-55 dBm)".
    /// </summary>
    public override string ToString() => $"{(Ssid.Length == 0 ? "(verborgen)" : Ssid)}  •  {Security}  •  {SignalQuality}% ({SignalDbm} dBm)";
}
