/*
 * Maps port names to owner strings for the whole process, so each port has one owner at a time;
 * port names are compared without case, owners exactly.
 */
namespace CydaTro.Core.Serial;

/// <summary>Process-wide owner lock for a serial port. One owner, one reader.</summary>
public static class SerialPortRegistry
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, string> Owners =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool TryClaim(string port, string owner, out string currentOwner)
    {
        lock (Gate)
        {
            // A port that is already held stays with its holder, even when the same owner claims
            // it again, and the holder is reported through currentOwner.
            if (Owners.TryGetValue(port, out var existing))
            {
                currentOwner = existing;
                return false;
            }
            Owners[port] = owner;
            currentOwner = owner;
            return true;
        }
    }

    public static void Release(string port, string owner)
    {
        lock (Gate)
        {
            // A release by anyone but the current owner is ignored.
            if (Owners.TryGetValue(port, out var existing) && existing == owner)
                Owners.Remove(port);
        }
    }

    public static string? OwnerOf(string port)
    {
        lock (Gate) return Owners.TryGetValue(port, out var owner) ? owner : null;
    }

    /// <summary>Test seam only.</summary>
    public static void ResetForTests()
    {
        lock (Gate) Owners.Clear();
    }
}

public sealed class SerialPortConflictException : InvalidOperationException
{
    public SerialPortConflictException(string port, string owner)
        : base($"serial_port_in_use:{port}:{owner}") { Port = port; Owner = owner; }

    public string Port { get; }
    public string Owner { get; }
}
