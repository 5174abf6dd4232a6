/*
 * Records named stages of one print request as milliseconds since the trace was created, keeps the
 * most recently published trace in a static slot for any thread to read, and turns the time until
 * "spooler_returned" into an operator summary.
 */
using System.Diagnostics;
using System.Linq;

namespace CydaTro.Core.Printing;

/// <summary>Meet per fase de verstreken milliseconden van een printopdracht.</summary>
public sealed class PrintTimingTrace
{
    public string RequestId { get; }
    public DateTimeOffset StartedUtc { get; } = DateTimeOffset.UtcNow;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<(string Stage,long Ms)> _stages = new();

    public PrintTimingTrace(string requestId) => RequestId = requestId;

    public void Mark(string stage)
    {
        // Marks may come from several threads, so the list is guarded by its own lock.
        lock (_stages) _stages.Add((stage,_clock.ElapsedMilliseconds));
    }

    /// <summary>
    /// Returns a copied array, so callers can enumerate it while other threads keep marking.
    /// </summary>
    public IReadOnlyList<(string Stage,long Ms)> Stages { get { lock (_stages) return _stages.ToArray(); } }

    /// <summary>
    /// A missing stage yields the default tuple, whose Stage is null, so the method returns null;
    /// when a stage is marked twice, the first mark wins.
    /// </summary>
    public long? MsUntil(string stage) => Stages.FirstOrDefault(s => s.Stage == stage).Stage is null ? null : Stages.First(s => s.Stage == stage).Ms;
    public string Describe() => string.Join(" · ", Stages.Select(s => $"{s.Stage} {s.Ms} ms"));

    private static PrintTimingTrace? _last;
    public static PrintTimingTrace? Last => Volatile.Read(ref _last);
    public static void Publish(PrintTimingTrace trace) => Volatile.Write(ref _last, trace);

    /// <summary>Nederlandse samenvatting voor de operator.</summary>
    public static string Summarize(PrintTimingTrace trace, int? jobId, string? state)
    {
        var queued = trace.MsUntil("spooler_returned");
        // For example, 3200 ms is over 1500 and at most 5000, so it is rated "traag"; a missing
        // stage is rated "onbekend".
        var score = queued is null ? "onbekend" : queued <= 1500 ? "snel" : queued <= 5000 ? "traag" : "te traag";
        return $"Laatste printtijd ({trace.StartedUtc.ToLocalTime():HH:mm:ss}): {(queued is null ? "-" : $"{queued} ms")} tot Windows-printopdracht ({score}) · job {(jobId is null ? "-" : jobId.Value.ToString())} · {state ?? "-"}. Opwarmen/transport van de printer zelf telt niet mee.";
    }
}
