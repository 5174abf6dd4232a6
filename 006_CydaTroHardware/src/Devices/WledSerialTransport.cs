using CydaTro.Core.Lighting;

namespace CydaTro.Hardware.Devices;

/// <summary>Retired transport: every call fails and points to the owner-bound serial session.</summary>
public sealed class WledSerialTransport(string comPort, int timeoutMs = 1500) : IWledTransport
{
    /// <summary>
    /// The message names the port and deadline so the failing caller can be traced.
    /// </summary>
    private InvalidOperationException Retired()
        => new($"Use owner-bound WledSerialSession ({comPort}, deadline {timeoutMs}ms).");

    /// <summary>
    /// Faults the returned task rather than throwing here, so the error surfaces where it is
    /// awaited.
    /// </summary>
    public Task<string> GetAsync(string path, CancellationToken ct)
        => Task.FromException<string>(Retired());

    public Task<bool> PostStateAsync(string json, CancellationToken ct)
        => Task.FromException<bool>(Retired());
}
