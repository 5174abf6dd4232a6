using System.Text;
using System.Text.Json;

namespace CydaTro.Core.Payments;

/// <summary>Durable record of Purchase references and outcomes: the sole basis of
/// reconciliation. Every state change is appended and flushed to disk before it takes
/// effect, so a restart sees the last approved, committed or credited state of each
/// session.</summary>
public sealed class PayterJournal
{
    /// <summary>
    /// One record per state change; the line format is this record serialised as JSON.
    /// </summary>
    public sealed record Entry(uint SessionId, long AmountCents, uint Reference,
        string State, DateTimeOffset At);

    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<uint, Entry> _sessions = [];
    private uint _nextRef = 1;

    /// <summary>
    /// Replay keeps the last line written for each session, because the in-memory map is rebuilt
    /// without the rank check. A missing file starts an empty journal with references from 1.
    /// </summary>
    public PayterJournal(string path)
    {
        _path = path;
        if (!File.Exists(path)) return;
        foreach (var line in File.ReadLines(path))
        {
            try
            {
                var entry = JsonSerializer.Deserialize<Entry>(line);
                if (entry is null) continue;
                _sessions[entry.SessionId] = entry;
                // Records with references 3 and 9 give a next reference of 10, so a restart never
                // hands out a reference already written.
                _nextRef = Math.Max(_nextRef, entry.Reference + 1);
            }
            catch (JsonException)
            {
                // A torn final record is the expected crash artifact: ignore it.
            }
        }
    }

    /// <summary>Next unused Purchase reference. References only increase, so a durable
    /// unresolved reference is never reused.</summary>
    public uint NextReference()
    {
        lock (_gate) return _nextRef++;
    }

    public Entry? Get(uint sid)
    {
        lock (_gate) return _sessions.GetValueOrDefault(sid);
    }

    /// <summary>State transition with fsync. States never move backwards, and credited,
    /// voided and rejected sessions are final.</summary>
    public bool Mark(uint sid, long amount, uint reference, string state, DateTimeOffset at)
    {
        // A record at a lower rank than the current state is stale: credit callbacks,
        // notifications and recovery replay can arrive in any order, and a late "approved"
        // must not re-arm a credited session.
        int Rank(string s) => s switch
        {
            "approved" => 1, "unresolved" => 2, "committed" => 3,
            "credited" or "voided" or "rejected" => 4,
            _ => 0,
        };
        lock (_gate)
        {
            // Equal rank also refuses, so a second "approved" for the same session returns false.
            // The terminal treats that as a duplicate.
            if (_sessions.TryGetValue(sid, out var prev)
                && (Rank(prev.State) > Rank(state)
                    || (Rank(prev.State) == Rank(state) && state != "unresolved")))
                return false;
            if (prev is { State: "credited" or "voided" or "rejected" }) return false;
            var entry = new Entry(sid, amount, reference, state, at);
            string? dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using var fs = new FileStream(_path, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.Read);
            string prefix = "";
            if (fs.Length > 0)
            {
                fs.Seek(-1, SeekOrigin.End);
                if (fs.ReadByte() != '\n') prefix = "\n";
            }
            fs.Seek(0, SeekOrigin.End);
            fs.Write(Encoding.UTF8.GetBytes(prefix + JsonSerializer.Serialize(entry) + "\n"));
            fs.Flush(flushToDisk: true); // fdatasync: entry survives power loss.
            // Memory changes only after the flush; if the write throws, the previous state stays
            // current.
            _sessions[sid] = entry;
            return true;
        }
    }

    /// <summary>
    /// Each list is a copy taken under the lock, so callers can iterate while Mark runs.
    /// </summary>
    public IReadOnlyList<Entry> OpenApprovals
    {
        get { lock (_gate) return _sessions.Values.Where(e => e.State == "approved").ToList(); }
    }
    public IReadOnlyList<Entry> CommittedNotCredited
    {
        get { lock (_gate) return _sessions.Values.Where(e => e.State == "committed").ToList(); }
    }
    public IReadOnlyList<Entry> Unresolved
    {
        get { lock (_gate) return _sessions.Values.Where(e => e.State == "unresolved").ToList(); }
    }
}
