/*
 * Defines the calls a WiFi backend offers, plus an exception that records which operation failed
 * and its numeric code.
 */
namespace CydaTro.Core.Network;

public interface IWifiBackend
{
    bool AdapterPresent();

    WifiLink? Current();

    IReadOnlyList<WifiNetworkInfo> Scan();

    void Rescan();

    void Connect(WifiConnectRequest request);

    void Disconnect();

    /// <summary>
    /// A default body lets implementations leave Forget out, in which case callers get
    /// NotSupportedException.
    /// </summary>
    void Forget(string profileName)
        => throw new NotSupportedException("Vergeten wordt door deze WiFi-backend niet ondersteund.");
}

public sealed class NetworkBackendException : Exception
{
    public NetworkBackendException(string operation, uint code)
        : base($"{operation}: 0x{code:X8}")
    {
        Operation = operation;
        Code = code;
    }

    public string Operation { get; }

    public uint Code { get; }
}
