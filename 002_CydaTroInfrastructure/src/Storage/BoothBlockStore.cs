using System.Text.Json;
using CydaTro.Core.Runtime;

namespace CydaTro.Infrastructure.Storage;

/// <summary>The administrator block state in one JSON file, so a block survives a restart.</summary>
public sealed class BoothBlockStore(string path)
{
    private readonly object _gate = new();

    /// <summary>
    /// Unblocked when nothing is stored. An unreadable file counts as blocked, so a stored block is
    /// never lost; the next heartbeat verdict replaces it.
    /// </summary>
    public BoothBlockState Load()
    {
        lock (_gate)
        {
            if (!File.Exists(path)) return BoothBlockState.Unblocked;
            try { return JsonSerializer.Deserialize<BoothBlockState>(File.ReadAllText(path)) ?? BoothBlockState.Unblocked; }
            catch (Exception ex) when (ex is JsonException or IOException) { return new(true, "unreadable", null); }
        }
    }

    public void Save(BoothBlockState state)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state));
            File.Move(tmp, path, overwrite: true);
        }
    }
}
