using System.Text.Json;
using CydaTro.Core.Printing;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// The manual paper counts per printer name, kept in one JSON file and replaced atomically on
/// every save. A printer without a stored count is Unknown.
/// </summary>
public sealed class ManualMediaCounterStore
{
    private readonly string _dir;
    private readonly object _gate = new();

    public ManualMediaCounterStore(string? directory = null) => _dir = directory ?? AppPaths.DataDirectory;

    public string FilePath => Path.Combine(_dir, "manual-media.json");

    public ManualMediaState Load(string printer)
    {
        lock (_gate)
            return ReadAll().TryGetValue(printer, out var state) ? state : ManualMediaState.Unknown();
    }

    public void Save(string printer, ManualMediaState state)
    {
        lock (_gate)
        {
            var all = ReadAll();
            all[printer] = state;
            Directory.CreateDirectory(_dir);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(all));
            File.Move(tmp, FilePath, overwrite: true);
        }
    }

    /// <summary>A missing file is empty; an unreadable one throws, so a save never overwrites it blindly.</summary>
    private Dictionary<string, ManualMediaState> ReadAll()
        => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, ManualMediaState>>(File.ReadAllText(FilePath))
              ?? new(StringComparer.Ordinal)
            : new(StringComparer.Ordinal);
}
