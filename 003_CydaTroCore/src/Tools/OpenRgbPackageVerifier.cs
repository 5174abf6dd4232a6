/*
 * Hashes each file listed in OpenRgbPackage.Files under the package directory through the injected
 * inspector. It stops at the first missing or differing file and returns that file's relative
 * path; if every file matches, it returns Ok with the file count.
 */
namespace CydaTro.Core.Tools;

/// <summary>
/// Verifieert een gestaged OpenRGB-pakket tegen de vaste bestandsdigest-tabel. Een
/// ontbrekend bestand of een afwijkende SHA-256 laat de verificatie falen.
/// </summary>
public static class OpenRgbPackageVerifier
{
    public static PackageCheck Verify(string installFolder, IPackageFileInspector files)
    {
        var packageDir = OpenRgbPackage.PackageDirectory(installFolder);

        foreach (var (rel, expected) in OpenRgbPackage.Files)
        {
            // Table paths use forward slashes and are converted to the platform separator.
            var full = System.IO.Path.Combine(packageDir, rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
            var actual = files.Sha256(full);
            if (actual is null)
            {
                return new PackageCheck(PackageVerdict.Missing, rel, $"OpenRGB-pakket onvolledig: {rel} ontbreekt");
            }
            // Hex case is ignored, so uppercase and lowercase digests match.
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                return new PackageCheck(PackageVerdict.HashMismatch, rel, $"{rel}: SHA-256 wijkt af van OpenRGB 1.0");
            }
        }

        return new PackageCheck(PackageVerdict.Ok, null, $"OpenRGB 1.0 geverifieerd ({OpenRgbPackage.Files.Count} bestanden)");
    }
}
