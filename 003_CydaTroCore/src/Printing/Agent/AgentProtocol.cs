using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Core.Printing.Agent;

/// <summary>Elevated-agent health snapshot.</summary>
public sealed record AgentHealth
{
    public required string Version { get; init; }
    public bool Ready { get; init; }
    public DateTimeOffset? WarmedAt { get; init; }
    public int PrinterCount { get; init; }
    /// <summary>
    /// Defaults to empty when the property is omitted, so readers can enumerate it without a null
    /// check in that case.
    /// </summary>
    public IReadOnlyList<AgentPreparedQueue> PreparedQueues { get; init; } = Array.Empty<AgentPreparedQueue>();
    public long Generation { get; init; }
    public bool SpoolerRunning { get; init; }
    public int ActiveJobCount { get; init; }
    public string? LastError { get; init; }
    public int ProcessId { get; init; }
    public long Discoveries { get; init; }
}

/// <summary>The agent-side RAW submit timing.</summary>
public sealed record AgentTiming(
    double? ReceivedMs,
    double? JobStartedMs,
    double? CompleteMs);

/// <summary>What came back from a submit: job id, the print-job state
/// name, the typed <see cref="PrintFault"/> when the attempt settled on
/// one, and the agent-side RAW-submit timing.</summary>
public sealed record AgentSubmitResult
{
    /// <summary>
    /// Required, so a submit result without a state name fails to deserialize.
    /// </summary>
    public required string State { get; init; }
    public int? JobId { get; init; }
    public string? Printer { get; init; }
    public string? JobName { get; init; }
    public string? Reason { get; init; }
    public PrintFault? Fault { get; init; }

    /// <summary>The agent treated the submit as a duplicate.</summary>
    public bool Duplicate { get; init; }
    public AgentTiming? Timing { get; init; }
}

/// <summary>The agent reply envelope.</summary>
public sealed record AgentMessage
{
    /// <summary>
    /// Required: System.Text.Json rejects a reply that lacks this property, so every envelope
    /// carries a type.
    /// </summary>
    public required string Type { get; init; }
    public string? RequestId { get; init; }
    public int? JobId { get; init; }
    public string? Printer { get; init; }
    /// <summary>
    /// Nullable so an envelope with no acknowledgement stays distinct from a failed one.
    /// </summary>
    public bool? AckOk { get; init; }
    public AgentSubmitResult? Result { get; init; }
    public AgentHealth? Health { get; init; }
    public IReadOnlyList<AgentPrinterFacts>? Facts { get; init; }
    public long? Generation { get; init; }
    public string? JobReadKind { get; init; }
    public Win32JobStatus? JobStatus { get; init; }
    public bool? PrinterOffline { get; init; }
    public PrintFault? Fault { get; init; }
    public string? Error { get; init; }
}
