namespace CydaTro.Core.Tools;

/// <summary>
/// Veilige standaard. Er worden geen eigen instance-id's onthouden, dus er wordt ook
/// <em>niets</em> als eigendom teruggevonden of verwijderd.
/// </summary>
public sealed class NoOwnershipStore : IVirtualDisplayOwnershipStore
{
    /// <summary>
    /// Returns an empty list every time, so no instance is ever treated as owned.
    /// </summary>
    public IReadOnlyList<string> Load() => Array.Empty<string>();

    public void Save(IReadOnlyList<string> instanceIds)
    {
        // Bewust geen persistentie.
    }
}

/// <summary>
/// Persistente registry van <em>eigen</em> instance-id's, als JSON-lijst in één bestand.
/// Ontbrekend, niet-vertrouwd of beschadigd bestand betekent leeg (geen val door host-IO-fout).
/// </summary>
public sealed class JsonFileOwnershipStore : IVirtualDisplayOwnershipStore
{
    private string _path;
    private Func<string, bool>? _isTrusted;
    private Action<string>? _harden;

    /// <param name="isTrusted">
    /// Of een bestaand ownership-bestand vertrouwd mag worden; bij <c>false</c> wordt het genegeerd.
    /// </param>
    /// <param name="harden">
    /// Beveiligt de oudermap vóórdat het bestand wordt geschreven; zonder harden wordt er toch opgeslagen.
    /// </param>
    public JsonFileOwnershipStore(string path, Func<string, bool>? isTrusted = null, Action<string>? harden = null)
    {
        _path = path;
        _isTrusted = isTrusted;
        _harden = harden;
    }

    /// <summary><c>%ProgramData%\CydaTro\Elevated\virtual-display-ownership.json</c>.</summary>
    public static string DefaultPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CydaTro", "Elevated", "virtual-display-ownership.json");

    /// <summary>
    /// Every failure returns an empty list: missing file, an isTrusted that returns false,
    /// unreadable or invalid JSON, or the literal null. Without isTrusted, an existing file is read
    /// unchecked.
    /// </summary>
    public IReadOnlyList<string> Load()
    {
        try
        {
            if (!System.IO.File.Exists(_path))
            {
                return Array.Empty<string>();
            }
            if (_isTrusted is not null && !_isTrusted(_path))
            {
                return Array.Empty<string>();
            }
            var raw = System.IO.File.ReadAllText(_path);
            // A JSON null literal deserializes to null, which becomes an empty list.
            return System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw) ?? [];
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Unlike Load, IO errors here reach the caller. Duplicate ids are written as given.
    /// </summary>
    public void Save(IReadOnlyList<string> instanceIds)
    {
        var dir = System.IO.Path.GetDirectoryName(_path)!;
        // Volgorde: eerst de oudermap beveiligen, dan pas het bestand schrijven.
        System.IO.Directory.CreateDirectory(dir);
        // The directory must exist before harden receives it.
        _harden?.Invoke(dir);
        // Writing to a side file and then moving it over the target means the target holds either
        // the old list or the complete new one. A leftover .tmp is overwritten on the next save.
        var tmp = _path + ".tmp";
        System.IO.File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(instanceIds));
        System.IO.File.Move(tmp, _path, overwrite: true);
    }
}
