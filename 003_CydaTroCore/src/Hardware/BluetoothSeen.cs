namespace CydaTro.Core.Hardware;

/// <summary>One OS-visible Bluetooth device; <see cref="LowEnergy"/> only marks candidates for the BLE selector —
/// the command path must still verify GATT services/characteristics and the command frame before any write.</summary>
public sealed record BluetoothSeen(string Id, string Name, bool Paired, bool LowEnergy);
