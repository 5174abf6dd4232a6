/*
 * Declares the settings for a serial pulse bridge, with defaults of COM port COM3 at 9600 baud and
 * 8 data bits, plus two records. One holds a single observed pulse and the other holds the state
 * needed to accept or reject pulses.
 */
namespace CydaTro.Core.Payments;

public enum NayaxBridgeTransport { Tty, Hid, Com }

public enum NayaxParity { None, Even, Odd, Mark, Space }

/// <summary>Serial bridge settings.</summary>
public sealed record NayaxBridgeConfig
{
    public NayaxBridgeTransport Transport { get; init; } = NayaxBridgeTransport.Com;
    public string Port { get; init; } = "COM3";
    public int BaudRate { get; init; } = 9600;
    public int DataBits { get; init; } = 8;
    public NayaxParity Parity { get; init; } = NayaxParity.None;
    /// <summary>
    /// A double, so fractional stop-bit settings such as 1.5 can be expressed.
    /// </summary>
    public double StopBits { get; init; } = 1;
    public int PulseMs { get; init; } = 200;
    public int PulseToleranceMs { get; init; } = 150;
    public int DebounceMs { get; init; } = 2000;
    public string ExpectedSignal { get; init; } = "contact";
}

public sealed record NayaxPulseObservation(int DurationMs, string Signal, long AtMs, long Sequence, string BridgeSession);

/// <summary>
/// Null last-accepted values mean no pulse has been accepted yet, and ProcessedKeys holds the keys
/// already handled.
/// </summary>
public sealed record NayaxPulseGateState(
    long BridgeStartedAtMs,
    long? LastAcceptedAtMs,
    long? LastAcceptedSequence,
    IReadOnlySet<string> ProcessedKeys);
