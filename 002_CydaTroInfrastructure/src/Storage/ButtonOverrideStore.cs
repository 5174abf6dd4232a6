using System.Text.Json;
using CydaTro.Core.Hardware;

namespace CydaTro.Infrastructure.Storage;

/// <summary>The locally learned start button (AppPaths.ButtonOverridePath), one JSON file.</summary>
public static class ButtonOverrideStore
{
    /// <summary>Null when none is stored or the file cannot be read.</summary>
    public static LocalButtonOverride? Read(string path)
    {
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<LocalButtonOverride>(File.ReadAllText(path)); }
        catch (JsonException) { return null; }
    }

    /// <summary>Written through a temporary file, so a failed write leaves the previous override.</summary>
    public static void Write(string path, LocalButtonOverride value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value));
        File.Move(tmp, path, overwrite: true);
    }

    public static void Clear(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
