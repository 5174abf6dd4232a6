using System.Text.Json;

namespace CydaTro.Core.Runtime;

/// <summary>
/// The command lifecycle for remote/agent commands.
/// </summary>
public sealed class CommandLedgerEntry
{
    public required string CommandId { get; init; }
    public required string Type { get; init; }
    public CommandLedgerState State { get; set; }
    public string? Status { get; set; }
    public string? Error { get; set; }
    public Dictionary<string, JsonElement>? Result { get; set; }
    public DateTimeOffset ClaimedAt { get; init; }
    public DateTimeOffset? ScheduledAt { get; set; }
    public DateTimeOffset? FinalAt { get; set; }
    public bool Delivered { get; set; }
    public DateTimeOffset? DeliveredAt { get; set; }

    /// <summary>
    /// MemberwiseClone is shallow: the copy shares the same Result dictionary with the original.
    /// </summary>
    internal CommandLedgerEntry Copy() => (CommandLedgerEntry)MemberwiseClone();
}

/// <summary>
/// A command could not be made durable. The caller must NOT execute it.
/// </summary>
public sealed class CommandLedgerUnavailableException(string message, Exception? inner = null)
    : Exception(message, inner);
