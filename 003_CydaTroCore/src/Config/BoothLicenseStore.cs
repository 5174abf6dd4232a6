using System.Text.Json;

namespace CydaTro.Core.Config;

// Load/save the mirror atomically. Unreadable/corrupt file reads as "no record"; the
// caller decides.
public sealed class BoothLicenseStore
{
    private readonly object _lock = new();
    private string _path;

    public BoothLicenseStore(string path) => _path = path;

    /// <summary>
    /// Any failure, I/O or malformed JSON alike, returns null, exactly as a missing file does.
    /// </summary>
    public BoothLicenseState? Load()
    {
        lock (_lock)
        {
            try
            {
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<BoothLicenseState>(File.ReadAllText(_path))
                    : null;
            }
            catch
            {
                return null;
            }
        }
    }

    // Tmp + move keeps the observable file always a strict previous-or-new version.
    // The in-process lock serialises concurrent saves.
    public void Save(BoothLicenseState state)
    {
        lock (_lock)
        {
            var directory = Path.GetDirectoryName(_path);
            // A bare file name has no directory part, so nothing is created.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Every save reuses one fixed temp name per path, and the lock orders saves only
            // within this process.
            var temporaryPath = _path + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state));
            File.Move(temporaryPath, _path, overwrite: true);
        }
    }
}
