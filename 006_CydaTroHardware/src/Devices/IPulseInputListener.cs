/*
 * Contract for a disposable input listener that connects with a config (reporting success as a
 * bool), raises InputObserved per event, and exposes its connection state, last error text and
 * last event time in milliseconds.
 */
using System;
using System.Net.Sockets;
using CydaTro.Core.Hardware;

namespace CydaTro.Hardware.Devices;

public interface IPulseInputListener : IDisposable
{
    event EventHandler<LocalInputEvent>? InputObserved;
    bool Connected { get; }
    string LastError { get; }
    long? LastEventAtMs { get; }
    bool Connect(LocalInputConfig config);
    void Disconnect();
}
