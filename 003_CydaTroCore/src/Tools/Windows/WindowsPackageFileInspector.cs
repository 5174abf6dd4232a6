/*
 * Computes a file's SHA-256 and checks its Authenticode signature through native WinVerifyTrust.
 * When the signature verifies, it also reads the signer certificate's subject. The hash is
 * streamed, so large files are not loaded whole. Verification first asks WinVerifyTrust, then
 * extracts the certificate only if that returned zero.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CydaTro.Core.Tools.Windows;

/// <summary>
/// Bron-inspectie op Windows zonder shell: SHA256 via <see cref="SHA256.HashData(Stream)"/>
/// (gestreamde hash, kleine-letter-hex) en authenticode-verificatie via de win32
/// WinVerifyTrust (geen <c>signtool</c>-shell-uitvoer). Bij een geldige handtekening
/// wordt het subject van het ondertekeningscertificaat teruggegeven.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPackageFileInspector : IPackageFileInspector
{
    /// <inheritdoc />
    public string? Sha256(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        using var stream = File.OpenRead(path);
        // The 32-byte digest becomes 64 hex characters, lowered so it compares equal to lowercase
        // manifest hashes.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <inheritdoc />
    public SignatureCheck VerifySignature(string path)
    {
        var trust = WinTrust.Verify(path);
        if (trust != 0)
        {
            // The raw status is formatted as eight hex digits; for example, a return of -1 shows
            // as "WinVerifyTrust 0xFFFFFFFF".
            return new SignatureCheck(false, null, $"WinVerifyTrust 0x{trust:X8}");
        }
        // X.509-subjecttekst voor de organisatieverificatie.
        try
        {
            // Reading the certificate can still fail after a successful trust check, and that case
            // is reported as unsigned with the exception message.
            using var cert = X509Certificate.CreateFromSignedFile(path);
            return new SignatureCheck(true, cert.Subject, null);
        }
        catch (Exception ex)
        {
            return new SignatureCheck(false, null, ex.Message);
        }
    }

    /// <summary>WinVerifyTrust met WINTRUST_ACTION_GENERIC_VERIFY_V2, geen UI, geen revocation.</summary>
    private static class WinTrust
    {
        // 00AAC56B-CD44-11d0-8CC2-00C04FC295EE
        private static readonly Guid GenericVerifyV2 =
            new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref Data data);

        /// <summary>
        /// Builds the native file-info block in unmanaged memory, because the trust data refers to
        /// it by pointer rather than embedding it.
        /// </summary>
        public static int Verify(string path)
        {
            var fi = new FileInfo
            {
                cbStruct = Marshal.SizeOf<FileInfo>(),
                path = path,
            };
            var fiPtr = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
            try
            {
                // StructureToPtr also allocates a native UTF-16 copy of path, which
                // DestroyStructure must release before the block itself is freed.
                Marshal.StructureToPtr(fi, fiPtr, false);
                var action = GenericVerifyV2;
                var data = new Data
                {
                    cbStruct = Marshal.SizeOf<Data>(),
                    uiChoice = 2,          // WTD_UI_NONE
                    revocationChecks = 0,  // WTD_REVOKE_NONE
                    unionChoice = 1,       // WTD_CHOICE_FILE
                    file = fiPtr,
                };
                // Zero means the file verified. Any other value is the native status, passed back
                // unchanged.
                return WinVerifyTrust(new nint(-1), ref action, ref data);
            }
            finally
            {
                Marshal.DestroyStructure<FileInfo>(fiPtr);
                Marshal.FreeHGlobal(fiPtr);
            }
        }

        /// <summary>
        /// Field order and types follow the native layout; cbStruct must hold this struct's
        /// marshalled size or the call rejects it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfo
        {
            public int cbStruct;
            public string path;
            public nint hFile;
            public nint knownSubject;
        }

        private struct Data
        {
            public int cbStruct;
            public nint policy;
            public nint sip;
            public int uiChoice;
            public int revocationChecks;
            public int unionChoice;
            public nint file;
            public int stateAction;
            public nint stateData;
            public nint urlRef;
            public int provFlags;
            public int uiContext;
            public nint signatureSettings;
        }
    }
}
