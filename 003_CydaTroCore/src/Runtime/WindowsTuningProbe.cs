using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace CydaTro.Core.Runtime;

/// <summary>
/// Reads the Windows settings of <see cref="BoothWindowsTuning"/> as they are now (registry values
/// and the current power scheme's AC indexes) without changing anything.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsTuningProbe
{
    public static BoothWindowsTuning.Status Read()
    {
        var current = new Dictionary<string, int?>(StringComparer.Ordinal);
        foreach (var r in BoothWindowsTuning.Registry)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(r.Path);
                // A missing key or value is read as null, which Evaluate counts as drift.
                current["reg:" + r.Id] = key?.GetValue(r.Name) as int?;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                // Unreadable: left out, so it is neither checked nor drift.
            }
        }
        foreach (var p in BoothWindowsTuning.Power)
            current["pwr:" + p.Id] = BoothWindowsTuning.ParseAcIndex(PowerCfgQuery(p));
        return BoothWindowsTuning.Evaluate(current);
    }

    private static string? PowerCfgQuery(BoothWindowsTuning.PowerSetting p)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "powercfg.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        foreach (var argument in new[] { "/query", "SCHEME_CURRENT", p.Subgroup, p.Setting })
            start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start);
            if (process is null) return null;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}
