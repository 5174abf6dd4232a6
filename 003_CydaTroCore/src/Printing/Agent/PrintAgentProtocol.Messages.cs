namespace CydaTro.Core.Printing.Agent;

/// <summary>App → agent.</summary>
public sealed record AgentRequest
{
    /// <summary>
    /// Every request carries the protocol version unless a caller overrides it.
    /// </summary>
    public int V { get; init; } = PrintAgentProtocol.Version;
    public required string Cmd { get; init; }
    public AgentSubmit? Submit { get; init; }
    public string? Printer { get; init; }
    public int? JobId { get; init; }
    /// <summary>
    /// Read only with a shutdown command; otherwise it stays null and is not written.
    /// </summary>
    public string? ShutdownToken { get; init; }
}

public sealed record AgentSubmit
{
    public required string RequestId { get; init; }
    public required string Printer { get; init; }
    public required string PayloadSha256 { get; init; }
    public required string JobName { get; init; }
    /// <summary><see cref="PrintKind"/> name as a string — both processes map it; the codec itself
    /// never switches on it, so a newer kind fails as an explicit mapping miss, not decode.</summary>
    public required string Kind { get; init; }
    public required string Payload { get; init; }
    /// <summary>
    /// Photo and Test are optional and, being null, are omitted from the frame rather than sent
    /// empty.
    /// </summary>
    public AgentPhotoJob? Photo { get; init; }
    public AgentTestPage? Test { get; init; }
    public string? ExpectedDriverSignature { get; init; }
    /// <summary>App-side send instant (ms) for pipe-latency isolation.</summary>
    public double? ClientSentMs { get; init; }
}
