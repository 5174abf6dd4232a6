namespace CydaTro.Hardware.Identity;

/// <summary>Privacy-minimal machine identity.</summary>
public sealed record HardwareIdentity(
    string ComputerName,
    string? MachineGuidHash,
    string? PrimaryMacAddress,
    IReadOnlyList<string> MacAddresses,
    string FingerprintSha256);
