/*
 * Records that carry a print request to the agent and the millisecond marks it reports back, plus
 * intervals derived from those marks for a one-line status text.
 */
namespace CydaTro.Core.Printing.Agent;

public sealed record AgentPayload(
    string? Payload,
    AgentPhotoJob? Photo,
    AgentTestPage? Test,
    string? ExpectedDriverSignature = null);

public sealed record AgentPrintTiming(
    string RequestId,
    double SentMs,
    double? ReceivedMs,
    double? JobStartedMs,
    double? CompleteMs,
    double ReturnedMs,
    int? JobId)
{
    /// <summary>
    /// Null until receipt is reported. A negative gap is clamped to zero, so sent 100 and received
    /// 95 gives 0.
    /// </summary>
    public double? IpcMs => ReceivedMs is { } received
        ? Math.Max(0, received - SentMs) : null;

    public double? StartDocMs => ReceivedMs is { } received && JobStartedMs is { } started
        ? Math.Max(0, started - received) : null;

    public string Describe() =>
        $"Laatste print: agent {Fmt(IpcMs)}, StartDoc {Fmt(StartDocMs)}, job {JobId?.ToString() ?? "-"}";

    /// <summary>
    /// Rounds to whole milliseconds, so 12.6 shows as "13 ms", and a missing value shows as "-".
    /// </summary>
    private static string Fmt(double? ms) => ms is { } value ? $"{Math.Round(value)} ms" : "-";
}
