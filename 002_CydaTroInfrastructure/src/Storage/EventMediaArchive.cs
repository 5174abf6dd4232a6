using System.Security.Cryptography;
using System.Text.Json;
using CydaTro.Core.Printing;

namespace CydaTro.Infrastructure.Storage;

/// <summary>One file to archive: its source, its name in the session folder and its expected SHA-256.</summary>
public sealed record ArchiveFile(string SourcePath, string Name, string Sha256);

/// <summary>Outcome of archiving one session; Skipped counts files already present or no longer on disk.</summary>
public sealed record EventArchiveResult(bool Ok, int Copied, int Skipped, string? Error);

/// <summary>
/// The booth's local event folder: every finished session is copied to
/// <c>Root/{event}/{yyyy-MM-dd}/{HHmmss}-{session}</c> with a <c>session.json</c> beside the files.
/// </summary>
public sealed class EventMediaArchive(string? root = null)
{
    public const string RecordFile = "session.json";

    public string Root { get; } = root ?? Path.Combine(AppPaths.Root, "Events");

    /// <summary>
    /// Copies each file through a temporary name and checks its hash before it takes its place; a
    /// file whose bytes no longer match the expected hash fails the archive. Already archived files
    /// are skipped, so a second run for the same session copies nothing.
    /// </summary>
    public async Task<EventArchiveResult> ArchiveAsync(string? eventName, string sessionId, DateTimeOffset when,
        IReadOnlyList<ArchiveFile> files, CancellationToken ct = default)
    {
        try
        {
            var folder = Path.Combine(Root, SafeName(eventName, "event"), when.ToString("yyyy-MM-dd"),
                when.ToString("HHmmss") + "-" + SafeName(sessionId, "sessie"));
            Directory.CreateDirectory(folder);
            int copied = 0, skipped = 0;
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                var target = Path.Combine(folder, SafeName(Path.GetFileName(file.Name), "bestand"));
                if (!File.Exists(file.SourcePath)
                    || (File.Exists(target) && string.Equals(HashFile(target), file.Sha256, StringComparison.OrdinalIgnoreCase)))
                {
                    skipped++;
                    continue;
                }
                var tmp = target + ".partial";
                await using (var source = File.OpenRead(file.SourcePath))
                await using (var dest = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await source.CopyToAsync(dest, ct);
                    dest.Flush(true);
                }
                if (!string.Equals(HashFile(tmp), file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(tmp);
                    return new(false, copied, skipped, "checksum_mismatch:" + file.Name);
                }
                File.Move(tmp, target, overwrite: true);
                copied++;
            }
            var strip = Directory.EnumerateFiles(folder, "strip.*").FirstOrDefault(f => !f.EndsWith(".partial", StringComparison.Ordinal));
            var record = new LocalSessionRecord(sessionId, when.ToUniversalTime(), eventName, null, null, strip);
            await File.WriteAllTextAsync(Path.Combine(folder, RecordFile), JsonSerializer.Serialize(record), ct);
            return new(true, copied, skipped, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(false, 0, 0, ex.GetType().Name);
        }
    }

    /// <summary>Lower-case hex SHA-256 of a file.</summary>
    public static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>Invalid file-name characters become '_'; a blank name takes the fallback.</summary>
    private static string SafeName(string? name, string fallback)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = string.Concat((name ?? "").Trim().Select(c => invalid.Contains(c) ? '_' : c)).Trim('.', ' ');
        return safe.Length == 0 ? fallback : safe;
    }
}

/// <summary>Reads the session records of the event folder for the reprint list.</summary>
public static class ArchivedSessionReader
{
    /// <summary>The newest <paramref name="max"/> readable records; unreadable ones are left out.</summary>
    public static IReadOnlyList<LocalSessionRecord> Read(string root, int max)
    {
        if (!Directory.Exists(root)) return [];
        var records = new List<LocalSessionRecord>();
        foreach (var path in Directory.EnumerateFiles(root, EventMediaArchive.RecordFile, SearchOption.AllDirectories))
        {
            try
            {
                if (JsonSerializer.Deserialize<LocalSessionRecord>(File.ReadAllText(path)) is { } record)
                    records.Add(record);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        return records.OrderByDescending(r => r.AtUtc).Take(max).ToList();
    }
}
