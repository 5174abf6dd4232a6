/*
 * Lists installed programs as name and optional version pairs. It walks the per-machine 64-bit,
 * per-machine 32-bit and per-user uninstall registry keys in that order. Any exception yields null
 * rather than a partial list.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace CydaTro.Core.Tools.Windows;

/// <summary>
/// Alleen weergave-metadata (DisplayName/DisplayVersion) uit de uninstall-sleutels
/// van het register; bij een fout <c>null</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsInstalledPrograms
{
    public static IReadOnlyCollection<(string DisplayName, string? DisplayVersion)> Read()
    {
        try
        {
            var list = new List<(string, string?)>();
            // The same program can appear under more than one root, and such entries are kept as
            // duplicates.
            foreach (var (root, path) in new (RegistryKey Root, string Path)[]
            {
                (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                (Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
            })
            {
                using var key = root.OpenSubKey(path);
                if (key is null)
                {
                    continue;
                }
                foreach (var sub in key.GetSubKeyNames())
                {
                    using var e = key.OpenSubKey(sub);
                    var name = e?.GetValue("DisplayName") as string;
                    // Subkeys that have no DisplayName, an empty one, or a non-string one are
                    // skipped, as are subkeys that fail to open.
                    if (name is { Length: > 0 })
                    {
                        list.Add((name, e!.GetValue("DisplayVersion") as string));
                    }
                }
            }
            return list;
        }
        catch
        {
            // The declared return type is non-nullable, but callers still receive null here.
            return null!;
        }
    }
}
