/*
 * Runs the operator update flow against an in-process fake download site. ReadReleaseAsync fetches
 * a JSON manifest naming a version, a package URL, and sizes and SHA-256 hashes for both the zip
 * and the MSI inside it. IsNewer compares that version with the installed one, and PrepareAsync
 * downloads the zip, verifies it, extracts the installer and returns its path. Each failure
 * surfaces as an InvalidDataException whose message is a fixed reason code.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CydaTro.Core.Runtime;

namespace CydaTro.Tests;

public sealed class SoftwareUpdateTests
{
    /// <summary>The vendor's download site, answered in process: the manifest and the package it names.</summary>
    private sealed class VendorSite(Func<Uri, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Answers every request from the supplied function. Setting RequestMessage only when the
        /// answer left it empty makes the response look as if it came back from the URI that was
        /// asked.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = answer(request.RequestUri!);
            response.RequestMessage ??= request;
            return Task.FromResult(response);
        }
    }

    private static readonly byte[] Msi = Encoding.ASCII.GetBytes("MSI installer bytes for 1.3.0");

    /// <summary>
    /// Writes the entries into a zip in memory. leaveOpen keeps the stream alive, so the archive
    /// can be disposed first to finish writing before ToArray reads the bytes.
    /// </summary>
    private static byte[] Package(params (string Name, byte[] Bytes)[] entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, bytes) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(bytes);
        return ms.ToArray();
    }

    private static string Hex(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>
    /// The manifest carries the zip's length and hash plus the MSI's hash and length, so both the
    /// download and the extracted installer can be checked.
    /// </summary>
    private static OperatorUpdateRelease Release(byte[] zip) => new("1.3.0", "https://kiosk-vendor.example/downloads/windows/cydatro-windows-1.3.0.zip",
        zip.Length, Hex(zip), Hex(Msi), Msi.Length);

    /// <summary>
    /// Any path ending in ".json" gets the manifest, by default one built from this zip; every
    /// other path gets the zip bytes.
    /// </summary>
    private static HttpClient Site(byte[] zip, OperatorUpdateRelease? published = null) => new(new VendorSite(uri => new HttpResponseMessage(HttpStatusCode.OK)
    {
        Content = new ByteArrayContent(uri.AbsolutePath.EndsWith(".json") ? JsonSerializer.SerializeToUtf8Bytes(published ?? Release(zip)) : zip),
    }));

    [Fact]
    public async Task A_newer_release_is_read_downloaded_verified_and_its_installer_extracted()
    {
        using var dir = new TempDir();
        // The installer sits in a subfolder next to an unrelated file, so extraction has to pick
        // it out by name.
        var zip = Package(("extra/CydaTro-Online-Edition-1.3.0-x64.msi", Msi), ("readme.txt", "notes"u8.ToArray()));
        using var http = Site(zip);

        var release = await ServiceUpdatePackage.ReadReleaseAsync(http, default);
        Assert.True(ServiceUpdatePackage.IsNewer(release, "1.2.9"));
        var setup = await ServiceUpdatePackage.PrepareAsync(http, release, dir.File("update"), null, default);

        Assert.Equal(Msi, File.ReadAllBytes(setup));
        // The downloaded package.zip is removed once the installer has been extracted.
        Assert.False(File.Exists(dir.File("update/package.zip")));
    }

    [Fact]
    public async Task Tampered_packages_unsafe_archives_foreign_urls_and_redirects_are_refused()
    {
        using var dir = new TempDir();
        var zip = Package(("extra/CydaTro-Online-Edition-1.3.0-x64.msi", Msi));
        // Only the package hash is wrong (64 'a' characters); the download fails and no u1 folder
        // is left.
        var tampered = Release(zip) with { Sha256 = new string('a', 64) };
        Assert.Equal("package_hash_mismatch", (await Assert.ThrowsAsync<InvalidDataException>(() => ServiceUpdatePackage.PrepareAsync(Site(zip), tampered, dir.File("u1"), null, default))).Message);
        Assert.False(Directory.Exists(dir.File("u1")));

        // The entry name climbs out of the target with "../", and it is refused before anything is
        // written.
        var evil = Package(("../../startup/evil.exe", Msi));
        Assert.Equal("unsafe_archive_path", (await Assert.ThrowsAsync<InvalidDataException>(() => ServiceUpdatePackage.PrepareAsync(Site(evil), Release(evil), dir.File("u2"), null, default))).Message);

        // The download URL points at a different host and is rejected while the manifest is read,
        // before any download.
        var foreign = Release(zip) with { Url = "https://mirror.example/downloads/windows/cydatro-windows-1.3.0.zip" };
        Assert.Equal("invalid_download_url", (await Assert.ThrowsAsync<InvalidDataException>(() => ServiceUpdatePackage.ReadReleaseAsync(Site(zip, foreign), default))).Message);

        // The response claims it was served from another URI, which stands for a redirect, so the
        // manifest is refused.
        using var redirecting = new HttpClient(new VendorSite(_ => new HttpResponseMessage(HttpStatusCode.OK)
        { RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://elsewhere.example/m.json"), Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(Release(zip))) }));
        Assert.Equal("manifest_redirect", (await Assert.ThrowsAsync<InvalidDataException>(() => ServiceUpdatePackage.ReadReleaseAsync(redirecting, default))).Message);
        // An installed version that cannot be parsed throws instead of counting as older or newer.
        Assert.Throws<InvalidDataException>(() => ServiceUpdatePackage.IsNewer(Release(zip), "unknown"));
    }
}
