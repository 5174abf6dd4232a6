using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Core.Payments;

/// <summary>Sleutel: sessie + sequence (zie <see cref="NayaxPulseOutbox.KeyOf"/>).</summary>
public sealed record NayaxPulseOutboxEntry
{
    /// <summary>
    /// Must equal KeyOf(BridgeSession, Sequence). For example, session "abc" with sequence 7 gives
    /// "abc:7"; any other value blocks the whole outbox on load.
    /// </summary>
    public string Key { get; init; } = string.Empty;
    public string BridgeSession { get; init; } = string.Empty;
    public long Sequence { get; init; }
    public int DurationMs { get; init; }
    public string? Signal { get; init; }
    public int AmountCents { get; init; }
    public long ObservedAtMs { get; init; }
    public NayaxPulseOutboxState State { get; init; }
    public int Attempts { get; init; }
    public string? LastReason { get; init; }
    public string? CreditId { get; init; }
    public long UpdatedAtMs { get; init; }
    public string? Source { get; init; }
    public string? IntentId { get; init; }
    public string? DevicePath { get; init; }
    public string? OwnerTenant { get; init; }
    public string? OwnerDevice { get; init; }
    public string? OwnerEnrollment { get; init; }
    public string? ConfigHash { get; init; }
    public string? TerminalKey { get; init; }
}

/// <summary>
/// Keeps pulses in one JSON file. Every change rewrites the whole file under _gate, and the
/// in-memory state is rolled back if the write fails.
/// </summary>
public sealed class NayaxPulseOutbox
{
    /// <summary>
    /// Enums are read and written as names only. A file holding numeric states fails to load and
    /// blocks the outbox.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(null, allowIntegerValues: false) },
    };

    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, NayaxPulseOutboxEntry> _entries = new(StringComparer.Ordinal);

    /// <summary>Telt de entries waarvan de bron exact (ordinaal) gelijk is aan
    /// <paramref name="source"/>.</summary>
    public static int CountPendingFrom(IEnumerable<NayaxPulseOutboxEntry> pending, string source)
        => pending.Count(e => string.Equals(e.Source, source, StringComparison.Ordinal));

    public NayaxPulseOutbox(string path)
    {
        _path = path;
        Load();
    }

    /// <summary>Niet-null bij onleesbaar bestand: pulsen worden dan niet vastgelegd en
    /// falen zichtbaar - nooit stilzwijgend weggegooid.</summary>
    public string? BlockedReason { get; private set; }

    /// <summary>Sleutel uit sessie en sequence.</summary>
    public static string KeyOf(string bridgeSession, long sequence) => $"{bridgeSession}:{sequence}";

    /// <summary>Bestaande entries bewaren hun eerdere uitkomst (dedupe). Schrijffout:
    /// false, en de nieuwe entry wordt niet bewaard.</summary>
    public bool Record(NayaxPulseOutboxEntry entry, NayaxPulseOutboxState initial = NayaxPulseOutboxState.Pending, string? reason = null)
    {
        lock (_gate)
        {
            if (BlockedReason != null) return false;
            // A known key returns true without touching the stored entry, so a repeated pulse is
            // counted once and keeps its first outcome.
            if (_entries.ContainsKey(entry.Key)) return true;
            // State, reason and Attempts come from this call, not from the caller's entry.
            var stored = entry with { State = initial, LastReason = reason, Attempts = 0 };
            _entries[entry.Key] = stored;
            if (!Save())
            {
                // Removing the entry keeps memory in line with the file that failed to update.
                _entries.Remove(entry.Key);
                return false;
            }
            return true;
        }
    }

    /// <summary>Pending-entries in volgorde van observatie; leeg bij blokkade.</summary>
    public IReadOnlyList<NayaxPulseOutboxEntry> Pending()
    {
        lock (_gate) return BlockedReason == null
            ? _entries.Values.Where(e => e.State == NayaxPulseOutboxState.Pending).OrderBy(e => e.ObservedAtMs).ToList()
            : Array.Empty<NayaxPulseOutboxEntry>();
    }

    /// <summary>Alle onopgeloste entries in volgorde van observatie.</summary>
    public IReadOnlyList<NayaxPulseOutboxEntry> Unresolved()
    {
        // Needs no blocked check: a blocked outbox has no entries.
        lock (_gate) return _entries.Values
            .Where(e => e.State == NayaxPulseOutboxState.Unresolved)
            .OrderBy(e => e.ObservedAtMs).ToList();
    }

    public NayaxPulseOutboxEntry? Get(string key)
    {
        lock (_gate) return _entries.TryGetValue(key, out var e) ? e : null;
    }

    /// <summary>Sleutels van opgeloste entries met een creditid voor deze bron; leeg bij
    /// blokkade.</summary>
    public IReadOnlyList<string> ResolvedKeysFor(string source)
    {
        lock (_gate) return BlockedReason == null
            ? _entries.Values.Where(e => e.Source == source
                        && e.State == NayaxPulseOutboxState.Resolved
                        && !string.IsNullOrWhiteSpace(e.CreditId))
                .Select(e => e.Key).ToArray()
            : Array.Empty<string>();
    }

    /// <summary>Resultaat vastleggen. Alleen Pending-entries veranderen; elke aanroep telt
    /// als poging. false bij blokkade, onbekende sleutel of schrijffout: de state blijft
    /// dan ongewijzigd. <paramref name="creditId"/> overschrijft alleen als hij niet null is.</summary>
    public bool Apply(string key, NayaxPulseDisposition disposition, string? reason, string? creditId, long nowMs)
    {
        lock (_gate)
        {
            if (BlockedReason != null || !_entries.TryGetValue(key, out var current)) return false;
            // A settled entry returns true without counting an attempt, so a late result cannot
            // overwrite its outcome.
            if (current.State != NayaxPulseOutboxState.Pending) return true;
            var state = disposition switch
            {
                NayaxPulseDisposition.Resolved => NayaxPulseOutboxState.Resolved,
                NayaxPulseDisposition.Unresolved => NayaxPulseOutboxState.Unresolved,
                NayaxPulseDisposition.BlockedAtReceipt => NayaxPulseOutboxState.BlockedAtReceipt,
                // RetryLater en NotRecorded: de entry blijft Pending.
                _ => NayaxPulseOutboxState.Pending,
            };
            var next = current with
            {
                State = state,
                Attempts = current.Attempts + 1,
                LastReason = reason,
                CreditId = creditId ?? current.CreditId,
                UpdatedAtMs = nowMs,
            };
            _entries[key] = next;
            // The previous entry is put back so memory matches the unchanged file.
            if (!Save()) { _entries[key] = current; return false; }
            return true;
        }
    }

    /// <summary>Transportfouten en tijdelijke ledgerfouten worden RetryLater, bekende
    /// afgeronde redenen Resolved, al het andere Unresolved.</summary>
    public static NayaxPulseDisposition Classify(bool transportFailed, bool ok, string? creditId, string? reason)
    {
        if (transportFailed) return NayaxPulseDisposition.RetryLater;
        // A success without a creditid cannot be matched to a credit, so it stays visible as
        // Unresolved.
        if (ok) return string.IsNullOrWhiteSpace(creditId)
            ? NayaxPulseDisposition.Unresolved   // geregistreerd zonder creditid
            : NayaxPulseDisposition.Resolved;
        return reason switch
        {
            "payment_ledger_unavailable" or "payment_recovery_in_progress" => NayaxPulseDisposition.RetryLater,
            "credit_already_consumed" or "duplicate_ignored" => NayaxPulseDisposition.Resolved,
            // Testmodus: bewust niet geboekt, geldt als afgerond.
            "test_mode" => NayaxPulseDisposition.Resolved,
            _ => NayaxPulseDisposition.Unresolved,
        };
    }

    private void Load()
    {
        // A missing file means an empty outbox, not a blocked one.
        if (!File.Exists(_path)) return;
        try
        {
            var loaded = JsonSerializer.Deserialize<List<NayaxPulseOutboxEntry>>(File.ReadAllText(_path), Json)
                ?? throw new InvalidDataException("leeg");
            foreach (var e in loaded)
            {
                // De sleutel moet overeenkomen met sessie en sequence van de regel zelf;
                // een afwijkende, ongeldige of dubbele regel blokkeert de outbox.
                if (string.IsNullOrWhiteSpace(e.Key) || string.IsNullOrWhiteSpace(e.BridgeSession)
                    || e.Key != KeyOf(e.BridgeSession, e.Sequence)
                    || !Enum.IsDefined(e.State) || _entries.ContainsKey(e.Key)) throw new InvalidDataException("ongeldige regel");
                _entries[e.Key] = e;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Entries read before the failure are discarded, so nothing from a bad file is used.
            _entries.Clear();
            BlockedReason = "pulse_outbox_unreadable:" + ex.GetType().Name;
        }
    }

    private bool Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            // A path without a directory part is written relative to the working directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writing to a temporary file and then moving it replaces the file as a whole. A
            // failed write leaves the previous file in place.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_entries.Values.ToList(), Json));
            File.Move(temp, _path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
