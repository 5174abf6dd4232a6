/*
 * Pushes sequenced cash-ledger entries to a remote transport in batches and marks an entry synced
 * only when its receipt binds exactly, stopping at the first entry without one so later entries
 * never get marked ahead of it. RunPassAsync reads the backoff table, picks due entries, sends
 * them and checks the receipts. It then either marks entries through CashBookStore or records one
 * failed attempt for the entry that blocked progress. Failure memory lives in the
 * cash_ledger_sync_attempt table, which InitializeAsync must create before any pass or status
 * read. StatusAsync recomputes counts and ages from the store, and the pass publishes them to the
 * shared CashSyncStatus.Current.
 */
using System.Globalization;
using CydaTro.Core.CashBook;
using CydaTro.Infrastructure.Networking;
using Microsoft.Data.Sqlite;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// Delivers the sequenced cash ledger to the shop's central store,
/// advancing the `cash_ledger_sync` watermark only on a per-entry central acknowledgement.
/// </summary>
public sealed class CashLedgerUploader
{
    /// <summary>
    /// Upper bound on entries per send; a pass may send fewer when an entry is still backing off.
    /// </summary>
    public const int BatchSize = 50;

    private readonly LocalDatabase _db;
    private readonly CashBookStore _store;
    private readonly ICashLedgerTransport _transport;
    /// <summary>
    /// Time source used both for due checks and for stored timestamps; defaults to UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Single-slot gate taken with a zero timeout, so a concurrent caller gets an empty result
    /// instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CashLedgerUploader(
        LocalDatabase db,
        CashBookStore store,
        ICashLedgerTransport transport,
        Func<DateTimeOffset>? clock = null)
    {
        _db = db;
        _store = store;
        _transport = transport;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Bounded retry/backoff memory — local operability state, not the ledger.</summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var c = await _db.OpenConnectionAsync(ct);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS cash_ledger_sync_attempt
            (
                entry_id TEXT PRIMARY KEY NOT NULL,
                attempts INTEGER NOT NULL,
                next_attempt_utc TEXT NOT NULL,
                last_status TEXT NOT NULL,
                last_reason TEXT NULL,
                last_utc TEXT NOT NULL
            );
            """;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// One delivery pass: upload up to <see cref="BatchSize"/> due entries oldest-first, advance
    /// the watermark only for central acks, record a bounded backoff otherwise.
    /// </summary>
    public async Task<PassResult> RunPassAsync(bool networkAvailable, CancellationToken ct = default)
    {
        // Re-entrancy guard: a background pass must never overlap an admin "retry now" pass.
        if (!await _gate.WaitAsync(0, ct))
        {
            return new PassResult(0, 0, 0, null);
        }

        try
        {
            if (!networkAvailable)
            {
                // Offline passes still refresh the published status so pending counts stay
                // current.
                await PublishStatusAsync(ct);
                return new PassResult(0, 0, 0, null);
            }

            var now = _clock();
            var attempts = await AttemptsAsync(ct);
            var due = new List<CashSyncItem>();
            foreach (var item in await _store.UnsyncedSequencedAsync(ct))
            {
                // An entry with no attempt row, or whose backoff time has passed, is due; the
                // first one still waiting ends the scan.
                if (attempts.TryGetValue(item.Entry.Id, out var a) && a.NextAttempt > now)
                {
                    // Contiguity: an entry still backing off blocks later ones this pass.
                    break;
                }

                due.Add(item);
                if (due.Count >= BatchSize)
                {
                    break;
                }
            }

            if (due.Count == 0)
            {
                await PublishStatusAsync(ct);
                return new PassResult(0, 0, 0, null);
            }

            IReadOnlyList<CashReceipt> receipts;
            try
            {
                receipts = await _transport.SendAsync(due, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e)
            {
                // The reason is "http_" followed by the exception's StatusCode for
                // DeviceApiException, otherwise the exception's type name.
                var reason = e is DeviceApiException http ? $"http_{http.StatusCode}" : e.GetType().Name;
                // The failure is charged to the first entry alone, since it blocks the rest of the
                // batch, while the whole batch is reported as failed.
                await RecordAsync(due[0].Entry.Id, "transport", reason, false, attempts, ct);
                await PublishStatusAsync(ct);
                return new PassResult(due.Count, 0, due.Count, reason);
            }

            int acked = 0, failed = 0;
            string? lastError = null;
            // Ordinal comparison, so receipt IDs must match entry IDs case-sensitively, character
            // for character.
            var batchIds = due.Select(i => i.Entry.Id).ToHashSet(StringComparer.Ordinal);
            if (receipts.Any(r => !batchIds.Contains(r.Id)))
            {
                lastError = "receipt_out_of_batch";
            }
            else if (receipts.GroupBy(r => r.Id, StringComparer.Ordinal).Any(g => g.Count() > 1))
            {
                lastError = "ambiguous_receipt";
            }

            // A receipt for an entry not sent, or two receipts for one entry, makes the whole
            // response unusable: nothing is marked and the first entry takes a backed-off attempt.
            if (lastError is not null)
            {
                await RecordAsync(due[0].Entry.Id, lastError, null, false, attempts, ct);
                await PublishStatusAsync(ct);
                return new PassResult(due.Count, 0, due.Count, lastError);
            }

            // ToDictionary cannot hit a duplicate key here because duplicates were rejected above.
            var byId = receipts.ToDictionary(r => r.Id, StringComparer.Ordinal);
            for (var i = 0; i < due.Count; i++)
            {
                var item = due[i];
                // An entry with no receipt leaves r null and is recorded as no_receipt.
                byId.TryGetValue(item.Entry.Id, out var r);
                if (r is not null && r.BindsExactly(item))
                {
                    // Sequential, contiguous watermark advancement only.
                    await _store.MarkSyncedAsync(item.Entry.Id, ct);
                    acked++;
                }
                else
                {
                    // Everything from this entry on counts as failed: with 10 due and a mismatch
                    // at i = 3, acked is 3 and failed is 7.
                    failed = due.Count - i;
                    // A missing receipt gives no_receipt, and a central ack that does not bind
                    // gives receipt_binding_mismatch. Any other receipt keeps its own status.
                    var status = r is null ? "no_receipt" : r.IsCentralAck ? "receipt_binding_mismatch" : r.Status;
                    var reason = r?.Reason;
                    // The receipt's reason is appended only for non-ack receipts; a central ack
                    // that failed binding reports the bare status.
                    lastError = reason is null || r!.IsCentralAck ? status : $"{status}: {reason}";
                    await RecordAsync(
                        item.Entry.Id,
                        status,
                        r is { IsCentralAck: false } ? r.Reason : null,
                        r?.IsPermanent ?? false,
                        attempts,
                        ct);
                    // Later entries stay unmarked even if their receipts match.
                    break;
                }
            }

            await PublishStatusAsync(ct);
            return new PassResult(due.Count, acked, failed, lastError);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Loads every attempt row keyed by entry ID. Rows are not deleted when an entry is acked, so
    /// callers filter by pending IDs.
    /// </summary>
    private async Task<Dictionary<string, Attempt>> AttemptsAsync(CancellationToken ct)
    {
        var map = new Dictionary<string, Attempt>(StringComparer.Ordinal);
        await using var c = await _db.OpenConnectionAsync(ct);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT entry_id, attempts, next_attempt_utc, last_status, last_reason, last_utc FROM cash_ledger_sync_attempt;";
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            map[r.GetString(0)] = new Attempt(
                r.GetInt32(1),
                DateTimeOffset.Parse(r.GetString(2), CultureInfo.InvariantCulture),
                r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4),
                DateTimeOffset.Parse(r.GetString(5), CultureInfo.InvariantCulture));
        }

        return map;
    }

    private async Task RecordAsync(
        string id,
        string status,
        string? reason,
        bool permanent,
        Dictionary<string, Attempt> attempts,
        CancellationToken ct)
    {
        // Count comes from the pass-start snapshot: with 2 prior attempts this stores 3 and asks
        // CashSyncBackoff for the delay for attempt 3.
        var count = (attempts.TryGetValue(id, out var prior) ? prior.Count : 0) + 1;
        var now = _clock();
        await using var c = await _db.OpenConnectionAsync(ct);
        await using var cmd = c.CreateCommand();
        // Upsert keeps one row per entry, overwriting count, due time, status, reason and write
        // time.
        cmd.CommandText = """
            INSERT INTO cash_ledger_sync_attempt (entry_id, attempts, next_attempt_utc, last_status, last_reason, last_utc)
            VALUES ($id, $n, $next, $s, $r, $at)
            ON CONFLICT(entry_id) DO UPDATE SET attempts = $n, next_attempt_utc = $next, last_status = $s, last_reason = $r, last_utc = $at;
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$n", count);
        // Round-trip "O" format keeps offset and full precision so AttemptsAsync can parse it
        // back.
        cmd.Parameters.AddWithValue("$next", now.Add(CashSyncBackoff.Next(count, permanent)).ToString("O"));
        cmd.Parameters.AddWithValue("$s", status);
        // A null reason is sent as DBNull.Value so the column stores SQL NULL.
        cmd.Parameters.AddWithValue("$r", (object?)reason ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$at", now.ToString("O"));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Derived status — never stored: pending count and oldest-pending age are properties of the watermark.</summary>
    public async Task<CashSyncStatus> StatusAsync(CancellationToken ct = default)
    {
        // The synced count is derived below as all entries minus unsynced ones.
        var all = await _store.ListAsync(ct);
        var pending = await _store.UnsyncedAsync(ct);
        var attempts = await AttemptsAsync(ct);
        var pendingIds = pending.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        // Only attempts for still-pending entries are considered, so an old failure on an entry
        // since synced is ignored.
        var lastFail = attempts.Where(kv => pendingIds.Contains(kv.Key)).Select(kv => kv.Value)
            .OrderByDescending(v => v.Last).FirstOrDefault();

        DateTimeOffset? lastAck = null;
        await using (var c = await _db.OpenConnectionAsync(ct))
        await using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT MAX(synced_utc) FROM cash_ledger_sync;";
            // MAX over an empty table yields DBNull rather than a string, leaving lastAck null.
            if (await cmd.ExecuteScalarAsync(ct) is string s)
            {
                lastAck = DateTimeOffset.Parse(s, CultureInfo.InvariantCulture);
            }
        }

        return new CashSyncStatus(
            pending.Count,
            all.Count - pending.Count,
            pending.Count == 0 ? null : pending.Min(p => p.CreatedUtc),
            lastFail is null ? null : lastFail.Reason is null ? lastFail.Status : $"{lastFail.Status}: {lastFail.Reason}",
            lastFail?.Last,
            lastAck);
    }

    private async Task PublishStatusAsync(CancellationToken ct)
    {
        try
        {
            // Replaces the shared static snapshot that readers of CashSyncStatus.Current see.
            CashSyncStatus.Current = await StatusAsync(ct);
        }
        catch (SqliteException)
        {
            // Disposal race: shutdown drops the delivery outcome, never booking truth.
        }
    }

    /// <summary>
    /// One cash_ledger_sync_attempt row: attempt count, when the entry is due again, last status
    /// and reason, and when it was written.
    /// </summary>
    private sealed record Attempt(int Count, DateTimeOffset NextAttempt, string Status, string? Reason, DateTimeOffset Last);

    /// <summary>
    /// Sent is the batch size attempted; Failed counts the failing entry and every entry after it.
    /// </summary>
    public sealed record PassResult(int Sent, int Acked, int Failed, string? LastError);
}
