/*
 * Builds a hardware identity for the current machine from its registry machine GUID and its
 * physical network adapters. GetCurrent reads the GUID once and derives both a fingerprint and a
 * versioned hash from it. The adapter list yields the sorted distinct MAC list and a primary MAC,
 * after loopback, tunnel, malformed and virtual-looking interfaces are filtered out. Off Windows,
 * or when both registry reads fail, the machine name is used in place of the GUID. No state is
 * kept between calls.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace CydaTro.Hardware.Identity;

public sealed class HardwareIdentityService
{
    public HardwareIdentity GetCurrent()
    {
        var machineName = Environment.MachineName.Trim();
        var machineGuid = ReadMachineGuid();
        var machineFingerprint = Sha256(machineGuid);
        var adapters = GetNetworkAdapters();
        // MACs arrive as uppercase hex from GetNetworkAdapters, so the ordinal sort gives a stable
        // order, and an address shared by several adapters appears once.
        var macs = adapters.Select(x => x.MacAddress).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        // Ranks adapters that are up first, then Ethernet or Wi-Fi types, then by name; the result
        // is null when no adapter passed the filters.
        var primaryMac = adapters
            .OrderByDescending(x => x.IsUp)
            .ThenByDescending(x => x.IsPreferredType)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.MacAddress)
            .FirstOrDefault();
        // The hash covers only the fixed prefix and the GUID, as in "CYDATRO-HW-V2|<guid>", so it
        // does not change when adapters change.
        var hardwareHash = Sha256(string.Join("|", "CYDATRO-HW-V2", machineGuid));

        return new HardwareIdentity(
            machineName,
            machineFingerprint,
            primaryMac,
            macs,
            hardwareHash);
    }

    private static string ReadMachineGuid()
    {
        // Non-Windows platforms skip the registry entirely and return the machine name.
        if (!OperatingSystem.IsWindows())
        {
            return Environment.MachineName;
        }

        try
        {
            // The 64-bit view is tried first; any exception or blank value falls through to the
            // 32-bit view below.
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        catch
        {
            // fallback below
        }

        try
        {
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        catch
        {
            // final fallback below
        }

        // Reached when both registry views throw or hold no usable value.
        return Environment.MachineName;
    }

    private static IReadOnlyList<AdapterInfo> GetNetworkAdapters()
    {
        var adapters = new List<AdapterInfo>();

        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            var physicalAddress = adapter.GetPhysicalAddress().GetAddressBytes();
            // Only 6-byte addresses are kept; empty or longer addresses, and the all-zero address
            // below, are dropped.
            if (physicalAddress.Length != 6)
            {
                continue;
            }

            if (physicalAddress.All(x => x == 0))
            {
                continue;
            }

            // Formats each byte as two uppercase hex digits, so bytes 0, 26, 43 begin the string
            // "00:1A:2B".
            var normalizedMac = string.Join(":", physicalAddress.Select(x => x.ToString("X2")));
            if (LooksVirtual(adapter))
            {
                continue;
            }

            adapters.Add(new AdapterInfo(
                adapter.Name,
                normalizedMac,
                adapter.OperationalStatus == OperationalStatus.Up,
                IsPreferredType(adapter.NetworkInterfaceType)));
        }

        return adapters;
    }

    private static bool IsPreferredType(NetworkInterfaceType type)
    {
        return type is NetworkInterfaceType.Ethernet
            or NetworkInterfaceType.Wireless80211
            or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.GigabitEthernet;
    }

    private static bool LooksVirtual(NetworkInterface adapter)
    {
        // Keywords match as lowercase substrings of name plus description, so an adapter named
        // "vEthernet (Default Switch)" is skipped.
        var normalized = (adapter.Name + " " + adapter.Description).ToLowerInvariant();
        var blockedKeywords = new[]
        {
            "virtual", "vmware", "hyper-v", "vethernet", "loopback", "tunnel", "tap-", "wireguard", "vpn", "bluetooth"
        };

        return blockedKeywords.Any(normalized.Contains);
    }

    /// <summary>
    /// Returns 64 lowercase hex characters of the SHA-256 digest of the UTF-8 bytes.
    /// </summary>
    private static string Sha256(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    private sealed record AdapterInfo(string Name, string MacAddress, bool IsUp, bool IsPreferredType);
}
