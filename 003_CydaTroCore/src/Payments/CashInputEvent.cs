/*
 * Keeps an append-only JSON-lines ledger of cash-input events and rebuilds its in-memory state by
 * replaying every row when constructed. Record, MarkCredited, FormGroup, MarkGroupGranted and
 * MarkReview each append a row tagged "in", "credited", "group", "granted" or "review" before
 * changing the dictionaries, all under one lock. An event leaves pending credit once it is
 * credited, joins a card-payment group, or is put under review. Grouped events become credited
 * when their group is granted. The query properties return snapshots sorted by sequence.
 */
namespace CydaTro.Core.Payments;

/// Raw cash-input receipt evidence.
/// `Review` means ordinary credit is blocked pending operator review.
public sealed record CashInputEvent
{
    public required string Id { get; init; }
    public required DateTimeOffset ReceivedAt { get; init; }
    public required long LocalSeq { get; init; }
    public required string Raw { get; init; }
    public required int Units { get; init; }
    public int? Channel { get; init; }
    public required long AmountCents { get; init; }
    public required string Mode { get; init; }
    public string? Ambiguity { get; init; }
    public bool Credited { get; init; }
    /// Active price per unit when this event was logged.
    public int? PriceCents { get; init; }
    public string? Group { get; init; }
    public string? Review { get; init; }
    public string? Source { get; init; }
}

public sealed class CashInputLedger
{
    readonly string _path;
    /// <summary>
    /// Highest LocalSeq seen so far; replay takes the maximum over "in" rows, so rows with
    /// sequences 3 and 7 make the next Record use 8.
    /// </summary>
    long _seq;

    public CashInputLedger(string path)
    {
        _path = path;
        // A missing file means an empty ledger; Append creates it on the first write.
        if (!File.Exists(path)) return;
        using (var f = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
        {
            // If the file does not end in a newline, one is added so the next appended row starts
            // on its own line instead of joining the trailing text.
            if (f.Length > 0)
            {
                f.Seek(-1, SeekOrigin.End);
                if (f.ReadByte() != '\n')
                {
                    f.WriteByte((byte)'\n');
                    f.Flush(true);
                }
            }
        }
        // Rows are applied in file order, so "credited", "group", "granted" and "review" rows only
        // affect events loaded by earlier rows; ids not yet known are ignored.
        foreach (var c in File.ReadLines(path))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(c);
                var root = doc.RootElement;
                switch (root.GetProperty("k").GetString())
                {
                    case "in":
                        var e = System.Text.Json.JsonSerializer.Deserialize<CashInputEvent>(root.GetProperty("e").GetRawText())!;
                        _events[e.Id] = e; _seq = Math.Max(_seq, e.LocalSeq);
                        break;
                    case "credited":
                        if (_events.TryGetValue(root.GetProperty("id").GetString()!, out var ce))
                            _events[ce.Id] = ce with { Credited = true };
                        break;
                    case "group":
                        var g = System.Text.Json.JsonSerializer.Deserialize<Ci2CardPayment>(root.GetProperty("g").GetRawText())!;
                        // A repeated group key keeps the first group read.
                        if (!_groups.ContainsKey(g.Key)) ApplyGroup(g);
                        break;
                    case "granted":
                        if (_groups.TryGetValue(root.GetProperty("key").GetString()!, out var gg))
                            ApplyGranted(gg);
                        break;
                    case "review":
                        var reason = root.GetProperty("reason").GetString()!;
                        foreach (var id in root.GetProperty("ids").EnumerateArray())
                            if (_events.TryGetValue(id.GetString()!, out var re) && re.Group is null)
                                _events[re.Id] = re with { Review = reason };
                        break;
                }
            }
            catch (System.Text.Json.JsonException) { }
        }
    }

    readonly object _gate = new();
    readonly Dictionary<string, CashInputEvent> _events = new(StringComparer.Ordinal);
    readonly Dictionary<string, Ci2CardPayment> _groups = new(StringComparer.Ordinal);
    readonly HashSet<string> _granted = new(StringComparer.Ordinal);

    public IReadOnlyList<CashInputEvent> All { get { lock (_gate) return [.. _events.Values.OrderBy(e => e.LocalSeq)]; } }
    /// <summary>
    /// Only live events that are uncredited, unambiguous, ungrouped and not under review qualify.
    /// </summary>
    public IReadOnlyList<CashInputEvent> PendingCredit { get { lock (_gate) return [.. _events.Values.Where(e => e.Mode == "live" && !e.Credited && e.Ambiguity is null && e.Group is null && e.Review is null).OrderBy(e => e.LocalSeq)]; } }
    /// <summary>
    /// Groups whose key has no "granted" row, oldest FirstSeq first.
    /// </summary>
    public IReadOnlyList<Ci2CardPayment> PendingCardGroups { get { lock (_gate) return [.. _groups.Values.Where(g => !_granted.Contains(g.Key)).OrderBy(g => g.FirstSeq)]; } }
    public IReadOnlyList<CashInputEvent> InReview { get { lock (_gate) return [.. _events.Values.Where(e => e.Review is not null).OrderBy(e => e.LocalSeq)]; } }

    public void FormGroup(Ci2CardPayment g)
    {
        lock (_gate)
        {
            // A known key returns silently and writes nothing.
            if (_groups.ContainsKey(g.Key)) return;
            // Every member must exist and be ungrouped, uncredited and not under review; otherwise
            // this throws before any row is written.
            if (g.EventIds.Any(id => !_events.TryGetValue(id, out var e) || e.Group is not null || e.Credited || e.Review is not null))
                throw new InvalidOperationException("ci2_group_conflict");
            Append(new { k = "group", g }); ApplyGroup(g);
        }
    }

    public void MarkGroupGranted(string key)
    {
        lock (_gate)
        {
            // Unknown or already granted keys are no-ops, so granting twice writes one row.
            if (!_groups.TryGetValue(key, out var g) || _granted.Contains(key)) return;
            Append(new { k = "granted", key }); ApplyGranted(g);
        }
    }

    public void MarkReview(IReadOnlyList<string> ids, string reason)
    {
        lock (_gate)
        {
            // Only eligible ids are logged; with ids a and b where b is credited, the row lists
            // just a, so replay reapplies exactly this set.
            var affected = ids.Where(id => _events.TryGetValue(id, out var e)
                && e.Group is null && e.Review is null && !e.Credited).ToList();
            if (affected.Count == 0) return;
            Append(new { k = "review", ids = affected, reason });
            foreach (var id in affected) _events[id] = _events[id] with { Review = reason };
        }
    }

    void ApplyGroup(Ci2CardPayment g)
    {
        _groups[g.Key] = g;
        // Member ids missing from the ledger are skipped.
        foreach (var id in g.EventIds) if (_events.TryGetValue(id, out var e)) _events[id] = e with { Group = g.Key };
    }

    void ApplyGranted(Ci2CardPayment g)
    {
        _granted.Add(g.Key);
        // Marks every known member event credited.
        foreach (var id in g.EventIds) if (_events.TryGetValue(id, out var e)) _events[id] = e with { Credited = true };
    }

    public CashInputEvent Record(
        DateTimeOffset at,
        string raw,
        int units,
        int? channel,
        long cents,
        string mode,
        string? ambiguity,
        string? source = null,
        int? priceCents = null)
    {
        lock (_gate)
        {
        // Id is a 32-hex-digit GUID; the pre-increment gives each new event the next sequence
        // number.
        var e = new CashInputEvent { Id = Guid.NewGuid().ToString("n"), ReceivedAt = at,
            LocalSeq = ++_seq,
            Raw = raw,
            Units = units,
            Channel = channel,
            AmountCents = cents,
            Mode = mode,
            Ambiguity = ambiguity,
            Source = source,
            PriceCents = priceCents };
        // The row is written before the dictionary changes, so if Append throws the event is not
        // kept in memory either.
        Append(new { k = "in", e });
        _events[e.Id] = e;
        return e;
        }
    }

    public void MarkCredited(string id)
    {
        lock (_gate)
        {
            // Unknown or already credited ids write nothing.
            if (!_events.TryGetValue(id, out var e) || e.Credited) return;
            Append(new { k = "credited", id });
            _events[id] = e with { Credited = true };
        }
    }

    void Append(object row)
    {
        var dir = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, so nothing is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var f = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
        // One serialized object per line; Flush(true) asks the OS to write it through to disk.
        var b = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(row) + "\n");
        f.Write(b);
        f.Flush(true);
    }
}
/// <summary>
/// A card-payment group: Key identifies it, EventIds lists its member events, and FirstSeq orders
/// pending groups.
/// </summary>
public sealed record Ci2CardPayment(string Key, string Source, long AmountCents, long FirstSeq, IReadOnlyList<string> EventIds);
