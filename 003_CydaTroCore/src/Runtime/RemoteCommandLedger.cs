using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Core.Runtime;

/// <summary>
/// Durable ledger of claimed remote commands, one JSON file. Every change is written to disk
/// before it is visible; a failed write leaves the ledger unchanged and throws
/// <see cref="CommandLedgerUnavailableException"/>.
/// </summary>
public sealed class RemoteCommandLedger
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, CommandLedgerEntry> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Opens or creates the ledger. An unreadable (corrupt) ledger is moved aside and rebuilt
    /// empty from <paramref name="now"/>; so is a booth that only has the legacy last-id file,
    /// because neither can show which older commands already ran. IO failures throw.
    /// </summary>
    public RemoteCommandLedger(string path, DateTimeOffset now, string? legacyLastIdPath = null)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (File.Exists(path))
        {
            LedgerFile? file = null;
            try { file = JsonSerializer.Deserialize<LedgerFile>(File.ReadAllText(path), Json); }
            catch (JsonException) { }
            if (file?.Entries is { } entries)
            {
                _entries = entries.ToDictionary(e => e.CommandId, StringComparer.Ordinal);
                RecoveredFromCorruptionAt = file.RecoveredFromCorruptionAt;
                return;
            }
            File.Move(path, path + ".corrupt-" + now.ToUnixTimeMilliseconds(), true);
            BlockedReason = "ledger_corrupt_rebuilt";
        }
        else if (legacyLastIdPath is not null && File.Exists(legacyLastIdPath))
        {
            BlockedReason = "legacy_ledger_migrated";
        }
        else
        {
            Save(_entries);
            return;
        }
        RecoveredFromCorruptionAt = now;
        Save(_entries);
    }

    /// <summary>Why older commands cannot be verified, or null for a clean ledger.</summary>
    public string? BlockedReason { get; }

    /// <summary>Commands created before this point fail without a side effect.</summary>
    public DateTimeOffset? RecoveredFromCorruptionAt { get; }

    public CommandLedgerEntry? Get(string commandId)
    {
        lock (_gate) return _entries.TryGetValue(commandId, out var entry) ? entry.Copy() : null;
    }

    public IReadOnlyList<CommandLedgerEntry> Undelivered()
    {
        lock (_gate) return _entries.Values.Where(e => !e.Delivered).Select(e => e.Copy()).ToList();
    }

    public CommandLedgerEntry Claim(string commandId, string type, DateTimeOffset now)
    {
        var entry = new CommandLedgerEntry { CommandId = commandId, Type = type, State = CommandLedgerState.Claimed, ClaimedAt = now };
        Change(commandId, entries =>
        {
            if (entries.ContainsKey(commandId)) throw new InvalidOperationException("command_already_claimed:" + commandId);
            entries[commandId] = entry;
        });
        return entry.Copy();
    }

    /// <summary>Records the planned execution point of a restart before it is triggered.</summary>
    public void MarkScheduled(string commandId, DateTimeOffset now) =>
        Change(commandId, entries =>
        {
            var entry = Existing(entries, commandId);
            entry.State = CommandLedgerState.Scheduled;
            entry.ScheduledAt = now;
        });

    public void MarkFinal(string commandId, string status, string? error, IDictionary<string, object?>? result, DateTimeOffset now) =>
        Change(commandId, entries =>
        {
            var entry = Existing(entries, commandId);
            entry.State = CommandLedgerState.Final;
            entry.Status = status;
            entry.Error = error;
            entry.Result = result?.ToDictionary(kv => kv.Key, kv => JsonSerializer.SerializeToElement(kv.Value));
            entry.FinalAt = now;
        });

    public void MarkDelivered(string commandId, DateTimeOffset now) =>
        Change(commandId, entries =>
        {
            var entry = Existing(entries, commandId);
            entry.Delivered = true;
            entry.DeliveredAt = now;
        });

    /// <summary>Drops a non-final claim so the command can be claimed again.</summary>
    public void ReleaseReadOnlyClaim(string commandId, DateTimeOffset now) =>
        Change(commandId, entries =>
        {
            if (entries.TryGetValue(commandId, out var entry) && entry.State != CommandLedgerState.Final)
                entries.Remove(commandId);
        });

    private static CommandLedgerEntry Existing(Dictionary<string, CommandLedgerEntry> entries, string commandId) =>
        entries.TryGetValue(commandId, out var entry) ? entry : throw new InvalidOperationException("command_not_claimed:" + commandId);

    /// <summary>Applies a change to a copy, writes it, and only then makes it current.</summary>
    private void Change(string commandId, Action<Dictionary<string, CommandLedgerEntry>> change)
    {
        lock (_gate)
        {
            var next = _entries.ToDictionary(kv => kv.Key, kv => kv.Value.Copy(), StringComparer.Ordinal);
            change(next);
            try { Save(next); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new CommandLedgerUnavailableException("command_ledger_write_failed:" + commandId, ex);
            }
            _entries = next;
        }
    }

    private void Save(Dictionary<string, CommandLedgerEntry> entries)
    {
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(new LedgerFile
        {
            RecoveredFromCorruptionAt = RecoveredFromCorruptionAt,
            Entries = entries.Values.ToList(),
        }, Json));
        File.Move(tmp, _path, true);
    }

    private sealed class LedgerFile
    {
        [JsonPropertyName("recovered_from_corruption_at")] public DateTimeOffset? RecoveredFromCorruptionAt { get; init; }
        [JsonPropertyName("entries")] public List<CommandLedgerEntry>? Entries { get; init; }
    }
}
