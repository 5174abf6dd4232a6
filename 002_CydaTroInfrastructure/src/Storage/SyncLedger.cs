using CydaTro.Core.Sync;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// The upload bookkeeping beside the outbox: marks a row sent only for the attempt that sent it,
/// and keeps the time and count of HTTP answers per media key.
/// </summary>
public sealed class SyncLedger(LocalDatabase database, CancellationToken lifetime = default)
{
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await new OutboxStore(database).InitializeAsync(ct);
        await using var c = await database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText =
            """
            CREATE TABLE IF NOT EXISTS sync_media_http
            (
                key TEXT PRIMARY KEY NOT NULL,
                results INTEGER NOT NULL,
                last_utc TEXT NOT NULL
            );
            """;
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Marks the row Sent with <paramref name="attempt"/> attempts, but only while it is still in
    /// flight at the attempt before; false when another pass or an operator retry got there first.
    /// </summary>
    public async Task<bool> MarkSentIfAttemptAsync(long outboxId, int attempt, CancellationToken ct = default)
    {
        await using var c = await database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText =
            """
            UPDATE outbox_items SET state = $sent, attempts = $attempt, last_error = NULL, updated_utc = $now
            WHERE id = $id AND attempts = $previous AND state IN ($sending, $uploading);
            """;
        q.Parameters.AddWithValue("$sent", OutboxState.Sent.ToString());
        q.Parameters.AddWithValue("$sending", OutboxState.Sending.ToString());
        q.Parameters.AddWithValue("$uploading", OutboxState.Uploading.ToString());
        q.Parameters.AddWithValue("$attempt", attempt);
        q.Parameters.AddWithValue("$previous", attempt - 1);
        q.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        q.Parameters.AddWithValue("$id", outboxId);
        return await q.ExecuteNonQueryAsync(ct) == 1;
    }

    /// <summary>Counts one HTTP answer for a media key; runs under the ledger's lifetime token.</summary>
    public async Task RecordMediaHttpResultAsync(string key, CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime);
        await using var c = await database.OpenConnectionAsync(linked.Token);
        await using var q = c.CreateCommand();
        q.CommandText =
            """
            INSERT INTO sync_media_http (key, results, last_utc) VALUES ($key, 1, $now)
            ON CONFLICT(key) DO UPDATE SET results = results + 1, last_utc = $now;
            """;
        q.Parameters.AddWithValue("$key", key);
        q.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await q.ExecuteNonQueryAsync(linked.Token);
    }
}
