/*
 * Loads the embedded asset manifest once, when the class is first used, into a lookup keyed by
 * path. It then answers whether a path is listed and whether its kind is video. Keys compare
 * ordinally, so a path must match its manifest entry exactly, including case.
 */
using System.Text.Json;

namespace CydaTro.Core.Templates;

/// <summary>
/// Ingebouwde thema-middelen uit embedded
/// <c>ogen-v1.json</c> (geen loose bestanden).
/// </summary>
public static class BuiltinThemeAssets
{
    public sealed record Asset(string Path, long Bytes, string Sha256, string Kind);

    private static readonly IReadOnlyDictionary<string, Asset> Assets = Load();

    private static IReadOnlyDictionary<string, Asset> Load()
    {
        // If the resource is absent this throws from the static initializer, so the first use of
        // any member of the class fails.
        using var stream = typeof(BuiltinThemeAssets).Assembly
                .GetManifestResourceStream("CydaTro.Core.Templates.ogen-v1.json")
            ?? throw new InvalidOperationException("Built-in asset manifest missing");
        using var doc = JsonDocument.Parse(stream);
        var files = doc.RootElement.GetProperty("files");
        // A duplicate path in the manifest makes ToDictionary throw. A null path, hash or kind
        // becomes an empty string, while a missing property throws.
        return files.EnumerateArray()
            .Select(e => new Asset(
                e.GetProperty("path").GetString() ?? "",
                e.GetProperty("bytes").GetInt64(),
                e.GetProperty("sha256").GetString() ?? "",
                e.GetProperty("kind").GetString() ?? ""))
            .ToDictionary(f => f.Path, StringComparer.Ordinal);
    }

    public static Asset? Find(string path) => Assets.TryGetValue(path, out var f) ? f : null;

    public static bool IsVideo(string path) => Find(path)?.Kind == "video";
}
