/*
 * Internal Wi-Fi security choices: an Auto option plus open, WPA2 and WPA3 personal.
 */
namespace CydaTro.Hardware.Network;

internal enum WifiSecurityMode
{
    Auto,
    Open,
    Wpa2Personal,
    Wpa3Personal
}
