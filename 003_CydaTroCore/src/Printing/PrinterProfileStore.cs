/*
 * Keeps one profile per queue in a single JSON file, with queue names matched ignoring case. Get
 * and Put each take the instance lock and reread the whole file, so a Put drops any earlier entry
 * for that queue, appends the new one and rewrites the full list.
 */
using System.Text.Json;

namespace CydaTro.Core.Printing;

/// <summary>
/// Profile sidecar: one stored profile per queue, kept in a JSON file.
/// </summary>
public sealed class PrinterProfileStore
{
    private readonly string _path;
    private readonly object _gate = new();
    public PrinterProfileStore(string path) => _path = path;

    public PrinterProfileTest.Profile? Get(string queue)
    {
        lock (_gate)
        {
            return ReadAll().FirstOrDefault(p => string.Equals(p.Queue, queue, StringComparison.OrdinalIgnoreCase));
        }
    }

    public void Put(PrinterProfileTest.Profile profile)
    {
        lock (_gate)
        {
            var all = ReadAll().Where(p => !string.Equals(p.Queue, profile.Queue, StringComparison.OrdinalIgnoreCase))
                .Append(profile).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(all));
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write leaves the previous file in place instead of a truncated one.
            File.Move(tmp, _path, overwrite: true);
        }
    }

    private List<PrinterProfileTest.Profile> ReadAll()
    {
        try
        {
            return !File.Exists(_path) ? [] : JsonSerializer.Deserialize<List<PrinterProfileTest.Profile>>(File.ReadAllText(_path)) ?? [];
        }
        catch (JsonException)
        {
            // Unreadable JSON reads as an empty list, so the next Put writes a file that holds
            // only the new profile.
            return [];
        }
    }
}
