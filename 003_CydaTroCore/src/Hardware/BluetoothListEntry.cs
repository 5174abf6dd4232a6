namespace CydaTro.Core.Hardware;

/// <summary>One row of <c>GET bluetooth.devices</c>. <see cref="Controllable"/> is always false for a device NOT selected in
/// Beheer (docs/HARDWARE.md safety rule: never write a blind command frame); <see cref="Status"/> is the operator text.</summary>
public sealed record BluetoothListEntry(string Id, string Name, bool Paired, bool LowEnergy, bool Controllable, string Status);
