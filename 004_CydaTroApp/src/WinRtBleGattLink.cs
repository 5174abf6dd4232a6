using CydaTro.Core.Hardware;
using CydaTro.Core.Lighting;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace CydaTro.App;

/// <summary>
/// The Windows (WinRT) Bluetooth stack behind the BLE lamp adapter, plus the adapter check, the
/// discovery list of the service menu and the advertisement scan of the online bridge.
/// A device id is a Windows device id from discovery, or a Bluetooth address ("AA:BB:CC:DD:EE:FF").
/// </summary>
internal sealed class WinRtBleGattLink : IBleGattLink
{
    private readonly object _gate = new();
    private readonly Dictionary<string, BluetoothLEDevice> _devices = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<GattDeviceService> _services = [];

    public event Action? Disconnected;

    public async Task<IBleCharacteristic?> OpenAsync(string deviceId, Guid service, Guid characteristic, CancellationToken ct)
    {
        BluetoothLEDevice? device = await DeviceAsync(deviceId, ct);
        if (device is null)
        {
            return null;
        }
        GattDeviceServicesResult services = await device.GetGattServicesForUuidAsync(service, BluetoothCacheMode.Uncached).AsTask(ct);
        if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
        {
            return null;
        }
        GattDeviceService gattService = services.Services[0];
        lock (_gate) _services.Add(gattService);
        if (await gattService.RequestAccessAsync().AsTask(ct) != DeviceAccessStatus.Allowed)
        {
            return null;
        }
        GattCharacteristicsResult found = await gattService.GetCharacteristicsForUuidAsync(characteristic, BluetoothCacheMode.Uncached).AsTask(ct);
        return found.Status == GattCommunicationStatus.Success && found.Characteristics.Count > 0
            ? new Characteristic(found.Characteristics[0])
            : null;
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            foreach (GattDeviceService service in _services) service.Dispose();
            _services.Clear();
            foreach (BluetoothLEDevice device in _devices.Values)
            {
                device.ConnectionStatusChanged -= OnConnectionStatusChanged;
                device.Dispose();
            }
            _devices.Clear();
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>One open device per id; a dropped connection raises <see cref="Disconnected"/>.</summary>
    private async Task<BluetoothLEDevice?> DeviceAsync(string deviceId, CancellationToken ct)
    {
        lock (_gate)
        {
            if (_devices.TryGetValue(deviceId, out BluetoothLEDevice? open)) return open;
        }
        BluetoothLEDevice? device = TryParseAddress(deviceId) is { } address
            ? await BluetoothLEDevice.FromBluetoothAddressAsync(address).AsTask(ct)
            : await BluetoothLEDevice.FromIdAsync(deviceId).AsTask(ct);
        if (device is null)
        {
            return null;
        }
        lock (_gate)
        {
            if (_devices.TryGetValue(deviceId, out BluetoothLEDevice? raced))
            {
                device.Dispose();
                return raced;
            }
            _devices[deviceId] = device;
        }
        device.ConnectionStatusChanged += OnConnectionStatusChanged;
        return device;
    }

    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
        {
            Disconnected?.Invoke();
        }
    }

    /// <summary>NoAdapter without a Bluetooth adapter or radio, AccessDenied when Windows refuses radio access.</summary>
    public static async Task<BluetoothAdapterState> AdapterStateAsync(CancellationToken ct)
    {
        BluetoothAdapter? adapter = await BluetoothAdapter.GetDefaultAsync().AsTask(ct);
        if (adapter is null)
        {
            return BluetoothAdapterState.NoAdapter;
        }
        RadioAccessStatus access = await Radio.RequestAccessAsync().AsTask(ct);
        if (access is RadioAccessStatus.DeniedByUser or RadioAccessStatus.DeniedBySystem)
        {
            return BluetoothAdapterState.AccessDenied;
        }
        Radio? radio = await adapter.GetRadioAsync().AsTask(ct);
        if (radio is null)
        {
            return BluetoothAdapterState.NoAdapter;
        }
        return radio.State == RadioState.On ? BluetoothAdapterState.On : BluetoothAdapterState.RadioOff;
    }

    /// <summary>
    /// Paired and nearby devices from both backends (Bluetooth LE and classic), watched until
    /// every watcher finished its enumeration or <paramref name="maxScan"/> passed.
    /// </summary>
    public static async Task<IReadOnlyList<BluetoothSeen>> DiscoverAllAsync(TimeSpan maxScan, CancellationToken ct)
    {
        (string Selector, bool LowEnergy)[] selectors =
        [
            (BluetoothLEDevice.GetDeviceSelectorFromPairingState(true), true),
            (BluetoothLEDevice.GetDeviceSelectorFromPairingState(false), true),
            (BluetoothDevice.GetDeviceSelectorFromPairingState(true), false),
            (BluetoothDevice.GetDeviceSelectorFromPairingState(false), false),
        ];
        var seen = new List<BluetoothSeen>();
        var watchers = new List<DeviceWatcher>();
        var finished = new HashSet<DeviceWatcher>();
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Finished(DeviceWatcher watcher)
        {
            lock (finished)
            {
                if (finished.Add(watcher) && finished.Count == selectors.Length) completed.TrySetResult();
            }
        }
        foreach (var (selector, lowEnergy) in selectors)
        {
            DeviceWatcher watcher = DeviceInformation.CreateWatcher(selector, null, DeviceInformationKind.AssociationEndpoint);
            watcher.Added += (_, info) =>
            {
                lock (seen) seen.Add(new BluetoothSeen(info.Id, info.Name ?? "", info.Pairing?.IsPaired == true, lowEnergy));
            };
            // Windows only enumerates while Added, Updated and Removed all have handlers; the list
            // itself needs only the additions.
            watcher.Updated += (_, _) => { };
            watcher.Removed += (_, _) => { };
            watcher.EnumerationCompleted += (sender, _) => Finished(sender);
            // An aborted watcher (radio switched off, access revoked) counts as done.
            watcher.Stopped += (sender, _) => Finished(sender);
            watchers.Add(watcher);
        }
        try
        {
            foreach (DeviceWatcher watcher in watchers) watcher.Start();
            await Task.WhenAny(completed.Task, Task.Delay(maxScan, ct));
            ct.ThrowIfCancellationRequested();
        }
        finally
        {
            foreach (DeviceWatcher watcher in watchers)
            {
                if (watcher.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted) watcher.Stop();
            }
        }
        lock (seen) return seen.ToArray();
    }

    /// <summary>
    /// Listens to BLE advertisements for <paramref name="duration"/> and lists each address once,
    /// with the last name it advertised and whether it accepts connections.
    /// </summary>
    public static async Task<IReadOnlyList<(string address, string name, bool connectable)>> ScanAsync(TimeSpan duration, CancellationToken ct)
    {
        var found = new Dictionary<ulong, (string address, string name, bool connectable)>();
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        watcher.Received += (_, args) =>
        {
            lock (found)
            {
                bool known = found.TryGetValue(args.BluetoothAddress, out var earlier);
                string name = args.Advertisement.LocalName;
                found[args.BluetoothAddress] = (FormatAddress(args.BluetoothAddress),
                    string.IsNullOrEmpty(name) && known ? earlier.name : name ?? "",
                    args.IsConnectable || (known && earlier.connectable));
            }
        };
        watcher.Start();
        try
        {
            await Task.Delay(duration, ct);
        }
        finally
        {
            watcher.Stop();
        }
        lock (found) return found.Values.ToArray();
    }

    private static string FormatAddress(ulong address) =>
        string.Join(":", Enumerable.Range(0, 6).Select(i => ((address >> (8 * (5 - i))) & 0xFF).ToString("X2")));

    private static ulong? TryParseAddress(string id)
    {
        string hex = id.Replace(":", "").Replace("-", "");
        return hex.Length == 12 && ulong.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out ulong address)
            ? address
            : null;
    }

    /// <summary>One GATT characteristic; a failed or refused write reports Unreachable.</summary>
    private sealed class Characteristic(GattCharacteristic characteristic) : IBleCharacteristic
    {
        public BleCharProps Properties
        {
            get
            {
                GattCharacteristicProperties p = characteristic.CharacteristicProperties;
                BleCharProps props = 0;
                if (p.HasFlag(GattCharacteristicProperties.WriteWithoutResponse)) props |= BleCharProps.WriteNoResponse;
                if (p.HasFlag(GattCharacteristicProperties.Write)) props |= BleCharProps.Write;
                if (p.HasFlag(GattCharacteristicProperties.Notify)) props |= BleCharProps.Notify;
                if (p.HasFlag(GattCharacteristicProperties.Indicate)) props |= BleCharProps.Indicate;
                return props;
            }
        }

        public async Task<IAsyncDisposable?> SubscribeAsync(Action<byte[]> onValue, CancellationToken ct)
        {
            // Notify is preferred; Indicate only when the characteristic has no Notify.
            GattClientCharacteristicConfigurationDescriptorValue mode =
                characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify)
                    ? GattClientCharacteristicConfigurationDescriptorValue.Notify
                    : characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate)
                        ? GattClientCharacteristicConfigurationDescriptorValue.Indicate
                        : GattClientCharacteristicConfigurationDescriptorValue.None;
            if (mode == GattClientCharacteristicConfigurationDescriptorValue.None)
            {
                return null;
            }
            void Changed(GattCharacteristic sender, GattValueChangedEventArgs args) => onValue(ToBytes(args.CharacteristicValue));
            characteristic.ValueChanged += Changed;
            GattCommunicationStatus status;
            try
            {
                status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(mode).AsTask(ct);
            }
            catch
            {
                characteristic.ValueChanged -= Changed;
                throw;
            }
            if (status != GattCommunicationStatus.Success)
            {
                characteristic.ValueChanged -= Changed;
                return null;
            }
            return new Subscription(characteristic, Changed);
        }

        public async Task<BleWriteStatus> WriteAsync(byte[] data, bool withResponse, CancellationToken ct)
        {
            var writer = new DataWriter();
            writer.WriteBytes(data);
            try
            {
                GattWriteResult result = await characteristic.WriteValueWithResultAsync(writer.DetachBuffer(),
                    withResponse ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse).AsTask(ct);
                return result.Status == GattCommunicationStatus.Success ? BleWriteStatus.Ok : BleWriteStatus.Unreachable;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // A device that went away mid-write throws from the stack.
                return BleWriteStatus.Unreachable;
            }
        }

        private static byte[] ToBytes(IBuffer buffer)
        {
            var bytes = new byte[buffer.Length];
            using DataReader reader = DataReader.FromBuffer(buffer);
            reader.ReadBytes(bytes);
            return bytes;
        }
    }

    /// <summary>Ends notifications: the handler is removed and the descriptor reset, ignoring a lost device.</summary>
    private sealed class Subscription(
        GattCharacteristic characteristic,
        TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> handler) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            characteristic.ValueChanged -= handler;
            try
            {
                await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
            }
            catch (Exception)
            {
            }
        }
    }
}
