using Microsoft.Data.Sqlite;

namespace CydaTro.Infrastructure.Storage;


/// <summary>One captured payment turned into a permission to release the photos.</summary>
/// <param name="Source">
/// What raised this release. Nullable by design: releases written before
/// this column existed stay NULL — their origin is genuinely unknown.
/// </param>
public sealed record StoredNayaxRelease(
    string CreditId,
    string IntentKey,
    string TenantId,
    string DeviceId,
    int AmountCents,
    long ExpiresAtMs,
    long? ConsumedAtMs,
    string? Source = null);

/// <summary>
/// The survival contract. SQLite is the only store: a process restart must not
/// lose a ticket, and two racing open commands must not both win.
/// </summary>
public sealed class NayaxReleaseStore
{
    private readonly string _connectionString;

    /// <summary>
    /// Without a path, the store uses AppPaths.DatabasePath; the schema is created or upgraded
    /// before the constructor returns.
    /// </summary>
    public NayaxReleaseStore(string? databasePath = null)
    {
        var path = databasePath ?? AppPaths.DatabasePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        EnsureSchema();
    }

    /// <summary>
    /// Each call opens its own connection, so no connection state is shared between operations.
    /// </summary>
    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }

    private void EnsureSchema()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS nayax_releases (
    credit_id TEXT PRIMARY KEY,
    intent_key TEXT NOT NULL UNIQUE,
    tenant_id TEXT NOT NULL,
    device_id TEXT NOT NULL,
    amount_cents INTEGER NOT NULL,
    expires_at_ms INTEGER NOT NULL,
    consumed_at_ms INTEGER NULL,
    created_at_ms INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS nayax_processed_events (
    idempotency_key TEXT PRIMARY KEY,
    created_at_ms INTEGER NOT NULL
);
""";
        cmd.ExecuteNonQuery();

        // Additive, idempotent migration: releases predate the Source column
        // (no down-migration needed — a missing column is the same as NULL).
        cmd.CommandText = "PRAGMA table_info(nayax_releases)";
        var hasSource = false;
        using (var r = cmd.ExecuteReader())
            while (r.Read()) if (r.GetString(1) == "source") hasSource = true;
        if (!hasSource)
        {
            cmd.CommandText = "ALTER TABLE nayax_releases ADD COLUMN source TEXT";
            cmd.ExecuteNonQuery();
        }
    }

    public void SaveRelease(StoredNayaxRelease release, long nowMs)
    {
        // The row is written before MarkProcessed, so if the insert throws, the intent key stays
        // unrecorded and a retry can still apply it.
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Conflict on intent_key: a retried payment updates the existing row
        // rather than minting a second redeemable ticket.
        cmd.CommandText = """
INSERT INTO nayax_releases
    (credit_id, intent_key, tenant_id, device_id, amount_cents,
     expires_at_ms, consumed_at_ms, created_at_ms, source)
VALUES ($credit, $intent, $tenant, $device, $amount, $expires, $consumed, $now, $source)
ON CONFLICT(intent_key) DO UPDATE SET
    expires_at_ms = excluded.expires_at_ms;
""";
        // On an intent_key conflict only the expiry changes; consumed_at_ms, created_at_ms and
        // source keep their first values, so a retry never revives a spent ticket.
        cmd.Parameters.AddWithValue("$credit", release.CreditId);
        cmd.Parameters.AddWithValue("$intent", release.IntentKey);
        cmd.Parameters.AddWithValue("$tenant", release.TenantId);
        cmd.Parameters.AddWithValue("$device", release.DeviceId);
        cmd.Parameters.AddWithValue("$amount", release.AmountCents);
        cmd.Parameters.AddWithValue("$source", (object?)release.Source ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$expires", release.ExpiresAtMs);
        cmd.Parameters.AddWithValue("$consumed", (object?)release.ConsumedAtMs ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$now", nowMs);
        cmd.ExecuteNonQuery();
        MarkProcessed(release.IntentKey, nowMs);
    }

    /// <summary>The newest unconsumed ticket for a device, inspected non-destructively.</summary>
    public StoredNayaxRelease? OpenRelease(string tenantId, string deviceId)
    {
        // Expiry is not checked here, so an expired ticket can be returned; MarkConsumed will then
        // refuse it.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
SELECT credit_id, intent_key, tenant_id, device_id, amount_cents,
       expires_at_ms, consumed_at_ms
FROM nayax_releases
WHERE tenant_id = $tenant AND device_id = $device AND consumed_at_ms IS NULL
ORDER BY created_at_ms DESC
LIMIT 1;
""";
        cmd.Parameters.AddWithValue("$tenant", tenantId);
        cmd.Parameters.AddWithValue("$device", deviceId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new StoredNayaxRelease(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
            r.GetInt32(4), r.GetInt64(5),
            r.IsDBNull(6) ? null : r.GetInt64(6));
    }

    /// <summary>Consume a ticket exactly once. The WHERE clause is the whole guarantee.</summary>
    public bool MarkConsumed(string creditId, long nowMs)
    {
        // Returns false for an unknown, already consumed or expired credit. Expiry is strict: with
        // expires_at_ms 1000 and nowMs 1000, nothing is updated.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
UPDATE nayax_releases
SET consumed_at_ms = $now
WHERE credit_id = $credit AND consumed_at_ms IS NULL AND expires_at_ms > $now;
""";
        cmd.Parameters.AddWithValue("$credit", creditId);
        cmd.Parameters.AddWithValue("$now", nowMs);
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>Undo a consumption whose downstream capture failed, so the credit is not burned.</summary>
    public void RestoreAfterCaptureFailure(string creditId)
    {
        // Clears consumption even after expiry without extending it, so an expired ticket stays
        // unconsumable; an unknown credit id changes nothing.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE nayax_releases SET consumed_at_ms = NULL WHERE credit_id = $credit;";
        cmd.Parameters.AddWithValue("$credit", creditId);
        cmd.ExecuteNonQuery();
    }

    public void MarkProcessed(string idempotencyKey, long nowMs)
    {
        // A repeated key keeps its first timestamp.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
INSERT INTO nayax_processed_events (idempotency_key, created_at_ms)
VALUES ($key, $now)
ON CONFLICT(idempotency_key) DO NOTHING;
""";
        cmd.Parameters.AddWithValue("$key", idempotencyKey);
        cmd.Parameters.AddWithValue("$now", nowMs);
        cmd.ExecuteNonQuery();
    }

    public bool IsProcessed(string idempotencyKey)
    {
        // ExecuteScalar yields null when no row matches.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM nayax_processed_events WHERE idempotency_key = $key LIMIT 1;";
        cmd.Parameters.AddWithValue("$key", idempotencyKey);
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Processed idempotency keys, newest first, capped to <paramref name="limit"/>.
    /// </summary>
    public IReadOnlyList<string> ProcessedKeys(int limit = 500)
    {
        // In SQLite a negative limit means no limit, and 0 returns an empty list; keys with equal
        // timestamps come back in no fixed order.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            "SELECT idempotency_key FROM nayax_processed_events ORDER BY created_at_ms DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$limit", limit);
        using var r = cmd.ExecuteReader();
        var keys = new List<string>();
        while (r.Read()) keys.Add(r.GetString(0));
        return keys;
    }
}
