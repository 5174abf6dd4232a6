/*
 * Keeps payment intents in memory and mirrors every change to a JSON file, so that Arm, Consume,
 * Cancel and expiry survive restarts. All public members work under one lock. Each change is
 * applied to the dictionary first and saved next, and an explicit operation that fails to save is
 * rolled back. If the file exists but cannot be read or breaks the one-armed rule, the journal
 * clears itself and sets BlockedReason. Active then returns null and every state change returns
 * false until a new instance loads a good file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Core.Payments;

/// <summary>Persistent Nayax intent lifecycle. At most one armed intent exists at a time.</summary>
public sealed class NayaxIntentJournal
{
    /// <summary>
    /// Save writes this path plus ".tmp" first and then moves that file over this one.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Guards _items and BlockedReason.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, NayaxIntentRecord> _items = new(StringComparer.Ordinal);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public NayaxIntentJournal(string path)
    {
        _path = path;
        Load();
    }

    /// <summary>
    /// Set only by Load and never cleared, so a blocked journal stays blocked for the life of the
    /// instance.
    /// </summary>
    public string? BlockedReason { get; private set; }

    public NayaxIntentRecord? Get(string intentId)
    {
        lock (_gate) return _items.TryGetValue(intentId, out var i) ? i : null;
    }

    /// <summary>
    /// Due intents are expired before the search, so an intent past its expiry is never returned.
    /// </summary>
    public NayaxIntentRecord? Active(long nowUnixMs)
    {
        lock (_gate)
        {
            if (BlockedReason is not null) return null;
            ExpireDueLocked(nowUnixMs);
            return _items.Values.FirstOrDefault(i => i.State == NayaxIntentState.Armed);
        }
    }

    /// <summary>Persists first and only then exposes the new Armed record. Fails closed on disk errors.</summary>
    public bool Arm(NayaxIntentRecord intent, long nowUnixMs)
    {
        lock (_gate)
        {
            if (BlockedReason is not null) return false;
            // An expiry at or before now, or a zero or negative amount, is rejected before any
            // state changes.
            if (string.IsNullOrWhiteSpace(intent.IntentId)
                || intent.ExpiresAtUnixMs <= nowUnixMs || intent.AmountCents <= 0) return false;
            ExpireDueLocked(nowUnixMs);
            if (_items.Values.Any(i => i.State == NayaxIntentState.Armed)) return false;
            // Any known id is refused whatever its state, so a consumed or canceled id cannot be
            // armed again while it is still in memory.
            if (_items.ContainsKey(intent.IntentId)) return false;
            // The stored state is forced to Armed, whatever state the caller passed.
            _items[intent.IntentId] = intent with { State = NayaxIntentState.Armed };
            if (Save()) return true;
            // Rolls back so memory never shows an Armed record that the file lacks.
            _items.Remove(intent.IntentId);
            return false;
        }
    }

    public bool Consume(string intentId, string pulseKey, long nowUnixMs)
    {
        lock (_gate)
        {
            if (BlockedReason is not null) return false;
            if (!_items.TryGetValue(intentId, out var i)) return false;
            // Retries are idempotent, so Consume("a", "p1") after a successful Consume("a", "p1")
            // returns true. With "p2" it returns false.
            if (i.State == NayaxIntentState.Consumed) return i.ConsumedByPulseKey == pulseKey;
            // An expired record that has not yet been swept is refused here but left Armed.
            if (i.State != NayaxIntentState.Armed || i.ExpiresAtUnixMs <= nowUnixMs) return false;
            _items[intentId] = i with
            {
                State = NayaxIntentState.Consumed,
                ConsumedByPulseKey = pulseKey,
                ClosedAtUnixMs = nowUnixMs,
            };
            if (Save()) return true;
            _items[intentId] = i;
            return false;
        }
    }

    public bool Cancel(string intentId, string reason, long nowUnixMs)
    {
        lock (_gate)
        {
            if (BlockedReason is not null) return false;
            if (!_items.TryGetValue(intentId, out var i) || i.State != NayaxIntentState.Armed) return false;
            _items[intentId] = i with { State = NayaxIntentState.Canceled, CloseReason = reason, ClosedAtUnixMs = nowUnixMs };
            if (Save()) return true;
            _items[intentId] = i;
            return false;
        }
    }

    private void ExpireDueLocked(long now)
    {
        // The list is materialized first because the loop below replaces dictionary entries.
        var due = _items.Values.Where(i => i.State == NayaxIntentState.Armed && i.ExpiresAtUnixMs <= now).ToList();
        if (due.Count == 0) return;
        foreach (var d in due)
            _items[d.IntentId] = d with { State = NayaxIntentState.Expired, CloseReason = "expired", ClosedAtUnixMs = now };
        // The save result is ignored, so the expiry stays in memory even when the disk write
        // fails.
        Save();
    }

    private void Load()
    {
        // A missing file starts an empty, unblocked journal.
        if (!File.Exists(_path)) return;
        try
        {
            var list = JsonSerializer.Deserialize<List<NayaxIntentRecord>>(File.ReadAllText(_path), Json)
                ?? throw new InvalidDataException("leeg");
            foreach (var i in list)
            {
                // One bad record, an undefined state or a duplicate id rejects the whole file, not
                // just that entry.
                if (string.IsNullOrWhiteSpace(i.IntentId)
                    || !Enum.IsDefined(typeof(NayaxIntentState), i.State)
                    || _items.ContainsKey(i.IntentId)) throw new InvalidDataException("ongeldige regel");
                _items[i.IntentId] = i;
            }
            if (_items.Values.Count(i => i.State == NayaxIntentState.Armed) > 1)
                throw new InvalidDataException("meerdere actieve intenties");
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Drops records added before the failing entry, so nothing from a bad file survives.
            _items.Clear();
            BlockedReason = "intent_journal_unreadable:" + ex.GetType().Name;
        }
    }

    private bool Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // At most 200 records are written, Armed ones first and then the newest by
            // CreatedAtUnixMs. With 201 closed records, the oldest is left out of the file but
            // stays in memory until the next load.
            var values = _items.Values
                .OrderByDescending(i => i.State == NayaxIntentState.Armed)
                .ThenByDescending(i => i.CreatedAtUnixMs)
                .Take(200)
                .ToList();
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(values, Json));
            // The move replaces the file in one step, so a failed write leaves the old file and a
            // stray ".tmp".
            File.Move(tmp, _path, true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only these exception types become false, which callers use to roll back. Any other
            // exception propagates.
            return false;
        }
    }
}
