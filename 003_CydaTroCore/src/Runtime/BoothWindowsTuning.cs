/*
 * Holds fixed tables of desired registry values and power-plan AC indexes, and compares readings
 * against them. Before a value is changed, Remember stores its original in a Backup once per id.
 * Serialize and Deserialize turn that backup into JSON and back. ParseAcIndex pulls the current AC
 * index out of command output. Evaluate takes readings keyed "reg:" or "pwr:" plus a table id and
 * reports ok, drift or unknown, which ToTelemetry wraps with a timestamp.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CydaTro.Core.Runtime;

public static class BoothWindowsTuning
{
    /// <summary>
    /// Each entry gives an id, a key path, a value name and the integer the value should hold.
    /// </summary>
    public static readonly IReadOnlyList<RegistrySetting> Registry =
    [
        new("wu_no_auto_reboot","SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU","NoAutoRebootWithLoggedOnUsers",1),
        new("wu_active_start","SOFTWARE\\Microsoft\\WindowsUpdate\\UX\\Settings","ActiveHoursStart",8),
        new("wu_active_end","SOFTWARE\\Microsoft\\WindowsUpdate\\UX\\Settings","ActiveHoursEnd",2),
        new("fast_startup_off","SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power","HiberbootEnabled",0),
        new("delivery_opt_off","SOFTWARE\\Policies\\Microsoft\\Windows\\DeliveryOptimization","DODownloadMode",0),
        new("consumer_tips_off","SOFTWARE\\Policies\\Microsoft\\Windows\\CloudContent","DisableWindowsConsumerFeatures",1)
    ];

    /// <summary>
    /// Subgroup and setting are passed as written, either as an alias or as a GUID; AcValue is the
    /// wanted AC index.
    /// </summary>
    public static readonly IReadOnlyList<PowerSetting> Power =
    [
        new("usb_selective_suspend","SUB_USB","USBSELECTSUSPEND",0),
        new("sleep_never","SUB_SLEEP","STANDBYIDLE",0),
        new("hibernate_never","SUB_SLEEP","HIBERNATEIDLE",0),
        new("pcie_aspm_off","SUB_PCIEXPRESS","ASPM",0),
        new("wifi_max_performance","19cbb8fa-5279-450e-9fac-8a3d5fedd0c1","12bbebe6-58d6-4636-95bb-3217ef867c1a",0)
    ];

    /// <summary>
    /// The first match wins. For "Current AC Power Setting Index: 0x00000000" the group is
    /// "00000000", which gives 0.
    /// </summary>
    private static readonly Regex AcLine = new(@"(?:Current AC Power Setting Index|Huidige index voor wisselstroominstelling|AC)[^:]*:\s*0x([0-9a-fA-F]+)", RegexOptions.CultureInvariant);

    public sealed record RegistrySetting(string Id, string Path, string Name, int Value);
    public sealed record PowerSetting(string Id, string Subgroup, string Setting, int AcValue);

    /// <summary>
    /// The first write wins, so a later call cannot overwrite the pre-change value; a null original
    /// is stored as is.
    /// </summary>
    public static bool Remember(Backup backup, string id, int? original)
    {
        if (backup.Values.ContainsKey(id)) return false;
        backup.Values[id] = original;
        return true;
    }

    /// <summary>
    /// A null reading never equals a desired value, so it always counts as needing change.
    /// </summary>
    public static bool NeedsChange(int? current, int desired) => current != desired;

    public static int? ParseAcIndex(string? output)
    {
        var match = AcLine.Match(output ?? "");
        if (!match.Success) return null;
        // Hex that does not fit an int, such as 0xFFFFFFFF, fails TryParse and yields null.
        return int.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    public static string Serialize(Backup b) => JsonSerializer.Serialize(b.Values, new JsonSerializerOptions { WriteIndented = true });

    public static Backup Deserialize(string json)
    {
        // Blank text and malformed JSON both give an empty backup rather than an error.
        if (string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            var values = JsonSerializer.Deserialize<Dictionary<string,int?>>(json);
            // The values are copied into an ordinal-keyed dictionary; a JSON null gives an empty
            // one.
            return new Backup { Values = values == null ? new(StringComparer.Ordinal) : new(values, StringComparer.Ordinal) };
        }
        catch (JsonException) { return new(); }
    }

    public static bool IsEosUtilityAutostart(string valueName, string? command)
    {
        // Keep the match anchored on an EOS Utility name; a bare EOS substring
        // would also block other camera tools.
        if (!valueName.Contains("EOS", StringComparison.OrdinalIgnoreCase)) return false;
        // With a command, the command itself must mention EOS. For example, valueName "EOS
        // Utility" with command "C:\x\foo.exe" returns false.
        var haystack = command ?? valueName;
        if (!haystack.Contains("EOS", StringComparison.OrdinalIgnoreCase)) return false;
        return command == null
            || command.Contains("EOS Utility", StringComparison.OrdinalIgnoreCase)
            || command.Contains("EOSUtility", StringComparison.OrdinalIgnoreCase)
            || valueName.Contains("EOS Utility", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A registry id counts as checked even when its reading is null, which then shows as drift; a
    /// power id counts only when it has a value. For example, only "pwr:sleep_never"=0 gives
    /// checked 1 and state ok.
    /// </summary>
    public static Status Evaluate(IReadOnlyDictionary<string,int?> current)
    {
        var drift = new List<string>();
        var checkedCount = 0;
        foreach (var r in Registry)
            if (current.TryGetValue("reg:"+r.Id, out var v)) { checkedCount++; if (!NeedsChange(v, r.Value)) continue; drift.Add(r.Id); }
        foreach (var p in Power)
            if (current.TryGetValue("pwr:"+p.Id, out var v) && v != null) { checkedCount++; if (!NeedsChange(v, p.AcValue)) continue; drift.Add(p.Id); }
        // No matching keys means nothing was measured, so the state is unknown rather than ok.
        if (checkedCount == 0) return new("unknown", [], 0);
        return new(drift.Count == 0 ? "ok" : "drift", drift, checkedCount);
    }

    public static object ToTelemetry(Status s, DateTimeOffset at) => new { state=s.State, drift=s.Drift, checkedCount=s.Checked, checkedAt=at };

    public sealed class Backup { public Dictionary<string,int?> Values { get; init; } = new(StringComparer.Ordinal); }
    public sealed record Status(string State, IReadOnlyList<string> Drift, int Checked);
}
