using System.Text.Json;

namespace CydaTro.Core.Config;

/// <summary>Stockage persistant de l’état d’application de la configuration (absent ou illisible = état vide).</summary>
public sealed class ConfigApplyStateStore(string path)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly object _lock = new();

    /// <summary>
    /// Missing, null or unparsable content all give the empty state; the catch-all turns a corrupt
    /// file into a reset instead of an exception.
    /// </summary>
    public ConfigApplyState Load()
    {
        lock (_lock)
        {
            try
            {
                return !File.Exists(path)
                    ? ConfigApplyState.Empty
                    : JsonSerializer.Deserialize<ConfigApplyState>(File.ReadAllText(path)) ?? ConfigApplyState.Empty;
            }
            catch { return ConfigApplyState.Empty; }
        }
    }

    /// <summary>Sauve atomiquement (tmp + move) pour ne jamais laisser un état tronqué.</summary>
    public void Save(ConfigApplyState state)
    {
        lock (_lock)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var tmp = path + ".tmp";
            // Serialize into the side file first; only the move below replaces the previous state.
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, Json));
            File.Move(tmp, path, overwrite: true);
        }
    }
}
