/*
 * Records which physical device a configured serial port was first bound to and finds that
 * device's current port again. GetOrBind keeps one binding per owner and port as a JSON file in a
 * directory: it creates the binding from the single device on the port the first time and reloads
 * it afterwards. Resolve maps a binding back to exactly one present device, by instance id alone
 * when the id is unique and by port plus instance id otherwise.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace CydaTro.Core.Serial;

public sealed record SerialDeviceIdentity(string Port, string InstanceId, bool UniqueId);

public sealed record SerialDeviceBinding(string Owner, string ConfiguredPort, string InstanceId, bool UniqueId)
{
    public string Evidence => UniqueId ? "windows_unique_instance" : "port_bound_no_unique_serial";

    public string Resolve(IReadOnlyList<SerialDeviceIdentity> devices)
    {
        // A unique binding follows the device to any port, so a unique binding for instance X
        // resolves to COM7 once the device shows up there; a non-unique one matches only on its
        // original port and instance id.
        var matches = devices.Where(d => UniqueId
            ? d.UniqueId && string.Equals(d.InstanceId, InstanceId, StringComparison.OrdinalIgnoreCase)
            : string.Equals(d.Port, ConfiguredPort, StringComparison.OrdinalIgnoreCase)
              && string.Equals(d.InstanceId, InstanceId, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Zero or several matches throw, so a caller gets a port only for a single match.
        if (matches.Length != 1)
            throw new IOException(matches.Length == 0 ? "serial_bound_device_missing" : "serial_bound_device_ambiguous");
        return matches[0].Port;
    }
}

public sealed class SerialDeviceBindingStore
{
    public SerialDeviceBindingStore(string directory) => _directory = directory;

    public SerialDeviceBinding GetOrBind(string owner, string port,
        IReadOnlyList<SerialDeviceIdentity> devices)
    {
        // Gate is static, so bindings are read or created one at a time across all store instances
        // in the process.
        lock (Gate)
        {
            Directory.CreateDirectory(_directory);
            // The file name is the SHA-256 hex of owner and upper-cased port, so "com3" and "COM3"
            // share a file, while owner stays case-sensitive.
            var name = Convert.ToHexString(SHA256.HashData(
                    Encoding.UTF8.GetBytes(owner + "|" + port.ToUpperInvariant()))) + ".json";
            var file = Path.Combine(_directory, name);
            if (File.Exists(file))
            {
                var stored = JsonSerializer.Deserialize<SerialDeviceBinding>(
                    File.ReadAllText(file)) ?? throw new IOException("serial_binding_corrupt");
                if (stored.Owner != owner || !stored.ConfiguredPort.Equals(port,
                    StringComparison.OrdinalIgnoreCase))
                    throw new IOException("serial_binding_owner_changed");
                // The stored binding must still resolve to a present device; only the exception
                // matters, and the returned port is discarded.
                stored.Resolve(devices);
                return stored;
            }
            var matches = devices.Where(d => d.Port.Equals(port,
                StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length != 1) throw new IOException("serial_initial_device_missing_or_ambiguous");
            var selected = matches[0];
            var binding = new SerialDeviceBinding(owner, port, selected.InstanceId,
                selected.UniqueId && !string.IsNullOrWhiteSpace(selected.InstanceId));
            binding.Resolve(devices);
            // The JSON is written to a temporary file, flushed to disk, and then moved to the
            // final name.
            var temp = file + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, binding); stream.Flush(true);
            }
            File.Move(temp, file);
            return binding;
        }
    }
    private readonly string _directory;
    private static readonly object Gate = new();
}
