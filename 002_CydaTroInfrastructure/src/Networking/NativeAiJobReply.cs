/*
 * Holds one native AI job attempt's wire outcome, with computed flags that classify it from State,
 * Reason and the result fields.
 */
namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Status/result of one native AI job attempt. Pure data carrying the wire
/// outcome.
/// </summary>
public sealed record NativeAiJobReply(
    int Status,
    string? JobId,
    string? State,
    string? Reason,
    bool Retryable,
    string? ResultSha256,
    string? ResultContentType,
    int ResultWidth,
    int ResultHeight,
    byte[]? ResultBytes)
{
    /// <summary>
    /// A "succeeded" state with null or zero-length result bytes still reports false.
    /// </summary>
    public bool Succeeded => State == "succeeded" && ResultBytes is { Length: > 0 };
    /// <summary>
    /// A retryable reply with no state at all also counts as pending.
    /// </summary>
    public bool Pending => State is "claimed" or "submitted" || (Retryable && State is null);
    /// <summary>
    /// Both State and Reason must be exactly "ready" (ordinal), and a result hash must be present.
    /// </summary>
    public bool Ready => string.Equals(State, "ready", StringComparison.Ordinal)
        && string.Equals(Reason, "ready", StringComparison.Ordinal)
        && ResultSha256 is not null;
    public bool Accepted => string.Equals(State, "accepted", StringComparison.Ordinal);
}
