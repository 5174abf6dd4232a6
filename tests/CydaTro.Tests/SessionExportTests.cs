/*
 * Exports a session folder to a zip on a target drive folder and then checks the archive. The
 * Sessions fixture writes one JPEG, one JSON file and one ".partial" file. Only the first two are
 * exported, and manifest.json is appended as the last entry.
 */
using System.IO.Compression;
using CydaTro.Core.Storage;

namespace CydaTro.Tests;

public sealed class SessionExportTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 10, 30, 0, TimeSpan.Zero);

    private static TempDir Sessions()
    {
        var dir = new TempDir();
        Directory.CreateDirectory(dir.File("sessions/s1"));
        Directory.CreateDirectory(dir.File("usb"));
        File.WriteAllBytes(dir.File("sessions/s1/original-1.jpg"), NativeSessionTests.Jpeg);
        File.WriteAllText(dir.File("sessions/s1/session.json"), "{\"id\":\"s1\"}");
        File.WriteAllText(dir.File("sessions/s1/strip.jpg.partial"), "half");
        return dir;
    }

    [Fact]
    public void The_session_folder_is_exported_to_a_verified_zip_with_a_manifest()
    {
        using var dir = Sessions();

        var result = SessionExporter.Export(dir.File("sessions"), dir.File("usb"), "Booth 1/A", Now);

        // Two files, because the .partial file is skipped and the manifest is not counted. The
        // byte total is the JPEG length plus 11, which is the length of {"id":"s1"}.
        Assert.Equal((true, 2, (long)NativeSessionTests.Jpeg.Length + 11, null), (result.Verified, result.FileCount, result.TotalBytes, result.Error));
        // The space and slash in "Booth 1/A" become underscores, and Now is stamped into the name
        // as yyyyMMdd-HHmmss.
        Assert.Equal("TORRINIA-sessies-Booth_1_A-20261214-103000.zip", Path.GetFileName(result.ZipPath));
        using var zip = ZipFile.OpenRead(result.ZipPath);
        Assert.Equal(["s1/original-1.jpg", "s1/session.json", "manifest.json"], zip.Entries.Select(e => e.FullName));
    }

    [Fact]
    public void A_tampered_zip_fails_verification_and_a_failed_export_leaves_nothing_behind()
    {
        using var dir = Sessions();
        var first = SessionExporter.Export(dir.File("sessions"), dir.File("usb"), "booth", Now);

        using (var zip = ZipFile.Open(first.ZipPath, ZipArchiveMode.Update))
        {
            zip.GetEntry("s1/session.json")!.Delete();
            using var w = new StreamWriter(zip.CreateEntry("s1/session.json").Open());
            w.Write("{\"id\":\"s2\"}");
        }
        // The file count of 2 still matches, but the rewritten session.json content makes Verify
        // fail.
        Assert.False(SessionExporter.Verify(first.ZipPath, 2));

        // The same Now produces the same file name, which already exists. The result is
        // unverified, and the folder still holds a single file, so the failed attempt leaves
        // nothing of its own.
        var again = SessionExporter.Export(dir.File("sessions"), dir.File("usb"), "booth", Now);
        Assert.False(again.Verified);
        Assert.Single(Directory.GetFiles(dir.File("usb")));
        // A sessions folder that does not exist comes back as an Error rather than an exception.
        Assert.NotNull(SessionExporter.Export(dir.File("missing"), dir.File("usb"), "booth", Now).Error);
    }
}
