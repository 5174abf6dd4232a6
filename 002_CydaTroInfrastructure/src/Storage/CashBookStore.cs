/*
 * Keeps cash-book entries in a local SQLite database as an append-only ledger, where triggers
 * abort every UPDATE and DELETE on the ledger table. Sync markings live in a separate table, so
 * marking an entry never touches its ledger row. InitializeAsync has to run first, because every
 * other method queries the tables it creates. AppendAsync takes the write lock, reads the whole
 * ledger, checks the idempotency key and the domain rules, and assigns an id and a strictly
 * increasing timestamp, all before inserting and committing in that same transaction. The unsynced
 * queries return entries in seq order, leaving out any id that has a row in cash_ledger_sync;
 * MarkSyncedAsync adds those rows.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using CydaTro.Core.CashBook;
using Microsoft.Data.Sqlite;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// De KASSADAGBOEKLIJN: append-only, met een eigen opvolg-markering in een
/// aparte tafel. Een boeking verdwijnt niet meer: géén <c>UPDATE</c>, géén
/// <c>DELETE</c> op de lijn. Alleen een corrigerende boeking en de
/// onomkeerbare markering van een boeking als opgevolgd.
/// </summary>
public sealed class CashBookStore
{
    private readonly LocalDatabase _database;
    /// <summary>
    /// Time source for both created_utc and synced_utc; it can be injected so that callers control
    /// the timestamps.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    public CashBookStore(LocalDatabase database, Func<DateTimeOffset>? clock = null)
    {
        _database = database;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Maakt het schema aan (idempotent): de kassadagboeklijn, de eigen
    /// opvolg-tafel en de triggers die elke <c>UPDATE</c> en <c>DELETE</c>
    /// op de lijn weigeren.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var c = await _database.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = c.CreateCommand();
        // seq AUTOINCREMENT defines insertion order, which every read sorts by. The UNIQUE
        // constraints on id and idempotency_key reject duplicates at database level too. Only
        // cash_ledger gets triggers, so cash_ledger_sync can still be written to freely.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS cash_ledger
            (
                seq INTEGER PRIMARY KEY AUTOINCREMENT,
                id TEXT NOT NULL UNIQUE,
                idempotency_key TEXT NOT NULL UNIQUE,
                kind TEXT NOT NULL,
                amount_minor INTEGER NOT NULL,
                signed_effect_minor INTEGER NOT NULL,
                currency TEXT NOT NULL,
                booth_id TEXT NOT NULL,
                event_id TEXT NULL,
                operator_id TEXT NOT NULL,
                reason TEXT NULL,
                corrects_entry_id TEXT NULL,
                created_utc TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS cash_ledger_sync
            (
                entry_id TEXT PRIMARY KEY NOT NULL,
                synced_utc TEXT NOT NULL
            );
            CREATE TRIGGER IF NOT EXISTS cash_ledger_no_update
                BEFORE UPDATE ON cash_ledger
                BEGIN SELECT RAISE(ABORT, 'cash_ledger is append-only'); END;
            CREATE TRIGGER IF NOT EXISTS cash_ledger_no_delete
                BEFORE DELETE ON cash_ledger
                BEGIN SELECT RAISE(ABORT, 'cash_ledger is append-only'); END;
            """;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Schrijft een boeking — één transactie. Idempotent op de sleutel
    /// (terugkomst met dezelfde inhoud = dezelfde boeking terug; een andere
    /// inhoud onder een bekende sleutel: conflict). De id en de tijd komen
    /// van DEZE kant; de boekingstijd is strikt stijgend, bepaald binnen
    /// DEZELFDE transactie.
    /// </summary>
    public async Task<CashBookResult> AppendAsync(CashEntryRequest request, CancellationToken ct = default, Action<SqliteConnection>? assertOwner = null)
    {
        await using var c = await _database.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using (var begin = c.CreateCommand())
        {
            // BEGIN IMMEDIATE takes the write lock before anything is read, so a concurrent append
            // waits until this one finishes. Without it, both could read the same ledger, both
            // pass the key check and both derive their timestamp from the same last entry.
            begin.CommandText = "BEGIN IMMEDIATE;";
            await begin.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        // Stays false on every path except a successful COMMIT, so the finally block also rolls
        // back after the early returns for a known key or a validation problem. Those paths wrote
        // nothing, but they still hold the lock taken by BEGIN IMMEDIATE.
        var committed = false;
        try
        {
            // De bewaker als EERSTE binnen de transactie — geen SQL op een
            // overtollige worker (mislukken = terugrollen).
            assertOwner?.Invoke(c);
            // The full ledger is read inside the transaction and serves both the key lookup and
            // CashBookRules.Validate, so the cost of each append grows with the ledger.
            var entries = await ReadAllAsync(c, ct).ConfigureAwait(false);
            var existing = entries.FirstOrDefault(e => e.IdempotencyKey == request.IdempotencyKey);
            if (existing is not null)
            {
                // A repeated request with the same payload returns the stored entry with success
                // and the second flag set. The same key with a different payload fails with the
                // last flag set and nothing written.
                return existing.SamePayload(request)
                    ? new CashBookResult(true, true, existing, null, false)
                    : new CashBookResult(false, false, null, "Deze boeking bestaat al met een andere inhoud. Er is niets geboekt.", true);
            }

            // Validate sees the request together with all existing entries and returns null when
            // the request passes; otherwise its message is returned with the last flag false.
            var problem = CashBookRules.Validate(request, entries);
            if (problem is not null)
            {
                return new CashBookResult(false, false, null, problem, false);
            }

            var at = _clock();
            // On an empty ledger MinValue is the lower bound, so any clock value passes. The
            // maximum is taken over CreatedUtc, not over the entry with the highest seq.
            var last = entries.Count == 0 ? DateTimeOffset.MinValue : entries.Max(e => e.CreatedUtc);
            if (at <= last)
            {
                // Example: the clock returns 10:00:00.0000000 while the latest entry is
                // 10:00:00.0000005. The new entry then gets 10:00:00.0000006, one tick (100 ns)
                // later, which keeps timestamps strictly increasing even when the clock stalls or
                // runs back.
                at = last.AddTicks(1);
            }

            // The id is a fresh GUID in "n" form: 32 hex digits without hyphens. The signed effect
            // is derived from kind and amount and stored next to them. Reason is trimmed; a null
            // reason stays null.
            var entry = new CashEntry(
                Guid.NewGuid().ToString("n"),
                request.IdempotencyKey,
                request.Kind,
                request.AmountMinor,
                CashBookRules.SignedEffect(request.Kind, request.AmountMinor),
                request.Currency,
                request.BoothId,
                request.EventId,
                request.OperatorId,
                request.Reason?.Trim(),
                request.CorrectsEntryId,
                at);

            await using (var insert = c.CreateCommand())
            {
                insert.CommandText = """
                    INSERT INTO cash_ledger (id, idempotency_key, kind, amount_minor, signed_effect_minor,
                        currency, booth_id, event_id, operator_id, reason, corrects_entry_id, created_utc)
                    VALUES ($id, $key, $kind, $amt, $eff, $cur, $booth, $event, $op, $reason, $corr, $at);
                    """;
                insert.Parameters.AddWithValue("$id", entry.Id);
                insert.Parameters.AddWithValue("$key", entry.IdempotencyKey);
                // Kind is stored as its enum name and parsed back by name in ReadAllAsync, so
                // renaming an enum member makes existing rows unreadable.
                insert.Parameters.AddWithValue("$kind", entry.Kind.ToString());
                insert.Parameters.AddWithValue("$amt", entry.AmountMinor);
                insert.Parameters.AddWithValue("$eff", entry.SignedEffectMinor);
                insert.Parameters.AddWithValue("$cur", entry.Currency);
                insert.Parameters.AddWithValue("$booth", entry.BoothId);
                // Null optional values are passed as DBNull.Value, which writes SQL NULL into the
                // nullable columns.
                insert.Parameters.AddWithValue("$event", (object?)entry.EventId ?? DBNull.Value);
                insert.Parameters.AddWithValue("$op", entry.OperatorId);
                insert.Parameters.AddWithValue("$reason", (object?)entry.Reason ?? DBNull.Value);
                insert.Parameters.AddWithValue("$corr", (object?)entry.CorrectsEntryId ?? DBNull.Value);
                // The round-trip "O" format keeps the offset and full tick precision, so the
                // one-tick increment made above survives being stored and parsed back.
                insert.Parameters.AddWithValue("$at", entry.CreatedUtc.ToString("O"));
                await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await using (var commit = c.CreateCommand())
            {
                commit.CommandText = "COMMIT;";
                await commit.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            // Set only after COMMIT returned; if COMMIT throws, the finally block still attempts a
            // rollback.
            committed = true;
            return new CashBookResult(true, false, entry, null, false);
        }
        finally
        {
            if (!committed)
            {
                await using var end = c.CreateCommand();
                end.CommandText = "ROLLBACK;";
                // Uses CancellationToken.None so that a cancelled token cannot skip the rollback.
                // Any rollback error is swallowed, so the original exception or return value
                // reaches the caller.
                try { await end.ExecuteNonQueryAsync(CancellationToken.None).ConfigureAwait(false); } catch { /* geen schrijfslag liep */ }
            }
        }
    }

    /// <summary>Alles, in boekingsvolgorde.</summary>
    public async Task<IReadOnlyList<CashEntry>> ListAsync(CancellationToken ct = default)
    {
        // Opens its own connection with no explicit transaction.
        await using var c = await _database.OpenConnectionAsync(ct).ConfigureAwait(false);
        return await ReadAllAsync(c, ct).ConfigureAwait(false);
    }

    private static async Task<List<CashEntry>> ReadAllAsync(SqliteConnection c, CancellationToken ct)
    {
        await using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT id, idempotency_key, kind, amount_minor, signed_effect_minor, currency, booth_id,
                   event_id, operator_id, reason, corrects_entry_id, created_utc
            FROM cash_ledger ORDER BY seq;
            """;
        var list = new List<CashEntry>();
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new CashEntry(
                r.GetString(0),
                r.GetString(1),
                Enum.Parse<CashEntryKind>(r.GetString(2)),
                r.GetInt64(3),
                r.GetInt64(4),
                r.GetString(5),
                r.GetString(6),
                r.IsDBNull(7) ? null : r.GetString(7),
                r.GetString(8),
                r.IsDBNull(9) ? null : r.GetString(9),
                r.IsDBNull(10) ? null : r.GetString(10),
                DateTimeOffset.Parse(r.GetString(11), CultureInfo.InvariantCulture)));
        }
        return list;
    }

    /// <summary>
    /// De nog niet opgevolgde boekingen, in boekingsvolgorde.
    /// </summary>
    public async Task<IReadOnlyList<CashEntry>> UnsyncedAsync(CancellationToken ct = default)
    {
        // Ordinal comparison matches ids exactly, the same way the GUID strings were written.
        var synced = new HashSet<string>(StringComparer.Ordinal);
        await using (var c = await _database.OpenConnectionAsync(ct).ConfigureAwait(false))
        {
            await using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT entry_id FROM cash_ledger_sync;";
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                synced.Add(r.GetString(0));
            }
        }
        // Filtering in memory keeps the seq order of ListAsync; the markings are read on one
        // connection and the ledger on a second.
        return (await ListAsync(ct).ConfigureAwait(false)).Where(e => !synced.Contains(e.Id)).ToList();
    }

    /// <summary>
    /// Dezelfde nog niet opgevolgde boekingen als <see cref="UnsyncedAsync"/>,
    /// maar met de interne <c>seq</c> per boeking, in boekingsvolgorde.
    /// </summary>
    public async Task<IReadOnlyList<CashSyncItem>> UnsyncedSequencedAsync(CancellationToken ct = default)
    {
        await using var c = await _database.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = c.CreateCommand();
        // The NOT IN subquery does the filtering in SQL. The full ledger is then read on the same
        // connection only to map each id to its entry.
        cmd.CommandText = "SELECT seq, id FROM cash_ledger WHERE id NOT IN (SELECT entry_id FROM cash_ledger_sync) ORDER BY seq;";
        var seqs = new List<(long Seq, string Id)>();
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                seqs.Add((r.GetInt64(0), r.GetString(1)));
            }
        }
        var all = await ReadAllAsync(c, ct).ConfigureAwait(false);
        var byId = all.ToDictionary(e => e.Id, StringComparer.Ordinal);
        // Each id from the first query is looked up in the full read, because both come from
        // cash_ledger; id is UNIQUE, so ToDictionary finds no duplicate keys.
        return seqs.Select(x => new CashSyncItem(x.Seq, byId[x.Id])).ToList();
    }

    /// <summary>
    /// Markeert één boeking als opgevolgd. Idempotent — al gevolgd is geen
    /// fout, een bestaande markering blijft ongewijzigd.
    /// </summary>
    public async Task MarkSyncedAsync(string entryId, CancellationToken ct = default)
    {
        await using var c = await _database.OpenConnectionAsync(ct).ConfigureAwait(false);
        await using var cmd = c.CreateCommand();
        // ON CONFLICT DO NOTHING keeps the first synced_utc for an entry. With no foreign key in
        // the schema, an id missing from the ledger is also recorded without error.
        cmd.CommandText = "INSERT INTO cash_ledger_sync (entry_id, synced_utc) VALUES ($id, $at) ON CONFLICT(entry_id) DO NOTHING;";
        cmd.Parameters.AddWithValue("$id", entryId);
        // This timestamp comes straight from the clock, without the strictly increasing adjustment
        // that AppendAsync applies.
        cmd.Parameters.AddWithValue("$at", _clock().ToString("O"));
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

}
