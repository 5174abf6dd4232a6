namespace CydaTro.Core.Lighting;

/// <summary>GATT characteristic properties (the Bluetooth property bits).</summary>
[Flags]
public enum BleCharProps
{
    WriteNoResponse = 0x04,
    Write = 0x08,
    Notify = 0x10,
    Indicate = 0x20,
}

/// <summary>Outcome of one GATT write.</summary>
public enum BleWriteStatus { Ok, Unreachable }

/// <summary>The Bluetooth stack's link to paired lamps.</summary>
public interface IBleGattLink : IAsyncDisposable
{
    /// <summary>Raised when the device connection drops.</summary>
    event Action Disconnected;

    /// <summary>The characteristic of the device's service, or null when it is missing or not allowed.</summary>
    Task<IBleCharacteristic?> OpenAsync(string deviceId, Guid service, Guid characteristic, CancellationToken ct);
}

/// <summary>One opened GATT characteristic.</summary>
public interface IBleCharacteristic
{
    BleCharProps Properties { get; }

    /// <summary>Enables notify/indicate; disposing the result ends it. Null when it cannot be enabled.</summary>
    Task<IAsyncDisposable?> SubscribeAsync(Action<byte[]> onValue, CancellationToken ct);

    Task<BleWriteStatus> WriteAsync(byte[] data, bool withResponse, CancellationToken ct);
}
