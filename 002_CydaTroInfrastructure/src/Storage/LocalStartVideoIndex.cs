using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using CydaTro.Core.Offline;
using CydaTro.Core.Templates;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// Read-only, byte-verified index of the verified offline package that can
/// back the Start-screen video locally. The manifest binding and config.json
/// must match the active tenant, device and fingerprint; every file is
/// path-bounded and hash-verified. The listener resolves ONLY exact managed
/// proxy paths through this index and streams from the verified local file
/// via <see cref="LocalStartVideoResponse"/>.
/// </summary>
public sealed class LocalStartVideoIndex
{
    private readonly Dictionary<string, Entry> _byPath;

    public string Directory { get; }
    public string TenantId { get; }
    public string DeviceId { get; }
    public string ConfigFingerprint { get; }
    public int Count => _byPath.Count;

    /// <summary>Startup-image sources, keyed by their canonical source and
    /// backed by a verified local file. Distinct from the video
    /// <see cref="_byPath"/> index.</summary>
    private readonly Dictionary<string, Entry> _images = new(StringComparer.Ordinal);

    private static readonly Regex Managed = new(
        @"^/api/public/booth/screen-asset/([0-9a-f-]{36})/[0-9a-f]{8,64}\.mp4$", RegexOptions.CultureInvariant);
    private static readonly Regex LocalAsset = new(
        @"^/event/assets/[0-9a-f]{8,64}\.mp4$", RegexOptions.CultureInvariant);
    private static readonly Regex ArtSource = new(
        @"^/__l5e/assets-v1/[0-9a-f-]{36}/[A-Za-z0-9_.-]+\.(webp|png)$", RegexOptions.CultureInvariant);
    private static readonly Regex ArtLocal = new(
        @"^/event/assets/[0-9a-f]{8,64}\.png$", RegexOptions.CultureInvariant);
    private static readonly Regex ImageLocal = new(
        @"^/event/assets/[0-9a-f]{8,64}\.(png|jpg|jpeg|webp)$", RegexOptions.CultureInvariant);
    private static readonly Regex ManagedImage = new(
        @"^/api/public/booth/screen-asset/([0-9a-f-]{36})/[0-9a-f]{8,64}\.(png|jpg|webp)$", RegexOptions.CultureInvariant);
    private static readonly Regex Branding = new(
        @"^/api/public/branding/([0-9a-f-]{36})$", RegexOptions.CultureInvariant);

    /// <summary>One verified local file: absolute path + signed size +
    /// per-file sha256 (the size is the per-request integrity check).</summary>
    public sealed record Entry(string FilePath, long Size, string Sha256);
    private LocalStartVideoIndex(string dir, string tenant, string device, string fp,
        Dictionary<string, Entry> map)
    { Directory = dir; TenantId = tenant; DeviceId = device; ConfigFingerprint = fp; _byPath = map; }

    /// <summary>Build the index from a signature-verified manifest rooted at
    /// <paramref name="directory"/>. Returns null (diagnose, do not serve) if any
    /// precondition fails: missing/invalid config.json, tenant or device
    /// mismatch, or fingerprint mismatch. Sources whose files do not verify are
    /// simply left out. The returned index still re-verifies each served
    /// file's size at serve time.</summary>
    public static async Task<LocalStartVideoIndex?> BuildAsync(
        OfflineManifest manifest, string directory, string tenantId, string deviceId,
        string expectedFingerprint, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(deviceId)) return null;
        // Identity and binding are checked before any file is read, so a mismatched package costs
        // no I/O.
        if (string.IsNullOrEmpty(expectedFingerprint) ||
            !string.Equals(manifest.ConfigFingerprint, expectedFingerprint, StringComparison.Ordinal))
            return null;   // active identity must already match the manifest binding
        if (!string.Equals(manifest.TenantId, tenantId, StringComparison.Ordinal) ||
            !string.Equals(manifest.DeviceId, deviceId, StringComparison.Ordinal))
            return null;   // forged/confused manifest binding
        var files = manifest.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        // config.json must itself be a manifest entry and pass the size and hash check before its
        // fields are trusted.
        if (!files.TryGetValue("event/config.json", out var cfgEntry)) return null;
        var cfgBytes = await ReadVerifiedAsync(directory, cfgEntry, ct);
        if (cfgBytes is null) return null;
        JsonElement root;
        // Clone lets the root outlive the disposed JsonDocument.
        try { using var d = JsonDocument.Parse(cfgBytes); root = d.RootElement.Clone(); }
        catch (JsonException) { return null; }
        if (root.ValueKind != JsonValueKind.Object) return null;
        // A missing or non-string field reads as null. That never equals the non-empty ids checked
        // above, so the build fails.
        if (Str(root, "tenant_id") != tenantId) return null;
        if (Str(root, "device_id") != deviceId) return null;
        if (Str(root, "config_fingerprint") != expectedFingerprint) return null;
        var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
        var images = new Dictionary<string, Entry>(StringComparer.Ordinal);
        if (root.TryGetProperty("asset_map", out var assetMap) && assetMap.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in assetMap.EnumerateObject())
            {
                // Image and video admission are decided separately, so one asset_map entry can
                // land in both indexes.
                var lookEntry = await LookImageAsync(p, directory, files, tenantId, ct);
                if (lookEntry is not null) images[p.Name] = lookEntry;
                var source = CanonicalSource(p.Name);
                var match = Managed.Match(source);
                var asset = BuiltinThemeAssets.Find(source);
                var art = ArtSource.IsMatch(source)
                    || (asset is not null && asset.Kind != "video");
                // Managed paths are admitted only for this tenant. Because of this, TryResolve can
                // match the shape alone and still serve only this tenant's videos.
                if (asset is not null || art || (match.Success && string.Equals(match.Groups[1].Value, tenantId, StringComparison.OrdinalIgnoreCase)))
                {
                    // Art sources must map to a local .png and all other sources to a local .mp4.
                    // rel[1..] drops the leading "/" that the regex guarantees, to form the
                    // manifest key.
                    if (p.Value.ValueKind == JsonValueKind.String &&
                        p.Value.GetString() is string rel &&
                        (art ? ArtLocal.IsMatch(rel) : LocalAsset.IsMatch(rel)) &&
                        files.TryGetValue(rel[1..], out var f))
                    {
                        // Built-in themes must match the exact local file
                        // that is served locally and was verified.
                        if (asset is not null && (asset.Bytes != f.Size ||
                            !asset.Sha256.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        var full = SafeFile(directory, f.Path);
                        if (full is not null && await VerifyFileAsync(full, f, ct))
                        {
                            // Duplicate canonical sources overwrite, so the last verified entry
                            // wins. The hash is stored in lowercase.
                            map[source] = new Entry(full, f.Size, f.Sha256.ToLowerInvariant());
                        }
                    }
                }
            }
        }

        var index = new LocalStartVideoIndex(directory, tenantId, deviceId, manifest.ConfigFingerprint, map);
        foreach (var (source, entry) in images)
            index._images[CanonicalSource(source)] = entry;
        return index;
    }

    /// <summary>Resolve one declared image source to a provenance-gated,
    /// root-confined, manifest-covered local file. Admitted sources: this
    /// tenant's managed screen-asset image or branding path, an art source, a
    /// plain site-relative path outside the api/event/theme-packs trees, or an
    /// absolute https URL that is not a booth or branding API path. null =
    /// not admitted or unverified.</summary>
    private static async Task<Entry?> LookImageAsync(JsonProperty p, string directory,
        Dictionary<string, OfflineFile> files, string tenantId, CancellationToken ct)
    {
        if (p.Value.ValueKind != JsonValueKind.String ||
            p.Value.GetString() is not string rel ||
            !ImageLocal.IsMatch(rel))
            return null;
        var source = CanonicalSource(p.Name);
        var managed = ManagedImage.Match(source);
        var branding = Branding.Match(source);
        bool admitted;
        if ((managed.Success && string.Equals(managed.Groups[1].Value, tenantId, StringComparison.OrdinalIgnoreCase)) ||
            (branding.Success && string.Equals(branding.Groups[1].Value, tenantId, StringComparison.OrdinalIgnoreCase)) ||
            ArtSource.IsMatch(source))
        {
            admitted = true;
        }
        else if (source.StartsWith("/", StringComparison.Ordinal) &&
            !source.StartsWith("//", StringComparison.Ordinal) &&
            !source.StartsWith("/api/", StringComparison.Ordinal) &&
            !source.StartsWith("/event/", StringComparison.Ordinal) &&
            !source.StartsWith("/theme-packs/", StringComparison.Ordinal) &&
            !source.Contains('?') && !source.Contains('#'))
        {
            admitted = true;
        }
        else
        {
            // Booth and branding paths on any host are refused here. Only this tenant's managed
            // and branding shapes, admitted above, may back an image.
            admitted = !managed.Success && !branding.Success &&
                Uri.TryCreate(p.Name, UriKind.Absolute, out var u) &&
                u.Scheme == Uri.UriSchemeHttps &&
                !u.AbsolutePath.StartsWith("/api/public/booth/", StringComparison.Ordinal) &&
                !u.AbsolutePath.StartsWith("/api/public/branding/", StringComparison.Ordinal);
        }
        // Even an admitted source is served only when its local file is listed in the manifest and
        // verifies.
        if (!admitted || !files.TryGetValue(rel[1..], out var f)) return null;
        var full = SafeFile(directory, f.Path);
        return full is not null && await VerifyFileAsync(full, f, ct)
            ? new Entry(full, f.Size, f.Sha256.ToLowerInvariant())
            : null;
    }

    /// <summary>Resolve one declared image source to its verified local file.
    /// null = not a local source or unverified.</summary>
    public async Task<string?> ResolveLookBackgroundAsync(string source, CancellationToken ct = default)
    {
        source = CanonicalSource(source);
        if (_images.TryGetValue(source, out var artEntry))
        {
            var imageAsset = new OfflineFile { Path = "event/assets/" + Path.GetFileName(artEntry.FilePath),
                Size = artEntry.Size, Sha256 = artEntry.Sha256 };
            // Every call rehashes the whole file. VerifyFileAsync reads only Size and Sha256 from
            // this record, not its Path.
            return await VerifyFileAsync(artEntry.FilePath, imageAsset, ct) ? artEntry.FilePath : null;
        }
        return null;
    }

    /// <summary>
    /// An empty fingerprint never matches, even if the stored one is also empty.
    /// </summary>
    public bool Matches(string tenantId, string deviceId, string configFingerprint) =>
        !string.IsNullOrEmpty(configFingerprint) &&
        string.Equals(TenantId, tenantId, StringComparison.Ordinal) &&
        string.Equals(DeviceId, deviceId, StringComparison.Ordinal) &&
        string.Equals(ConfigFingerprint, configFingerprint, StringComparison.Ordinal);

    /// <summary>Snapshot of the indexed proxy paths (the resolver also gates by
    /// this config's own tenant at match time).</summary>
    public IReadOnlyCollection<string> Paths => _byPath.Keys;

    /// <summary>Whether a REQUEST URI is one of THIS config's OWN managed
    /// per-tenant media paths — the managed proxy shape (an allowed host, the
    /// own tenant UUID; no query, fragment or user info) OR a bundled theme
    /// video path.</summary>
    public static bool IsOwnManagedPath(string requestUri, IReadOnlySet<string> allowedHosts, string tenantId)
    {
        if (string.IsNullOrEmpty(tenantId) || !Uri.TryCreate(requestUri, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort || !allowedHosts.Contains(u.Host)) return false;
        if (u.Query.Length > 0 || u.Fragment.Length > 0 || u.UserInfo.Length > 0) return false;
        var match = Managed.Match(u.AbsolutePath);
        // Bundled theme videos count as own paths for every tenant. Managed paths need this
        // tenant's UUID, compared case-insensitively.
        return BuiltinThemeAssets.IsVideo(u.AbsolutePath)
            || (match.Success && string.Equals(match.Groups[1].Value, tenantId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Exact no-fallback lookup for one request URI. null = not a
    /// managed native source or not verified by this config (the listener
    /// emits 404).</summary>
    public Entry? TryResolve(string requestUri, IReadOnlySet<string> allowedHosts)
    {
        if (!Uri.TryCreate(requestUri, UriKind.Absolute, out var u)) return null;
        if (u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort || !allowedHosts.Contains(u.Host)) return null;
        if (u.Query.Length > 0 || u.Fragment.Length > 0 || u.UserInfo.Length > 0) return null;
        var path = u.AbsolutePath;
        // The shape gate comes before the lookup, so art or image keys in the index are never
        // served as video.
        if (!Managed.IsMatch(path) && !BuiltinThemeAssets.IsVideo(path)) return null;
        if (!_byPath.TryGetValue(path, out var entry)) return null;
        try
        {
            var fi = new FileInfo(entry.FilePath);
            // Per request only the size is re-checked. The full hash was checked when the index
            // was built.
            if (fi is null || !fi.Exists || fi.Length != entry.Size) return null;
        }
        catch (IOException) { return null; }
        return entry;
    }

    /// <summary>Resolve an indexed source to its verified local file; sources
    /// outside the index that are not built-in theme assets fall back to the
    /// startup-image resolver.</summary>
    public async Task<string?> ResolveDesignArtAsync(string source, CancellationToken ct = default)
    {
        source = CanonicalSource(source);
        if (!_byPath.TryGetValue(source, out var entry))
            return BuiltinThemeAssets.Find(source) is null
                ? await ResolveLookBackgroundAsync(source, ct)
                : null;
        var asset = new OfflineFile { Path = "event/assets/" + Path.GetFileName(entry.FilePath),
            Size = entry.Size, Sha256 = entry.Sha256 };
        return await VerifyFileAsync(entry.FilePath, asset, ct) ? entry.FilePath : null;
    }

    /// <summary>Reduce an absolute https URL on the managed media host (default
    /// port, no user info, query or fragment) to its path; anything else is
    /// returned unchanged.</summary>
    private static string CanonicalSource(string source)
    {
        // Only the one managed media host is reduced to a path. That makes index keys match the
        // AbsolutePath that TryResolve looks up.
        if (!Uri.TryCreate(source, UriKind.Absolute, out var u) ||
            u.Scheme != Uri.UriSchemeHttps || u.Host != "app.cydatro.nl" ||
            !u.IsDefaultPort || u.UserInfo.Length != 0 ||
            u.Query.Length != 0 || u.Fragment.Length != 0)
            return source;
        return u.AbsolutePath;
    }

    /// <summary>Parse an HTTP Range header into an inclusive byte window. Only
    /// a single <c>bytes=first-last</c>, <c>bytes=first-</c> or
    /// <c>bytes=-suffix</c> range is served; null means no header, and
    /// (-1, -1) marks an unsatisfiable or unsupported range.</summary>
    public static (long First, long Last)? ParseRange(string? header, long size)
    {
        if (string.IsNullOrWhiteSpace(header)) return null;
        var value = header.Trim();
        // A comma means a multi-range request, which is not served.
        if (!value.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || value.Contains(',')) return new(-1, -1);
        var range = value[6..].Trim();
        var cut = range.IndexOf('-');
        // A zero-length file has no satisfiable range, so every parsed range is rejected for it.
        if (cut < 0 || size <= 0L) return new(-1, -1);
        var startText = range[..cut].Trim();
        var endText = range[(cut + 1)..].Trim();
        if (startText.Length == 0)
        {
            if (!long.TryParse(endText, out var sx) || sx <= 0L) return new(-1, -1);
            // A suffix longer than the file is clamped to the start. With size 1000, "bytes=-200"
            // gives (800, 999) and "bytes=-5000" gives (0, 999).
            return (Math.Max(0L, size - sx), size - 1L);
        }
        // A start at or past the end cannot be satisfied. With size 1000, "bytes=1000-" gives (-1,
        // -1).
        if (!long.TryParse(startText, out var s0) || s0 < 0L || s0 >= size) return new(-1, -1);
        var e0 = size - 1L;
        if (endText.Length > 0 && (!long.TryParse(endText, out e0) || e0 < s0)) return new(-1, -1);
        // An end past the file is clamped. With size 1000, "bytes=100-5000" gives (100, 999) and
        // "bytes=100-" gives the same.
        return (s0, Math.Min(e0, size - 1L));
    }

    private static string? Str(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string? SafeFile(string dir, string rel)
    {
        if (!OfflineManifestRules.IsSafePath(rel)) return null;
        // The root ends in a separator before the prefix test, so a sibling folder such as "pkg2"
        // next to "pkg" fails the check. Ordinal comparison means a casing variant of the root is
        // refused too.
        var full = Path.GetFullPath(Path.Combine(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar, rel.Replace('/', Path.DirectorySeparatorChar)));
        var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, StringComparison.Ordinal) ? full : null;
    }

    private static async Task<byte[]?> ReadVerifiedAsync(string dir, OfflineFile f, CancellationToken ct)
    {
        var p = SafeFile(dir, f.Path);
        if (p is null || !File.Exists(p)) return null;
        var bytes = await File.ReadAllBytesAsync(p, ct);
        // HashData yields uppercase hex, so the comparison ignores case, and manifest hashes in
        // either case verify.
        return bytes.Length == f.Size && Convert.ToHexString(SHA256.HashData(bytes)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)
            ? bytes : null;
    }

    private static async Task<bool> VerifyFileAsync(string p, OfflineFile f, CancellationToken ct)
    {
        try
        {
            // A size mismatch fails before any hashing, so a truncated or replaced file costs no
            // read.
            if (!File.Exists(p) || new FileInfo(p).Length != f.Size) return false;
            await using var s = File.OpenRead(p);
            return Convert.ToHexString(await SHA256.HashDataAsync(s, ct)).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
    }
}

/// <summary>Response description for a verified managed-video GET: status,
/// reason, header block and the (possibly ranged) verified body.</summary>
public sealed record LocalStartVideoResponse(int Status, string Reason, string Headers, Stream Body);
