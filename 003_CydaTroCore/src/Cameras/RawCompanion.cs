namespace CydaTro.Core.Cameras;

/// <summary>The camera RAW files saved beside a JPEG under the same name (for example IMG_0001.CR3 next to IMG_0001.JPG).</summary>
public static class RawCompanion
{
    public static readonly IReadOnlyList<string> Extensions =
        [".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".raf", ".orf", ".rw2", ".pef", ".dng"];

    /// <summary>Existing RAW files with the JPEG's base name in its folder; none for a missing folder.</summary>
    public static IReadOnlyList<string> Find(string jpegPath)
    {
        var folder = Path.GetDirectoryName(jpegPath);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return [];
        var name = Path.GetFileNameWithoutExtension(jpegPath);
        return Directory.EnumerateFiles(folder, name + ".*")
            .Where(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)
                        && Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
    }
}
