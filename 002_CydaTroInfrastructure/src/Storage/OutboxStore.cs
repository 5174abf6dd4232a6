using CydaTro.Core.Sync;
using Microsoft.Data.Sqlite;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// The durable upload outbox in the local database: one row per key (session metadata, media
/// file, capture, audit), with its state, attempts and last error. A key is queued once; queuing
/// it again with the same payload is a no-op and with another payload a conflict.
/// </summary>
public sealed class OutboxStore
{
    /// <summary>One row of a batch; FilePath is the staged file whose hash is recorded with it.</summary>
    public sealed record BatchEntry(
        OutboxItemKind Kind, string Key, string PayloadJson, string? FilePath,
        string? SessionId = null, string? Slot = null);

    /// <summary>An open row as the service views list it; State is the OutboxState name.</summary>
    public sealed record Row(
        string Kind, string Key, string State, int Attempts, string? LastError, DateTimeOffset CreatedUtc);

    private static readonly string Pending = OutboxState.Pending.ToString();
    private static readonly string Parked = OutboxState.Parked.ToString();
    // Rows in these states are done and never listed as open.
    private static readonly string[] Done = [OutboxState.Sent.ToString(), OutboxState.Uploaded.ToString()];
    // Rows left in these states by a crashed pass are handed back to the queue.
    private static readonly string[] InFlight = [OutboxState.Sending.ToString(), OutboxState.Uploading.ToString()];

    private readonly LocalDatabase _database;

    public OutboxStore(LocalDatabase database) => _database = database;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _database.InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText =
            """
            CREATE TABLE IF NOT EXISTS outbox
            (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                kind TEXT NOT NULL,
                key TEXT NOT NULL UNIQUE,
                payload_json TEXT NOT NULL,
                file_path TEXT NULL,
                file_sha256 TEXT NULL,
                session_id TEXT NULL,
                slot TEXT NULL,
                state TEXT NOT NULL,
                attempts INTEGER NOT NULL DEFAULT 0,
                last_error TEXT NULL,
                created_utc TEXT NOT NULL,
                updated_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_outbox_state ON outbox(state);
            """;
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Queues one row; returns false when the key was already queued with this payload.</summary>
    public async Task<bool> EnqueueAsync(OutboxItemKind kind, string key, string payloadJson, string? filePath,
        CancellationToken ct = default)
        => await EnqueueBatchAsync([new BatchEntry(kind, key, payloadJson, filePath)], ct) == 1;

    /// <summary>
    /// Queues all rows in one transaction, running inTransaction on the same connection before
    /// the commit. Returns the number of new rows; a key queued with another payload throws
    /// OutboxConflictException and nothing is written.
    /// </summary>
    public async Task<int> EnqueueBatchAsync(IReadOnlyList<BatchEntry> entries, CancellationToken ct = default,
        Action<SqliteConnection, SqliteTransaction>? inTransaction = null)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        using var tx = c.BeginTransaction();
        int inserted = 0;
        var now = DateTimeOffset.UtcNow.ToString("O");
        foreach (var entry in entries)
        {
            var existing = await PayloadForKeyAsync(c, tx, entry.Key, ct);
            if (existing is not null)
            {
                if (existing != entry.PayloadJson) throw new OutboxConflictException(entry.Key);
                continue;
            }
            await using var q = c.CreateCommand();
            q.Transaction = tx;
            q.CommandText =
                """
                INSERT INTO outbox (kind, key, payload_json, file_path, file_sha256, session_id, slot, state, attempts, created_utc, updated_utc)
                VALUES ($kind, $key, $payload, $file, $sha, $session, $slot, $state, 0, $now, $now);
                """;
            q.Parameters.AddWithValue("$kind", entry.Kind.ToString());
            q.Parameters.AddWithValue("$key", entry.Key);
            q.Parameters.AddWithValue("$payload", entry.PayloadJson);
            q.Parameters.AddWithValue("$file", (object?)entry.FilePath ?? DBNull.Value);
            q.Parameters.AddWithValue("$sha", (object?)(entry.FilePath is { } path && File.Exists(path) ? EventMediaArchive.HashFile(path) : null) ?? DBNull.Value);
            q.Parameters.AddWithValue("$session", (object?)entry.SessionId ?? DBNull.Value);
            q.Parameters.AddWithValue("$slot", (object?)entry.Slot ?? DBNull.Value);
            q.Parameters.AddWithValue("$state", Pending);
            q.Parameters.AddWithValue("$now", now);
            inserted += await q.ExecuteNonQueryAsync(ct);
        }
        inTransaction?.Invoke(c, tx);
        await tx.CommitAsync(ct);
        return inserted;
    }

    public async Task<string?> PayloadForKeyAsync(string key, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        return await PayloadForKeyAsync(c, null, key, ct);
    }

    private static async Task<string?> PayloadForKeyAsync(SqliteConnection c, SqliteTransaction? tx, string key, CancellationToken ct)
    {
        await using var q = c.CreateCommand();
        q.Transaction = tx;
        q.CommandText = "SELECT payload_json FROM outbox WHERE key = $key;";
        q.Parameters.AddWithValue("$key", key);
        return await q.ExecuteScalarAsync(ct) as string;
    }

    /// <summary>Row counts per state; names that are no OutboxState are left out.</summary>
    public async Task<IReadOnlyDictionary<OutboxState, int>> CountsAsync(CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText = "SELECT state, COUNT(*) FROM outbox GROUP BY state;";
        var counts = new Dictionary<OutboxState, int>();
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            if (Enum.TryParse(r.GetString(0), out OutboxState state)) counts[state] = r.GetInt32(1);
        return counts;
    }

    /// <summary>The oldest open (not yet confirmed) rows, at most limit.</summary>
    public async Task<IReadOnlyList<Row>> ListOpenAsync(int limit, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText =
            """
            SELECT kind, key, state, attempts, last_error, created_utc
            FROM outbox WHERE state NOT IN ($done1, $done2) ORDER BY id LIMIT $limit;
            """;
        q.Parameters.AddWithValue("$done1", Done[0]);
        q.Parameters.AddWithValue("$done2", Done[1]);
        q.Parameters.AddWithValue("$limit", limit);
        var rows = new List<Row>();
        await using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            rows.Add(new Row(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3),
                r.IsDBNull(4) ? null : r.GetString(4), DateTimeOffset.Parse(r.GetString(5))));
        return rows;
    }

    /// <summary>Operator retry: every open row that is not queued goes back to Pending with zero attempts.</summary>
    public async Task<int> RetryNowAsync(CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText =
            """
            UPDATE outbox SET state = $pending, attempts = 0, updated_utc = $now
            WHERE state NOT IN ($pending, $done1, $done2, $flight1, $flight2);
            """;
        AddStates(q);
        q.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        return await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Parked rows whose last error may retry automatically (OutboxPolicy.IsAutoRetryable) and
    /// that have been parked for OutboxPolicy.AutoRetryParkedAfter go back to Pending.
    /// </summary>
    public async Task<int> RetryParkedAutomaticallyAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        var due = new List<long>();
        await using (var q = c.CreateCommand())
        {
            q.CommandText = "SELECT id, last_error, updated_utc FROM outbox WHERE state = $parked;";
            q.Parameters.AddWithValue("$parked", Parked);
            await using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                if (OutboxPolicy.IsAutoRetryable(r.IsDBNull(1) ? null! : r.GetString(1))
                    && now - DateTimeOffset.Parse(r.GetString(2)) >= OutboxPolicy.AutoRetryParkedAfter)
                    due.Add(r.GetInt64(0));
        }
        int retried = 0;
        foreach (var id in due)
        {
            await using var u = c.CreateCommand();
            u.CommandText = "UPDATE outbox SET state = $pending, attempts = 0, updated_utc = $now WHERE id = $id AND state = $parked;";
            u.Parameters.AddWithValue("$pending", Pending);
            u.Parameters.AddWithValue("$parked", Parked);
            u.Parameters.AddWithValue("$now", now.ToString("O"));
            u.Parameters.AddWithValue("$id", id);
            retried += await u.ExecuteNonQueryAsync(ct);
        }
        return retried;
    }

    /// <summary>Rows a crashed or cancelled pass left in flight are queued again.</summary>
    public async Task<int> ReconcileAsync(CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText = "UPDATE outbox SET state = $pending, updated_utc = $now WHERE state IN ($flight1, $flight2);";
        AddStates(q);
        q.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        return await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Takes up to <paramref name="limit"/> rows that OutboxPolicy says to send now (oldest first)
    /// and marks them Sending; a row is only taken if no other pass changed it meanwhile. Rows at
    /// the attempt cap are parked; rows still waiting for their backoff count as deferred.
    /// </summary>
    public async Task<(IReadOnlyList<LeasedItem> Leased, int Deferred)> LeaseDueAsync(
        int limit, string leaseOwner, bool online, DateTimeOffset now, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        var candidates = new List<(OutboxItem Item, string Payload, string State)>();
        await using (var q = c.CreateCommand())
        {
            q.CommandText =
                """
                SELECT id, kind, state, attempts, last_error, updated_utc, payload_json
                FROM outbox WHERE state NOT IN ($done1, $done2, $flight1, $flight2, $parked) ORDER BY id;
                """;
            AddStates(q);
            q.Parameters.AddWithValue("$parked", Parked);
            await using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                if (!Enum.TryParse(r.GetString(1), out OutboxItemKind kind)) continue;
                // Capture and audit rows have no sender, so they stay queued outside this (media) lease.
                if (kind is OutboxItemKind.Capture or OutboxItemKind.Audit) continue;
                var state = Enum.TryParse(r.GetString(2), out OutboxState s) ? s : OutboxState.Pending;
                var attempts = r.GetInt32(3);
                candidates.Add((new OutboxItem
                {
                    Id = r.GetInt64(0), Kind = kind, State = state, Attempts = attempts,
                    LastError = r.IsDBNull(4) ? null : r.GetString(4),
                    // The backoff runs from the row's last change, so it survives a restart.
                    NextAttemptAt = attempts > 0 ? DateTimeOffset.Parse(r.GetString(5)) + OutboxPolicy.Backoff(attempts) : null,
                }, r.GetString(6), r.GetString(2)));
            }
        }
        var leased = new List<LeasedItem>();
        var deferred = 0;
        foreach (var (item, payload, stored) in candidates)
        {
            if (leased.Count >= limit) break;
            var decision = OutboxPolicy.Next(item, online, now);
            if (!decision.Send && decision.State != OutboxState.Parked)
            {
                deferred++;
                continue;
            }
            await using var u = c.CreateCommand();
            u.CommandText = "UPDATE outbox SET state = $next, updated_utc = $now WHERE id = $id AND state = $stored;";
            u.Parameters.AddWithValue("$next", decision.Send ? OutboxState.Sending.ToString() : Parked);
            // A parked row keeps its last change time, which the automatic parked retry counts from.
            u.Parameters.AddWithValue("$now", now.ToString("O"));
            u.Parameters.AddWithValue("$id", item.Id);
            u.Parameters.AddWithValue("$stored", stored);
            if (await u.ExecuteNonQueryAsync(ct) == 1 && decision.Send)
                leased.Add(new LeasedItem(item with { State = OutboxState.Sending }, payload, leaseOwner));
        }
        return (leased, deferred);
    }

    /// <summary>
    /// Writes the outcome of one send (state, attempts, error) to a row that is still in flight;
    /// false when the row was changed meanwhile (reconciled, retried or already marked sent).
    /// </summary>
    public async Task<bool> CompleteAsync(OutboxItem after, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText =
            """
            UPDATE outbox SET state = $state, attempts = $attempts, last_error = $error, updated_utc = $now
            WHERE id = $id AND state IN ($flight1, $flight2);
            """;
        AddStates(q);
        q.Parameters.AddWithValue("$state", after.State.ToString());
        q.Parameters.AddWithValue("$attempts", after.Attempts);
        q.Parameters.AddWithValue("$error", (object?)after.LastError ?? DBNull.Value);
        q.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        q.Parameters.AddWithValue("$id", after.Id);
        return await q.ExecuteNonQueryAsync(ct) == 1;
    }

    /// <summary>True when the session has a strip item queued (MediaHandoffStore's "strip" slot).</summary>
    public async Task<bool> SessionHasStripAsync(string sessionId, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var c = await _database.OpenConnectionAsync(ct);
        await using var q = c.CreateCommand();
        q.CommandText = "SELECT COUNT(*) FROM outbox WHERE session_id = $session AND slot = $slot;";
        q.Parameters.AddWithValue("$session", sessionId);
        q.Parameters.AddWithValue("$slot", "strip");
        return Convert.ToInt64(await q.ExecuteScalarAsync(ct)) > 0;
    }

    private static void AddStates(SqliteCommand q)
    {
        q.Parameters.AddWithValue("$pending", Pending);
        q.Parameters.AddWithValue("$done1", Done[0]);
        q.Parameters.AddWithValue("$done2", Done[1]);
        q.Parameters.AddWithValue("$flight1", InFlight[0]);
        q.Parameters.AddWithValue("$flight2", InFlight[1]);
    }
}
