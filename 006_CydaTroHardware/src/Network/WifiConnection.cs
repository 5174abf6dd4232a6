namespace CydaTro.Hardware.Network;

/// <summary>
/// The radio's current association.
/// </summary>
internal sealed record WifiConnection(
    Guid   InterfaceId,
    string Ssid,
    string ProfileName,
    string State,
    string Security,
    int    SignalQuality);
