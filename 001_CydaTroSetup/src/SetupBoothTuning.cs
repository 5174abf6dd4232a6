/*
 * Applies a fixed list of HKLM DWORD policies and AC power settings of the current power scheme,
 * and records each earlier value in a JSON backup under ProgramData. Apply merges into any
 * existing backup. For each setting it reads the current value, remembers it, and writes only
 * where NeedsChange says so. It then reactivates the scheme and saves the backup. Restore replays
 * the stored originals and deletes the file. Every powercfg call goes through PowerCfgOutput,
 * which runs the tool synchronously and returns its standard output.
 */
using System.Diagnostics;
using CydaTro.Core.Runtime;
using Microsoft.Win32;

namespace CydaTro.Setup;

/// <summary>
/// Windows-kant van <see cref="BoothWindowsTuning"/>: zet de registerbeleidsregels en de
/// AC-energie-instellingen, en bewaart de oorspronkelijke waarden in een backupbestand zodat
/// <c>--restore-booth-tuning</c> ze terugzet.
/// </summary>
internal static class SetupBoothTuning
{
    static string BackupPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "CydaTro", "Data", "booth-tuning-backup.json");

    static string PowerCfg => Path.Combine(Environment.SystemDirectory, "powercfg.exe");

    internal static void Apply(Action<string> log)
    {
        log("Booth tuning (Windows)");
        // An existing backup keeps the pre-tuning originals of an earlier run.
        var backup = File.Exists(BackupPath)
            ? BoothWindowsTuning.Deserialize(File.ReadAllText(BackupPath))
            : new BoothWindowsTuning.Backup();
        // Each registry entry is handled on its own: a permission or IO error is logged and the
        // loop goes on with the next entry.
        foreach (var r in BoothWindowsTuning.Registry)
        {
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(r.Path);
                // A missing value, or one that is not a DWORD, reads as null and is passed to
                // Remember as null. Restore deletes a value whose stored original is null.
                var current = key.GetValue(r.Name) as int?;
                BoothWindowsTuning.Remember(backup, "reg:" + r.Id, current);
                if (BoothWindowsTuning.NeedsChange(current, r.Value))
                    key.SetValue(r.Name, r.Value, RegistryValueKind.DWord);
                // The target value is logged whether or not a write was needed.
                log($"  {r.Id}: {r.Value}");
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                log($"  {r.Id}: {ex.Message}");
            }
        }
        foreach (var p in BoothWindowsTuning.Power)
        {
            var current = BoothWindowsTuning.ParseAcIndex(
                PowerCfgOutput("/query", "SCHEME_CURRENT", p.Subgroup, p.Setting));
            // An unreadable setting (e.g. no Wi-Fi adapter) is left alone.
            if (current is null)
            {
                log($"  {p.Id}: -");
                continue;
            }
            BoothWindowsTuning.Remember(backup, "pwr:" + p.Id, current);
            if (BoothWindowsTuning.NeedsChange(current, p.AcValue))
                SetAcValue(p, p.AcValue);
            log($"  {p.Id}: {p.AcValue}");
        }
        // Reactivating the current scheme makes the changed AC index values take effect.
        PowerCfgOutput("/setactive", "SCHEME_CURRENT");
        Directory.CreateDirectory(Path.GetDirectoryName(BackupPath)!);
        // The backup is written only after all settings were processed. An exception from powercfg
        // before this point leaves the backup file as it was.
        File.WriteAllText(BackupPath, BoothWindowsTuning.Serialize(backup));
        ReportEosUtility(log);
    }

    internal static void Restore(Action<string> log)
    {
        // Without a backup, Restore changes nothing.
        if (!File.Exists(BackupPath))
        {
            log("Geen booth-tuning-backup gevonden: " + BackupPath);
            return;
        }
        var backup = BoothWindowsTuning.Deserialize(File.ReadAllText(BackupPath));
        foreach (var r in BoothWindowsTuning.Registry)
        {
            if (!backup.Values.TryGetValue("reg:" + r.Id, out var original))
                continue;
            // Registry errors are not caught here. An exception ends Restore before the backup
            // file is deleted, so the restore can be run again.
            using var key = Registry.LocalMachine.CreateSubKey(r.Path);
            // A value that did not exist before tuning is removed again.
            if (original is { } value)
                key.SetValue(r.Name, value, RegistryValueKind.DWord);
            else
                key.DeleteValue(r.Name, throwOnMissingValue: false);
            log($"  {r.Id}: {original?.ToString() ?? "-"}");
        }
        foreach (var p in BoothWindowsTuning.Power)
        {
            // Power settings without a stored original, including those that were unreadable
            // during Apply, are skipped.
            if (backup.Values.GetValueOrDefault("pwr:" + p.Id) is not { } original)
                continue;
            SetAcValue(p, original);
            log($"  {p.Id}: {original}");
        }
        PowerCfgOutput("/setactive", "SCHEME_CURRENT");
        // Once the backup is deleted, the next Apply treats the values current at that moment as
        // the originals.
        File.Delete(BackupPath);
        log("Booth tuning hersteld.");
    }

    static void SetAcValue(BoothWindowsTuning.PowerSetting p, int value) =>
        PowerCfgOutput("/setacvalueindex", "SCHEME_CURRENT", p.Subgroup, p.Setting, value.ToString());

    /// <summary>EOS Utility grijpt de Canon-camera voor digiCamControl; alleen melden.</summary>
    static void ReportEosUtility(Action<string> log)
    {
        // Both the machine-wide and the per-user Run keys are scanned. A missing key yields no
        // names.
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            using var run = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
            foreach (var name in run?.GetValueNames() ?? [])
            {
                if (BoothWindowsTuning.IsEosUtilityAutostart(name, run!.GetValue(name) as string))
                    log($"  EOS Utility start automatisch ({root.Name}\\...\\Run\\{name}); schakel dit uit.");
            }
        }
    }

    /// <summary>
    /// Runs powercfg from the system directory without a window, passing each argument separately.
    /// The exit code is not checked.
    /// </summary>
    static string PowerCfgOutput(params string[] arguments)
    {
        var start = new ProcessStartInfo(PowerCfg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)
                            ?? throw new InvalidOperationException("powercfg.exe kon niet starten.");
        // Standard output is read to the end before WaitForExit, so a full output pipe cannot
        // block the child while this process waits for it.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
