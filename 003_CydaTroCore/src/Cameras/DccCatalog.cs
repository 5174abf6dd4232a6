/*
 * Loads a camera model list from an embedded JSON resource and matches camera names reported by
 * DCC against it. The resource is read once, lazily, the first time any member touches Data; after
 * that every accessor and lookup works on the same in-memory tuple. Find compares names only after
 * Normalize has reduced both sides to lowercase letters and digits. A brand prefix may be present
 * on either side or on neither. A missing resource or a missing required JSON property makes the
 * load throw, and Lazy then rethrows that same failure on later access.
 */
using System.Text.Json;

namespace CydaTro.Core.Cameras;

/// <summary>Een cameramodel uit de meegeleverde DCC-modellenlijst.</summary>
/// <param name="Control">true = ondersteund; false = niet ondersteund; null = onbekend</param>
/// <param name="LiveView">Liveview via DCC beschikbaar</param>
/// <param name="Bulb">Bulb via DCC beschikbaar</param>
/// <param name="RecordVideo">Filmen via DCC beschikbaar</param>
public sealed record DccCatalogModel(
    string Brand,
    string Model,
    bool? Control,
    bool? LiveView,
    bool? Bulb,
    bool? RecordVideo);

/// <summary>
/// De DCC-modellenlijst, geladen uit een ingebedde JSON-resource.
/// </summary>
public static class DccCatalog
{
    /// <summary>
    /// Each of these accessors forces the one-time load.
    /// </summary>
    public static string Source => Data.Value.Source;
    public static string RetrievedUtc => Data.Value.RetrievedUtc;
    public static string PageSha256 => Data.Value.PageSha256;
    public static IReadOnlyList<DccCatalogModel> Models => Data.Value.Models;

    /// <summary>De merkregel uit de lijst — nooit als modelregel bewaard.</summary>
    public static string? BrandNote(string brand) =>
        Data.Value.BrandNotes.TryGetValue(brand, out var n) ? n : null;

    /// <summary>Kleine letters en cijfers; al het andere valt weg.</summary>
    public static string Normalize(string s) =>
        new((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// De kandidaat voor een camera, gezocht op genormaliseerde modelnaam, met of
    /// zonder merknaam ervoor.
    /// </summary>
    public static DccCatalogModel? Find(string deviceName)
    {
        // Normalize maps null to an empty string. char.IsLetterOrDigit is Unicode-aware, so
        // non-ASCII letters survive.
        var name = Normalize(deviceName);
        // Names that normalize to fewer than three characters are rejected before any comparison.
        if (name.Length < 3) return null;

        // The list is scanned in file order and the first model that fits wins.
        foreach (var model in Models)
        {
            var model_name = Normalize(model.Model);
            if (model_name == name) return model;
            var brand = Normalize(model.Brand);
            // This covers a catalog entry whose model text repeats the brand, such as brand
            // "Canon" with model "Canon X1": the model reduces to "x1" and matches a device
            // reporting just "X1".
            if (model_name.StartsWith(brand, StringComparison.Ordinal) &&
                model_name[brand.Length..] == name)
                return model;
            // This covers a device name that carries the brand, such as "Nikon D750" normalized to
            // "nikond750". Stripping "nikon" leaves "d750", which equals the catalog model "D750".
            if (name.StartsWith(brand, StringComparison.Ordinal) &&
                name[brand.Length..] == model_name)
                return model;
        }
        return null;
    }

    private static (string Source, string RetrievedUtc, string PageSha256, IReadOnlyList<DccCatalogModel> Models,
        IReadOnlyDictionary<string, string> BrandNotes) Load()
    {
        using var r = typeof(DccCatalog).Assembly.GetManifestResourceStream("CydaTro.Core.Cameras.dcc-cameras.json")
                      ?? throw new InvalidOperationException("dcc-cameras.json ontbreekt in de build");
        using var doc = JsonDocument.Parse(r);
        var root = doc.RootElement;
        var models = root.GetProperty("models").EnumerateArray().Select(e => new DccCatalogModel(
                e.GetProperty("brand").GetString()!,
                e.GetProperty("model").GetString()!,
                NullableBool(e, "control"),
                NullableBool(e, "liveView"),
                NullableBool(e, "bulb"),
                NullableBool(e, "recordVideo")))
            .ToList();
        // Brand keys are compared ordinally, so BrandNote lookups are case-sensitive.
        var notes = new Dictionary<string, string>(StringComparer.Ordinal);
        if (root.TryGetProperty("brandNotes", out var bn) && bn.ValueKind == JsonValueKind.Object)
            foreach (var p in bn.EnumerateObject()) if (p.Value.GetString() is { } s) notes[p.Name] = s;
        return (root.GetProperty("source").GetString()!, root.GetProperty("retrievedUtc").GetString()!,
            root.GetProperty("sha256").GetString()!, models, notes);
    }

    /// <summary>
    /// A missing key, or any value that is not a JSON boolean, yields null, which means unknown.
    /// </summary>
    internal static bool? NullableBool(JsonElement e, string k) => e.TryGetProperty(k, out var v)
        ? (v.ValueKind == JsonValueKind.True ? true : v.ValueKind == JsonValueKind.False ? false : null)
        : null;

    private static readonly Lazy<(string Source, string RetrievedUtc, string PageSha256,
        IReadOnlyList<DccCatalogModel> Models, IReadOnlyDictionary<string, string> BrandNotes)> Data = new(Load);
}
