/*
 * Checks a virtual-display package directory against the pinned contract. Every listed file must
 * exist with its expected SHA256, then each signed file must carry a valid Authenticode signature
 * from the expected signer. The check stops at the first failure and names that file, and all
 * hashes are checked before any signature.
 */
namespace CydaTro.Core.Tools;

public sealed record SignatureCheck(bool Valid, string? Subject, string? Error);

public sealed record PackageCheck(PackageVerdict Verdict, string? File, string Detail)
{
    public bool Ok => Verdict == PackageVerdict.Ok;
}

public static class VirtualDisplayPackageVerifier
{
    public static PackageCheck Verify(string packageDirectory, IPackageFileInspector files)
    {
        foreach (var (file, expected) in VirtualDisplayPackage.Files)
        {
            // Null from the inspector means the file is missing. The hex digest is compared
            // ignoring case, so uppercase output still matches.
            var sha256 = files.Sha256(Path.Combine(packageDirectory, file));
            if (sha256 is null)
                return new PackageCheck(PackageVerdict.Missing, file, $"pakket niet beschikbaar: {file} ontbreekt");
            if (!string.Equals(sha256, expected, StringComparison.OrdinalIgnoreCase))
                return new PackageCheck(PackageVerdict.HashMismatch, file, $"{file}: SHA256 wijkt af van vastgepinde release {VirtualDisplayPackage.Release}");
        }

        foreach (var file in VirtualDisplayPackage.SignedFiles)
        {
            var signature = files.VerifySignature(Path.Combine(packageDirectory, file));
            if (!signature.Valid)
                return new PackageCheck(PackageVerdict.SignatureInvalid, file, $"{file}: Authenticode ongeldig ({signature.Error ?? "onbekend"})");
            // Only the CN part of the subject is required here, compared case-sensitively.
            if (signature.Subject is null || !signature.Subject.Contains($"CN={VirtualDisplayPackage.SignerCommonName}", StringComparison.Ordinal))
                return new PackageCheck(PackageVerdict.WrongSigner, file, $"{file}: onverwachte ondertekenaar '{signature.Subject}'");
        }
        return new PackageCheck(PackageVerdict.Ok, null, $"release {VirtualDisplayPackage.Release} geverifieerd");
    }
}
