/*
 * Gathers facts about the installed x64 Visual C++ runtime: OS architecture, the install flag and
 * version from the 64-bit registry view, and file versions of the runtime DLLs in the system
 * directory. A missing registry key gives false while a registry read failure gives null, and
 * errors never propagate to the caller.
 */
namespace CydaTro.Core.Tools.Windows;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

/// <summary>
/// VC-runtime: de registry-versie (Installed/Major.Minor.Bld.Rbld) is de
/// versiebron; DLL-bestandsversies zijn aanvullend diagnostisch.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsVcRuntimeDetector
{
    public static VcRuntimeFacts Detect()
    {
        var f = new VcRuntimeFacts
        {
            IsX64Os = RuntimeInformation.OSArchitecture == Architecture.X64,
        };
        bool? registryInstalled = null;
        Version? registryVersion = null;
        try
        {
            // The 64-bit view is opened explicitly so that a 32-bit process reads the same key
            // instead of the redirected WOW6432Node one.
            using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X64");
            if (k is null)
            {
                registryInstalled = false;
            }
            else
            {
                // Only a DWORD value of exactly 1 counts as installed; a missing or differently
                // typed value gives false.
                registryInstalled = k.GetValue("Installed") is int i && i == 1;
                // Major, Minor and Bld must all be DWORDs to form a version; Rbld is optional and
                // defaults to 0, so 14, 38 and 33135 without Rbld give 14.38.33135.0.
                if (k.GetValue("Major") is int ma && k.GetValue("Minor") is int mi
                    && k.GetValue("Bld") is int bl)
                    registryVersion = new Version(ma, mi, bl,
                        k.GetValue("Rbld") is int r ? r : 0);
            }
        }
        catch { registryInstalled = null; }

        // Keys compare case-insensitively like Windows file names, and each listed DLL gets an
        // entry, null when missing or unreadable.
        var vers = new Dictionary<string, Version?>(StringComparer.OrdinalIgnoreCase);
        foreach (var dll in OpenRgbPackage.VcRuntimeDlls)
        {
            var path = Path.Combine(Environment.SystemDirectory, dll);
            try
            {
                if (!File.Exists(path)) { vers[dll] = null; continue; }
                var vi = FileVersionInfo.GetVersionInfo(path);
                vers[dll] = new Version(vi.FileMajorPart, vi.FileMinorPart, vi.FileBuildPart, vi.FilePrivatePart);
            }
            catch { vers[dll] = null; }
        }
        // The with expression copies f, keeping IsX64Os, and adds the three collected results.
        return f with { RegistryInstalled = registryInstalled, RegistryVersion = registryVersion, DllVersions = vers };
    }
}
