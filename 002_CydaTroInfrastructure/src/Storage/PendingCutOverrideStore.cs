/*
 * Keeps one pending cut override as a JSON file in the data directory, with every operation
 * serialized through a single lock. Load treats a missing file as no override. A file that fails
 * to parse, or that has a blank cut mode, counts as unreadable. Save writes a temporary file and
 * swaps it into place, then reads the result back and throws if it does not equal the saved value.
 * Clear deletes the file.
 */
using System.Text.Json;
using CydaTro.Core.Printing;

namespace CydaTro.Infrastructure.Storage;

public sealed class PendingCutOverrideStore
{
    private readonly string _dir;
    private readonly object _gate = new();

    public PendingCutOverrideStore(string? directory = null) => _dir = directory ?? AppPaths.DataDirectory;

    public string PendingPath => Path.Combine(_dir, "cut-override.pending.json");

    public (PendingCutOverride? Value, bool Unreadable) Load()
    {
        lock (_gate)
        {
            if (!File.Exists(PendingPath))
                return (null, false);
            try
            {
                var value = JsonSerializer.Deserialize<PendingCutOverride>(File.ReadAllText(PendingPath));
                return value is not null && !string.IsNullOrWhiteSpace(value.CutMode)
                    ? (value, false)
                    : (null, true);
            }
            catch
            {
                return (null, true);
            }
        }
    }

    public void Save(PendingCutOverride value)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_dir);
            var tmp = PendingPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value));
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(PendingPath))
                File.Replace(tmp, PendingPath, null);
            else
                File.Move(tmp, PendingPath);
            var readBack = JsonSerializer.Deserialize<PendingCutOverride>(File.ReadAllText(PendingPath));
            // Uses the type's equality operator, so any value that does not survive the JSON round
            // trip equal to the input makes Save throw after the file is already written.
            if (readBack != value)
                throw new IOException("cut_override_readback_mismatch");
        }
    }

    public void Clear()
    {
        lock (_gate)
            if (File.Exists(PendingPath))
                File.Delete(PendingPath);
    }
}
