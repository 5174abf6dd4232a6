using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CydaTro.Core.Offline;

/// <summary>The shape an offline manifest must have, its content identity and safe file paths.</summary>
public static class OfflineManifestRules
{
    private static readonly Regex VersionPattern = new("^[A-Za-z0-9._-]{1,64}$", RegexOptions.Compiled);
    private static readonly Regex Sha256Pattern = new("^[A-Fa-f0-9]{64}$", RegexOptions.Compiled);

    /// <summary>
    /// Null for a valid manifest, else the first reason: schema 1, a version usable in a
    /// directory name, at least one file, each with a safe unique path, a non-negative size and a
    /// SHA-256, and an entry that is one of the files.
    /// </summary>
    public static string? Validate(OfflineManifest manifest)
    {
        if (manifest.Schema != 1) return "unsupported_schema";
        if (!VersionPattern.IsMatch(manifest.Version ?? "")) return "invalid_version";
        if (manifest.Files is not { Count: > 0 }) return "no_files";
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (file is null || !IsSafePath(file.Path)) return "unsafe_path";
            if (!paths.Add(file.Path)) return "duplicate_path";
            if (file.Size < 0) return "invalid_size";
            if (!Sha256Pattern.IsMatch(file.Sha256 ?? "")) return "invalid_sha256";
        }
        if (!IsSafePath(manifest.Entry) || !paths.Contains(manifest.Entry)) return "entry_missing";
        return null;
    }

    /// <summary>
    /// Lowercase SHA-256 hex over the manifest's fields and its files in ordinal path order, so
    /// the same content gives the same id whatever the file order.
    /// </summary>
    public static string ContentId(OfflineManifest manifest)
    {
        var files = manifest.Files.OrderBy(f => f.Path, StringComparer.Ordinal)
            .Select(f => new object[] { f.Path, f.Size, f.Sha256.ToLowerInvariant() });
        var canonical = JsonSerializer.Serialize(new object[]
        {
            manifest.Schema, manifest.Version, manifest.TenantId, manifest.DeviceId, manifest.EventId,
            manifest.ConfigFingerprint, manifest.Entry, files,
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// A relative path with forward slashes only: not rooted, no empty, "." or ".." segment, no
    /// backslash, colon, control or invalid file-name character, and no segment ending in a dot
    /// or space.
    /// </summary>
    public static bool IsSafePath(string? path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > 240 || path.StartsWith('/')) return false;
        if (path.Any(c => char.IsControl(c) || c is '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|')) return false;
        foreach (var segment in path.Split('/'))
        {
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ')) return false;
        }
        return true;
    }
}
