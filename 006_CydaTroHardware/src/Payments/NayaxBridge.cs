/*
 * Contract for a disposable payment bridge with a status, pulse events, seeding of processed key
 * strings, and async connect, disconnect and reset that return a status. Connect and reset take a
 * cancellation token. A separate enum lists its connection states, with Error distinct from
 * Disconnected.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CydaTro.Core.Payments;

namespace CydaTro.Hardware.Payments;

public interface INayaxBridge : IDisposable
{
    NayaxBridgeStatus Status { get; }
    event EventHandler<NayaxPulseEventArgs>? PulseObserved;
    void SeedProcessedKeys(IEnumerable<string> keys);
    Task<NayaxBridgeStatus> ConnectAsync(NayaxBridgeConfig config, CancellationToken ct);
    Task DisconnectAsync();
    Task<NayaxBridgeStatus> ResetAsync(CancellationToken ct);
}

public enum NayaxBridgeConnection
{
    Disconnected,
    Connecting,
    Connected,
    Error
}
