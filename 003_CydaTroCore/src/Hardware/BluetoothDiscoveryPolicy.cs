namespace CydaTro.Core.Hardware;

/// <summary>
/// Windows discovery as <b>evidence</b> for the BLE light selectors (docs/HARDWARE.md): a found name/id proves only that the
/// address exists and that a BLE endpoint may be close — never the service/characteristic/identify/frame that the
/// BLE light protocol writes. No existing selector/protocol is changed here: picking a row yields an id string the
/// existing "Lampprofiel > Selector gebruiken" buttons consume; <see cref="Build"/>'s safety net is UI presentation only
/// (non-controllable rows, hint texts) — driver-level enforcement lives in the light driver. Ordering is
/// deterministic: profiled focus target first, then previously paired devices, then a bounded name order.
/// </summary>
public static class BluetoothDiscoveryPolicy
{
    /// <summary>Hard cap on listed devices — discovery can return hundreds (a cafe has many strangers' devices).
    /// Bounded output AND a bounded scan, both UI/adapter facts only.</summary>
    public const int MaxDevices = 50;
    public static readonly TimeSpan MaxScan = TimeSpan.FromSeconds(8);

    public static IReadOnlyList<BluetoothListEntry> Build(IEnumerable<BluetoothSeen> seen, string? configuredBleDeviceId)
    {
        // Case-insensitive ids match the comparison used for the configured id below.
        var byId = new Dictionary<string, BluetoothSeen>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in seen)
        {
            // Blank ids are skipped: they can neither be merged nor selected.
            if (string.IsNullOrWhiteSpace(item.Id)) continue;
            // Duplicates merge even after the cap is reached. The cap only limits new ids other than
            // the configured one, in arrival order and before sorting.
            if (byId.TryGetValue(item.Id, out var existing))
            {
                // two backends (classic + LE watcher) reported the same id: keep the richest picture (named paired LE row)
                byId[item.Id] = existing with
                {
                    Paired = existing.Paired || item.Paired,
                    Name = string.IsNullOrWhiteSpace(existing.Name) ? item.Name : existing.Name,
                    LowEnergy = existing.LowEnergy || item.LowEnergy,
                };
            }
            else if (byId.Count < MaxDevices
                || string.Equals(item.Id, configuredBleDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                byId[item.Id] = item;
            }
        }
        return byId.Values
            .Select(s =>
            {
                // Requires all three conditions. Because ids are unique under the same comparer,
                // at most one row qualifies.
                var controllable = s.LowEnergy
                    && !string.IsNullOrWhiteSpace(configuredBleDeviceId)
                    && string.Equals(s.Id, configuredBleDeviceId, StringComparison.OrdinalIgnoreCase);
                var status = controllable
                    ? "Ingesteld BLE-lampprofiel; testen via LED-test (alleen een exacte ACK telt als bevestiging)."
                    : s.LowEnergy
                        ? "Gevonden, niet bestuurbaar: geen ondersteund lampprofiel. Stel service, characteristic en frame in via Beheer."
                        : "Klassiek Bluetooth: niet bestuurbaar als lamp (TORRINIA stuurt alleen BLE-GATT met profiel).";
                return new BluetoothListEntry(
                    s.Id,
                    string.IsNullOrWhiteSpace(s.Name) ? "(naamloos)" : s.Name.Trim(),
                    s.Paired,
                    s.LowEnergy,
                    controllable,
                    status);
            })
            // controllable profiled focus target FIRST (a visible device under the capped page must still show as usable),
            // then paired, then a bounded name order — the configured id is passed explicitly, never inferred from the UI
            .OrderByDescending(e => e.Controllable)
            .ThenByDescending(e => e.Paired)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Operator guidance per radio state (UI text source, tested). Own Bluetooth write paths are out of scope:
    /// pairing/enabling happens through Windows settings, this app only names the missing state.</summary>
    public static string AdapterText(BluetoothAdapterState state) => state switch
    {
        BluetoothAdapterState.On => "Bluetooth-adapter aan.",
        BluetoothAdapterState.NoAdapter => "Geen Bluetooth-adapter gevonden op deze pc.",
        BluetoothAdapterState.RadioOff => "Bluetooth staat uit. Zet Bluetooth aan via Windows-instellingen.",
        BluetoothAdapterState.AccessDenied => "Windows geeft geen toegang tot Bluetooth (privacy-instelling).",
        _ => "Bluetooth-status onbekend.",
    };

    /// <summary>Scan guard: service menu visible, booth idle (transactions and print are not paused for a scan).</summary>
    public static string? ScanRefusal(bool servicePanelVisible, bool boothBusy)
        => !servicePanelVisible ? "Alleen vanuit het geopende servicemenu."
        : boothBusy ? "Booth is bezig (sessie, betaling of print). Probeer straks opnieuw."
        : null;
}
