/*
 * Keeps a file-backed record of print requests, keyed by request id, so that one request is not
 * sent to the printer twice. A caller first calls Claim. Claim answers Submit only for an id it
 * has never seen or one that was rejected before. The caller then records progress with
 * MarkStarted, MarkSubmitted or MarkRejected. Every change happens under one lock and rewrites the
 * whole file; when the write fails, the in-memory entry is put back, so memory and file stay in
 * step. If the ledger file cannot be read at startup, all later claims and writes are blocked.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CydaTro.Core.Printing;

public readonly record struct PrintClaimVerdict(PrintClaimDecision Decision, PrintRequestEntry? Entry);

public sealed class PrintRequestLedger
{
    /// <summary>
    /// Ids must be 8 to 128 characters of ASCII letters, digits, dot, underscore, colon or hyphen;
    /// any other id makes Claim answer Invalid.
    /// </summary>
    private static readonly Regex ValidId = new("^[A-Za-z0-9._:-]{8,128}$", RegexOptions.Compiled);
    /// <summary>
    /// Prune drops entries in any state other than Claimed or Started once they are older than
    /// this.
    /// </summary>
    private static readonly TimeSpan RetainTerminal = TimeSpan.FromDays(30);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, PrintRequestEntry> _entries = new(StringComparer.Ordinal);

    public PrintRequestLedger(string path)
    {
        _path = path;
        Load();
    }

    public static bool IsValidId(string? id) => id is not null && ValidId.IsMatch(id);

    /// <summary>
    /// Only Load sets this, when the file is unreadable. After that, Claim returns StorageFailed
    /// and Save writes nothing for the rest of this instance's life.
    /// </summary>
    public string? BlockedReason { get; private set; }
    public PrintClaimVerdict Claim(string requestId, string printer, DateTimeOffset? now = null)
        => Claim(requestId, printer, null, null, now);

    public PrintClaimVerdict Claim(
        string requestId,
        string printer,
        string? payloadSha256,
        string? kind,
        DateTimeOffset? now = null)
    {
        if (!IsValidId(requestId) || string.IsNullOrWhiteSpace(printer))
            return new(PrintClaimDecision.Invalid, null);
        if (payloadSha256 is not null && !IsSha256(payloadSha256))
            return new(PrintClaimDecision.Invalid, null);
        var stamp = now ?? DateTimeOffset.UtcNow;
        lock (_gate)
        {
            if (BlockedReason is not null) return new(PrintClaimDecision.StorageFailed, null);
            if (_entries.TryGetValue(requestId, out var existing))
            {
                // && binds tighter than ||, so this is a conflict when the printer differs (case
                // ignored) or when both hashes are known and differ. A stored null hash never
                // conflicts.
                if (!string.Equals(existing.Printer, printer, StringComparison.OrdinalIgnoreCase) ||
                    existing.PayloadSha256 is not null && payloadSha256 is not null &&
                        !string.Equals(existing.PayloadSha256, payloadSha256, StringComparison.OrdinalIgnoreCase))
                    return new(PrintClaimDecision.Conflict, existing);
                // Started and Claimed entries may already have a job in the spooler, so the caller
                // gets Uncertain instead of a second Submit.
                if (existing.State == PrintRequestState.Started)
                    return new(PrintClaimDecision.Uncertain, existing);
                if (existing.State == PrintRequestState.Submitted)
                    return new(PrintClaimDecision.ReturnSubmitted, existing);
                if (existing.State == PrintRequestState.Claimed)
                    return new(PrintClaimDecision.Uncertain, existing);
            }
            // This point is reached for unknown ids and for Rejected entries, which get
            // overwritten by a fresh Claimed entry. Pruning runs first so its removals are saved
            // in the same write.
            Prune(stamp);
            var previous = existing;
            var entry = new PrintRequestEntry(requestId, PrintRequestState.Claimed, null, null, printer, null, stamp,
                payloadSha256?.ToLowerInvariant(), kind);
            _entries[requestId] = entry;
            if (!Save())
            {
                // Restores the earlier state. The entry returned with StorageFailed describes a
                // claim that was never stored.
                if (previous is null) _entries.Remove(requestId);
                else _entries[requestId] = previous;
                return new(PrintClaimDecision.StorageFailed, entry);
            }
            return new(PrintClaimDecision.Submit, entry);
        }
    }

    public bool MarkStarted(string requestId, string jobName, int jobId, DateTimeOffset? now = null)
    {
        // Zero and negative ids are refused, which keeps stored ids consistent with the JobId > 0
        // test in WithJobIdSince.
        if (jobId <= 0) return false;
        lock (_gate)
        {
            if (!_entries.TryGetValue(requestId, out var current) || current.State != PrintRequestState.Claimed) return false;
            _entries[requestId] = current with { State = PrintRequestState.Started, JobName = jobName, JobId = jobId, UpdatedUtc = now ?? DateTimeOffset.UtcNow };
            if (Save()) return true;
            _entries[requestId] = current;
            return false;
        }
    }

    public bool MarkSubmitted(string requestId, string jobName, int? jobId, string printer, DateTimeOffset? now = null)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(requestId, out var current)) return false;
            // A job id that differs from the stored one is refused, and a null jobId keeps the
            // stored id. For example, stored 42 with new 43 returns false, while stored 42 with
            // new null becomes Submitted with 42.
            if (current.JobId is { } oldId && jobId is { } newId && oldId != newId) return false;
            _entries[requestId] = current with
            {
                State = PrintRequestState.Submitted,
                JobName = jobName,
                JobId = jobId ?? current.JobId,
                Printer = printer,
                Error = null,
                UpdatedUtc = now ?? DateTimeOffset.UtcNow
            };
            if (Save()) return true;
            _entries[requestId] = current;
            return false;
        }
    }
    public bool MarkRejected(string requestId, string error, DateTimeOffset? now = null, PrintFault? fault = null)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(requestId, out var current)) return false;
            // Once a job id is stored the job may print, so the entry can no longer be rejected.
            // This keeps a job-bearing entry out of the Rejected state, which Claim would let
            // through again.
            if (current.JobId is not null) return false;
            _entries[requestId] = current with
            {
                State = PrintRequestState.Rejected,
                Error = error,
                Fault = fault ?? current.Fault,
                UpdatedUtc = now ?? DateTimeOffset.UtcNow
            };
            if (Save()) return true;
            _entries[requestId] = current;
            return false;
        }
    }

    public IReadOnlyList<PrintRequestEntry> WithJobIdSince(DateTimeOffset since)
    {
        lock (_gate)
            return [.. _entries.Values.Where(e =>
                e.JobId is > 0
                && e.State is PrintRequestState.Submitted or PrintRequestState.Started
                && e.UpdatedUtc >= since)];
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case; Claim stores the lowercase form.
    /// </summary>
    public static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);
    public PrintRequestEntry? Find(string requestId)
    {
        lock (_gate) return _entries.TryGetValue(requestId, out var entry) ? entry : null;
    }

    private void Prune(DateTimeOffset now)
    {
        // Claimed and Started entries are kept at any age because their outcome is unknown. ToList
        // copies the keys first, since the dictionary cannot change while it is being enumerated.
        foreach (var old in _entries.Where(pair => pair.Value.State is not (PrintRequestState.Claimed or PrintRequestState.Started) && now - pair.Value.UpdatedUtc > RetainTerminal).Select(pair => pair.Key).ToList())
            _entries.Remove(old);
    }

    private void Load()
    {
        if (!File.Exists(_path)) return;
        try
        {
            var entries = JsonSerializer.Deserialize<List<PrintRequestEntry>>(File.ReadAllText(_path), Json)
                          ?? throw new JsonException("print_ledger_null");
            foreach (var entry in entries)
            {
                // A null entry, a bad id, an undefined state or a duplicate id rejects the whole
                // file instead of loading part of it.
                if (entry is null || !IsValidId(entry.RequestId) || !Enum.IsDefined(entry.State))
                    throw new JsonException("print_ledger_entry_invalid");
                if (!_entries.TryAdd(entry.RequestId, entry))
                    throw new JsonException("print_ledger_duplicate");
            }
        }
        catch (Exception ex)
        {
            // Nothing from the bad file stays loaded. A copy is kept beside it with a .corrupt
            // suffix, and a failed copy is ignored.
            _entries.Clear();
            BlockedReason = "print_ledger_corrupt:" + ex.GetType().Name;
            try { File.Copy(_path, _path + ".corrupt", true); } catch { }
        }
    }

    private bool Save()
    {
        if (BlockedReason is not null) return false;
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The full list is written to a temporary file and flushed to disk. Only then does
            // that file replace the ledger, so the existing file is not overwritten by a partly
            // written one.
            var temp = _path + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, _entries.Values.ToList(), Json);
                stream.Flush(true);
            }
            File.Move(temp, _path, true);
            return true;
        }
        catch { return false; }
    }
}
