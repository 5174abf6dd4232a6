using System.Text.Json;

namespace CydaTro.Core.Runtime;

/// <summary>One remote command as fetched from the server and kept in the local queue.</summary>
public sealed record RemoteCommandEnvelope(
    string CommandId,
    string Type,
    IReadOnlyDictionary<string, JsonElement> Params,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt);

/// <summary>The terminal result the booth reports for one command.</summary>
public sealed record RemoteAck(string CommandId, string? Status, string? Error, IDictionary<string, object?>? Result);

/// <summary>The outcome of executing one command: status "done", "failed" or "expired".</summary>
public sealed record RemoteCommandOutcome(string Status, string? Error, IDictionary<string, object?>? Result)
{
    public static RemoteCommandOutcome Done(IDictionary<string, object?>? result = null) => new("done", null, result);

    public static RemoteCommandOutcome Failed(string error, IDictionary<string, object?>? result = null) => new("failed", error, result);
}

/// <summary>
/// The server refused the device's credentials. Retryable marks a temporary refusal; a
/// non-retryable one means the device was unpaired.
/// </summary>
public sealed class RemoteAuthRevokedException(int statusCode, bool retryable = true)
    : Exception($"remote_auth_refused:{statusCode}")
{
    public int StatusCode { get; } = statusCode;
    public bool Retryable { get; } = retryable;
}

/// <summary>The server's withdraw/cancel authority over a fetched command.</summary>
public static class RemoteCommandWithdrawal
{
    /// <summary>
    /// Null admits the command. A missing status fails closed; a withdrawn, cancelled or expired
    /// status is a terminal refusal.
    /// </summary>
    public static string? RefusalReason(string? serverStatus) => serverStatus?.Trim().ToLowerInvariant() switch
    {
        null or "" => "server_status_missing",
        "withdrawn" or "cancelled" or "canceled" or "expired" => "withdrawn_by_server:" + serverStatus.Trim().ToLowerInvariant(),
        _ => null,
    };
}

/// <summary>The server side of the command cycle.</summary>
public interface IRemoteCommandTransport
{
    Task<IReadOnlyList<RemoteCommandEnvelope>> FetchAsync(CancellationToken ct);
    Task<IReadOnlyDictionary<string, string>> GetServerStatusesAsync(IReadOnlyList<string> commandIds, CancellationToken ct);
    Task AckAsync(RemoteAck ack, CancellationToken ct);
}

/// <summary>The local store of fetched, not yet removed commands.</summary>
public interface IRemoteCommandQueue
{
    Task SaveAsync(RemoteCommandEnvelope command, CancellationToken ct);
    Task<IReadOnlyList<RemoteCommandEnvelope>> LoadPendingAsync(CancellationToken ct);
    Task RemoveAsync(string commandId, CancellationToken ct);
}

/// <summary>The booth side that classifies and runs commands.</summary>
public interface IRemoteCommandExecutor
{
    RemoteCommandClass Classify(string type);
    Task<RemoteCommandOutcome> ExecuteAsync(RemoteCommandEnvelope command, CancellationToken ct);
    void ScheduleOs(RemoteCommandClass kind);
    void RestartApp();
}

/// <summary>Clock and process facts the command cycle uses to prove restarts.</summary>
public interface IRuntimeClock
{
    DateTimeOffset UtcNow { get; }
    DateTimeOffset ProcessStartedUtc { get; }
    DateTimeOffset OsBootedUtc { get; }
}
