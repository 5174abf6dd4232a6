/*
 * Packs every readable file under a session folder into one ZIP, together with a manifest.json
 * that lists each file's relative path, byte size and lowercase hex SHA-256. The archive is
 * written under a .partial name, reopened by Verify, and renamed to its final .zip only after that
 * check passes. Export reports failure through the Error field of SessionExportResult; in that
 * case ZipPath is empty and the counts are zero.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace CydaTro.Core.Storage;

/// <summary>
/// Verified is true only for a ZIP that passed Verify and was moved into place; FileCount does not
/// include manifest.json.
/// </summary>
public sealed record SessionExportResult(string ZipPath, int FileCount, long TotalBytes, bool Verified, string? Error);

/// <summary>Puur filesystem-helper: volledige lokale fotobooth-sessiemap (alles onder
/// sourceRoot) naar één ZIP-bestand + manifest. Geen netwerk.</summary>
public static class SessionExporter
{
    /// <summary>ZIP komt als <c>TORRINIA-sessies-{naam}-{timestamp}.zip</c> in
    /// <paramref name="targetDir"/>. Schrijft eerst naar <c>*.partial</c> en controleert
    /// de inhoud voordat hernoemd wordt — een mislukte/afgebroken export laat dus
    /// hoogstens dat <c>.partial</c> bestand achter, nooit een half-geldige .zip.</summary>
    public static SessionExportResult Export(string sourceRoot, string targetDir, string boothName, DateTimeOffset now)
    {
        if (!Directory.Exists(sourceRoot))
        {
            return new("", 0, 0, false, "Geen lokale sessiemap gevonden.");
        }
        if (!Directory.Exists(targetDir))
        {
            return new("", 0, 0, false, "Doelmap bestaat niet.");
        }

        // Every character other than letters, digits and '-' becomes '_', so a booth named "Booth
        // 2/A" yields "Booth_2_A" in the file name.
        var safe = string.Concat(boothName.Select(static c => char.IsLetterOrDigit(c) || c == '-' ? c : '_'));
        var zipPath = Path.Combine(targetDir, $"TORRINIA-sessies-{safe}-{now:yyyyMMdd-HHmmss}.zip");
        var tempPath = zipPath + ".partial";

        // Ordinal sorting fixes the entry and manifest order; files ending in .partial, in any
        // letter case, are left out.
        var files = Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories)
            .Where(static f => !f.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
            .OrderBy(static f => f, StringComparer.Ordinal)
            .ToList();
        var manifestEntries = new List<object>();
        long total = 0;

        try
        {
            using (var archive = ZipFile.Open(tempPath, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    // Entry names use forward slashes whatever the OS separator is, and the same
                    // string goes into the manifest, so Verify can look each entry up by it.
                    var rel = Path.GetRelativePath(sourceRoot, file).Replace('\\', '/');
                    byte[] bytes;
                    try
                    {
                        // The whole file is held in memory so that exactly the same bytes are
                        // written and hashed.
                        bytes = File.ReadAllBytes(file);
                    }
                    catch (IOException)
                    {
                        // Bestand is niet leesbaar (bijv. nog in gebruik): dit ene bestand
                        // overslaan i.p.v. de hele export.
                        continue;
                    }
                    using (var entryStream = archive.CreateEntry(rel, CompressionLevel.Fastest).Open())
                    {
                        entryStream.Write(bytes);
                    }
                    // Only files that were actually written get a manifest entry, so a skipped
                    // file keeps the manifest count equal to the archive's data entries.
                    manifestEntries.Add(new
                    {
                        path = rel,
                        size = bytes.LongLength,
                        sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()
                    });
                    total += bytes.LongLength;
                }

                // Written inside the archive's using block, so it is flushed when the archive is
                // disposed, before Verify reopens the file.
                using (var stream = archive.CreateEntry("manifest.json").Open())
                {
                    JsonSerializer.Serialize(stream, new { booth = boothName, exportedAt = now, files = manifestEntries });
                }
            }

            // Verify runs on the closed .partial file; a failed check deletes it so no unverified
            // archive is left behind.
            if (!Verify(tempPath, manifestEntries.Count))
            {
                File.Delete(tempPath);
                return new("", 0, 0, false, "Controle van het ZIP-bestand mislukt.");
            }

            // With overwrite: false, an existing zip of the same name raises an IOException, which
            // the catch turns into a failed result after removing the .partial file.
            File.Move(tempPath, zipPath, overwrite: false);
            return new(zipPath, manifestEntries.Count, total, true, null);
        }
        catch (Exception ex)
        {
            // Errors during cleanup are swallowed so the original exception still decides the
            // message.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            return new("", 0, 0, false,
                ex is IOException ? "Schrijven mislukt (vol of verwijderd?)." : ex.GetType().Name);
        }
    }

    /// <summary>Controleer dat <paramref name="zipPath"/> precies <paramref name="expectedFiles"/> bestanden
    /// plus het manifest bevat en dat elk item in het manifest exact de gedecomprimeerde
    /// bytes heeft waaruit het bestand bestaat.</summary>
    public static bool Verify(string zipPath, int expectedFiles)
    {
        // Exceptions here, such as malformed JSON or a missing "files" property, propagate; when
        // called from Export they land in its catch and are reported by type name.
        using var archive = ZipFile.OpenRead(zipPath);
        var manifestEntry = archive.GetEntry("manifest.json");
        if (manifestEntry is null)
        {
            return false;
        }

        using var doc = JsonDocument.Parse(manifestEntry.Open());
        var files = doc.RootElement.GetProperty("files").EnumerateArray().ToList();
        // The entry count must equal the manifest files plus manifest.json itself, so an extra or
        // missing entry fails: with 3 files the archive must hold exactly 4 entries.
        if (files.Count != expectedFiles || archive.Entries.Count != expectedFiles + 1)
        {
            return false;
        }

        foreach (var f in files)
        {
            var rel = f.GetProperty("path").GetString();
            var entry = archive.GetEntry(rel!);
            if (entry is null)
            {
                return false;
            }

            using var es = entry.Open();
            using var ms = new MemoryStream();
            es.CopyTo(ms);
            // Both the decompressed length and the SHA-256 must match the manifest values.
            if (ms.Length != f.GetProperty("size").GetInt64())
            {
                return false;
            }
            if (Convert.ToHexString(SHA256.HashData(ms.ToArray())).ToLowerInvariant() != f.GetProperty("sha256").GetString())
            {
                return false;
            }
        }
        return true;
    }
}
