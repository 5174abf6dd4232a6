/*
 * Builds an identity string for an already-open file from its normalised path plus the volume
 * serial, 64-bit file index and creation time Windows reports for that handle.
 */
using System.Runtime.InteropServices;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// Reads Windows NTFS file identity for the exact handle already opened. This is a dependency-free
/// API surface wrapper; ownership remains with the caller's existing FileStream/SafeHandle.
/// </summary>
public static class Ci2CreditsFileIdentity
{
    /// <summary>
    /// SetLastError lets the Win32 error code be read after a false return.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        out FileInfo info);

    public static string Read(FileStream file, string path)
    {
        // Throws on non-Windows, a failed query, or a zero file index, so no identity is built
        // without a usable index.
        if (!OperatingSystem.IsWindows()
            || !GetFileInformationByHandle(file.SafeFileHandle, out var info)
            || (info.IndexHigh == 0 && info.IndexLow == 0))
        {
            throw new IOException("cash2_creditfile_identity_unavailable");
        }

        // Invariant upper-casing makes case variants of one path give the same prefix.
        return string.Concat(
            Path.GetFullPath(path).ToUpperInvariant(),
            $":{info.Volume}:{info.IndexHigh}:{info.IndexLow}:{info.CreationHigh}:{info.CreationLow}");
    }

    /// <summary>
    /// Field order mirrors BY_HANDLE_FILE_INFORMATION, each FILETIME as low then high half;
    /// reordering breaks marshalling.
    /// </summary>
    private struct FileInfo
    {
        public uint Attributes;
        public uint CreationLow;
        public uint CreationHigh;
        public uint AccessLow;
        public uint AccessHigh;
        public uint WriteLow;
        public uint WriteHigh;
        public uint Volume;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }
}
