/*
 * Service-menu tools for learning and testing a physical start button, exporting sessions,
 * checking Windows settings and showing the status glance. Device discovery merges a Win32
 * raw-input keyboard list with a background hardware scan into list items. Each item's Tag holds a
 * learnable keyboard path or null, and the selection, learn and test handlers set
 * _buttonSelectedPath, _buttonLearning and _buttonTesting from it. The device handlers capture a
 * service device fence first and check it again after each await, so a result that arrives after
 * the configuration changed is dropped and does not overwrite the new state.
 */
using System.Runtime.InteropServices;
using CydaTro.Core.Offline;
using CydaTro.Core.Runtime;
using CydaTro.Core.Storage;
using CydaTro.Core.Tools;
using CydaTro.Infrastructure.Storage;
using System.Windows;
using System.Windows.Controls;

namespace CydaTro.App;

/// <summary>Servicemenu UI, diagnose en onderhoudsacties.</summary>
public partial class BoothWindow
{
    /// <summary>Lokale invoerapparaten zoeken en tonen welke als knop leerbaar zijn.</summary>
    private async void ServiceButtonDiscover_Click(object sender, RoutedEventArgs e)
    {
        // A null fence means no service device operation may start now, so the click does nothing.
        var fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        ServiceButtonStatusText.Text = "Apparaten zoeken…";
        EnsureRawKeyboardInput();
        try
        {
            // Eerst de toetsenbord-emulatoren: een USB-knop verschijnt aan Windows
            // als toetsenbord en is dus knop-leerbaar.
            var (keyboards, rawError) = RawKeyboards();
            // De WMI/HID-scan kan vastlopen; nooit de UI-thread eraan koppelen.
            var devices = await Task.Run(() => new CydaTro.Hardware.Devices.WindowsLocalDeviceInventory().Discover()).WaitAsync(TimeSpan.FromSeconds(10));
            // The scan is bounded to ten seconds by WaitAsync; after it, a changed fence means
            // these results belong to an older configuration.
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            var items = new List<ListBoxItem>();
            // Raw-input keyboards keep their device path in Tag, and the selection handler treats
            // a string Tag as learnable.
            foreach (var id in keyboards)
                items.Add(new() { Tag = id, Content = $"Toetsenbord/knop · {ShortHardwareId(id)}\n  {CydaTro.Core.Hardware.ButtonMappingPolicy.SupportText(CydaTro.Core.Hardware.InputDeviceSupport.KeyboardLearnable)}\n  id: {id}" });
            // Scan entries of kind keyboard are skipped so keyboards come only from the raw-input
            // list; every other device gets a null Tag and so can be shown but not learned.
            foreach (var d in devices.Where(d => d.Kind != "keyboard"))
            {
                var support = CydaTro.Core.Hardware.ButtonMappingPolicy.Classify(d.Kind, d.Model);
                items.Add(new()
                {
                    Tag = null,
                    IsEnabled = true,
                    Content = $"{d.Model} · {d.Manufacturer} · {d.Connection} · status {d.Status ?? "onbekend"}\n  {CydaTro.Core.Hardware.ButtonMappingPolicy.SupportText(support)}\n  id: {d.DevicePath}"
                });
            }
            ServiceButtonList.ItemsSource = items;
            // The binding is loaded once and cached, and this await can also outlast a
            // configuration change, hence the second fence check.
            _buttonBinding ??= await LoadButtonBindingAsync(_remoteCommandLifetime.Token);
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            var current = CurrentEffectiveButton();
            var rawNote = rawError is null ? "" : $" Toetsenbordlijst niet uitgelezen: {rawError}.";
            // Example: 2 raw keyboards and 3 other devices give items.Count 5 and the text "2
            // leerbare toetsenbord-emulator(s), 3 overige".
            ServiceButtonStatusText.Text = items.Count == 0
                ? "Windows meldt geen toetsenbord-, COM-, HID- of USB-apparaten." + rawNote
                : $"{keyboards.Count} leerbare toetsenbord-emulator(s), {items.Count - keyboards.Count} overige. Huidige knop: {current.Reason}.{rawNote}";
        }
        catch (TimeoutException)
        {
            // WaitAsync only stops waiting; the background scan is abandoned, not cancelled.
            if (IsCurrentServiceDeviceOperation(fence))
                ServiceButtonStatusText.Text = "Windows reageerde niet op tijd bij het opvragen van apparaten.";
        }
        catch (Exception x) { if (IsCurrentServiceDeviceOperation(fence)) ServiceButtonStatusText.Text = $"Apparaten zoeken mislukt ({x.GetType().Name})."; }
    }

    private static string ShortHardwareId(string path)
    {
        // Example: a path containing "VID_046D&PID_C52B" yields exactly those 17 characters;
        // without "VID_" or with fewer than 17 characters left, the placeholder text is returned.
        var vid = path.IndexOf("VID_", StringComparison.OrdinalIgnoreCase);
        return vid < 0 || path.Length < vid + 17 ? "onbekend VID/PID" : path.Substring(vid, 17);
    }

    /// <summary>
    /// Selector that asks GetRawInputDeviceInfo for the device name string.
    /// </summary>
    private const uint RidiDeviceName = 0x20000007;

    /// <summary>
    /// Win32-foutcode die `GetRawInputDeviceInfo` retourneert als de buffer te klein is.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// Reads the raw-input device list with the two-call pattern: first ask for the count, then
    /// fill an array of that size. If the list grows between the calls the fill fails with
    /// ErrorInsufficientBuffer and the pair is retried, at most three times. The result is an empty
    /// list with error text on failure, and an empty list with no error when there are no devices.
    /// </summary>
    private static (List<string> Keyboards, string? Error) RawKeyboards()
    {
        var size = (uint)Marshal.SizeOf<RawInputDeviceList>();
        RawInputDeviceList[]? devices = null;
        uint count = 0;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            count = 0;
            // unchecked((uint)-1) is the API's failure return value, 0xFFFFFFFF.
            if (GetRawInputDeviceList(null, ref count, size) == unchecked((uint)-1)) return ([], $"Windows-fout {Marshal.GetLastWin32Error()}");
            if (count == 0) return ([], null);
            // More than 256 devices is refused instead of allocating for it.
            if (count > 256) return ([], $"onverwacht aantal apparaten ({count})");
            devices = new RawInputDeviceList[(int)count];
            var read = GetRawInputDeviceList(devices, ref count, size);
            // On success the return value is the number of entries written, which replaces count
            // so only filled entries are read below.
            if (read != unchecked((uint)-1)) { count = read; break; }
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorInsufficientBuffer) return ([], $"Windows-fout {error}");
            // Clearing the array means that three failed attempts end at the "kept changing"
            // message below.
            devices = null;
        }
        if (devices is null) return ([], "apparatenlijst bleef wijzigen; probeer opnieuw");

        // Per toetsenbord het apparaatpad opvragen; alleen HID-paden tellen als leerbaar.
        var ids = new List<string>();
        // Type 1 is the Win32 raw-input keyboard type; mice and other HID devices are skipped.
        foreach (var device in devices.Take((int)count).Where(d => d.Type == 1u))
        {
            uint bytes = 0;
            // The first call only reports the name size, counted in characters, which is why the
            // buffer below is doubled for UTF-16; sizes of zero or above 1024 are skipped.
            GetRawInputDeviceInfo(device.Device, RidiDeviceName, nint.Zero, ref bytes);
            if (bytes == 0 || bytes > 1024) continue;
            var buffer = Marshal.AllocHGlobal((int)bytes * 2);
            try
            {
                if (GetRawInputDeviceInfo(device.Device, RidiDeviceName, buffer, ref bytes) == unchecked((uint)-1)) continue;
                var id = Marshal.PtrToStringUni(buffer);
                // Only non-empty paths containing "HID" are kept, matched case-insensitively.
                if (!string.IsNullOrWhiteSpace(id) && id.Contains("HID", StringComparison.OrdinalIgnoreCase)) ids.Add(id);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        // One device can be listed more than once, so paths are de-duplicated ignoring case.
        return (ids.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), null);
    }

    private void ServiceButtonList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A non-learnable item has a null Tag, so the selection becomes null; any selection change
        // also ends learning mode.
        _buttonSelectedPath = (ServiceButtonList.SelectedItem as ListBoxItem)?.Tag as string;
        _buttonLearning = false;
        ServiceButtonStatusText.Text = _buttonSelectedPath is null
            ? "Dit apparaat is hier niet leerbaar; zie de reden in de lijst."
            : "Apparaat gekozen. Tik op ‘Knop leren’ en druk daarna op de fysieke knop.";
    }

    /// <summary>Leren starten: de volgende druk op het gekozen apparaat wordt de knop.</summary>
    private async void ServiceButtonLearn_Click(object sender, RoutedEventArgs e)
    {
        var fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        // The selection is remembered before the await; if the operator picks another device while
        // the binding loads, the click is abandoned.
        var selectedAtStart = _buttonSelectedPath;
        var binding = await LoadButtonBindingAsync(_remoteCommandLifetime.Token);
        if (!IsCurrentServiceDeviceOperation(fence) || selectedAtStart != _buttonSelectedPath) return;
        _buttonBinding = binding;
        if (_buttonBinding is null)
        {
            ServiceButtonStatusText.Text = "Koppeling van deze booth onbekend; leren niet mogelijk.";
            return;
        }
        // Learning needs an unlocked service grant and a visible panel, both checked after the
        // await because either can change during it.
        if (_serviceGrant is null || ServicePanel.Visibility != Visibility.Visible) return;
        if (_buttonSelectedPath is null) { ServiceButtonStatusText.Text = "Kies eerst een leerbaar apparaat."; return; }
        EnsureRawKeyboardInput();
        // A null _rawSource after EnsureRawKeyboardInput means raw keyboard input could not be set
        // up on this PC.
        if (_rawSource is null) { ServiceButtonStatusText.Text = "Knopinvoer is op deze pc niet beschikbaar."; return; }
        // Learning and testing are never on together; starting one switches the other off.
        _buttonTesting = false;
        _buttonLearning = true;
        ServiceButtonStatusText.Text = "Druk nu op de fysieke knop van het gekozen apparaat…";
    }

    private void ServiceButtonTest_Click(object sender, RoutedEventArgs e)
    {
        if (CaptureServiceDeviceFence() is null) return;
        if (_serviceGrant is null || _desktopPaused) { ServiceButtonStatusText.Text = "Testen kan alleen in het ontgrendelde servicemenu."; return; }
        var effective = CurrentEffectiveButton();
        // Only a button whose effective source is "local" can be tested here.
        if (effective.Source != "local") { ServiceButtonStatusText.Text = "Geen lokale knop om te testen (" + effective.Reason + ")."; return; }
        EnsureRawKeyboardInput();
        _buttonLearning = false;
        _buttonTesting = true;
        ServiceButtonStatusText.Text = "Druk op de ingestelde knop… (test start geen sessie en geen credit)";
    }

    private void ServiceButtonClear_Click(object sender, RoutedEventArgs e)
    {
        if (CaptureServiceDeviceFence() is null) return;
        try
        {
            // The in-memory override and flags are reset only after the file is cleared; if Clear
            // throws, they keep their values.
            ButtonOverrideStore.Clear(AppPaths.ButtonOverridePath);
            _buttonOverride = null;
            _buttonLearning = _buttonTesting = false;
            ServiceButtonStatusText.Text = "Lokale knop verwijderd; Beheer-instelling geldt.";
        }
        catch (Exception x) { ServiceButtonStatusText.Text = $"Verwijderen mislukt ({x.GetType().Name})."; }
    }

    private async void ServiceExportSessions_Click(object sender, RoutedEventArgs e)
    {
        var fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        // Exchange sets the flag to 1 and returns the old value, so a second click during an
        // export returns at once; the finally block sets it back to 0.
        if (Interlocked.Exchange(ref _exportBusy, 1) == 1) return;
        try
        {
            // The first ready removable drive is used; without one, a folder under Documents is
            // created instead.
            var usb = System.IO.DriveInfo.GetDrives().FirstOrDefault(d => d.DriveType == System.IO.DriveType.Removable && d.IsReady);
            var target = usb?.RootDirectory.FullName
                ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TORRINIA-export");
            System.IO.Directory.CreateDirectory(target);
            ServiceReprintResultText.Text = "Sessies worden gekopieerd naar " + target + "…";
            var sessionsRoot = new EventMediaArchive().Root;
            var result = await Task.Run(() => SessionExporter.Export(
                sessionsRoot, target, Environment.MachineName, DateTimeOffset.Now));
            // The status text depends on the fence, but the log line below is written either way.
            if (IsCurrentServiceDeviceOperation(fence))
                ServiceReprintResultText.Text = result.Verified
                    ? $"Klaar en gecontroleerd: {result.FileCount} bestanden ({result.TotalBytes / 1_048_576.0:0.0} MB) in {result.ZipPath}. Sessies blijven ook op de booth."
                    : "Export mislukt: " + result.Error;
            AppendRuntimeLog($"Sessie-export: {(result.Verified ? "gecontroleerd" : "mislukt")} naar {(usb is null ? "Documenten" : "USB")} ({result.FileCount} bestanden){(result.Error is null ? "" : " — " + result.Error)}");
        }
        catch (Exception x) { if (IsCurrentServiceDeviceOperation(fence)) ServiceReprintResultText.Text = $"Export mislukt: {x.GetType().Name}"; }
        finally { Interlocked.Exchange(ref _exportBusy, 0); }
    }

    /// <summary>
    /// Controleer de Windows-instellingen op aanvraag: Windows kan tijdens de dag een update
    /// doorvoeren.
    /// </summary>
    private async void ServiceCheckWindowsTuning_Click(object? sender, RoutedEventArgs? e)
    {
        // Sender may be null or not a Button, in which case no button is disabled.
        var button = sender as Button;
        if (button is not null) button.IsEnabled = false;
        try
        {
            // The probe is bounded to 30 seconds; a timeout or failure is only logged, and the
            // finally block re-enables the button and refreshes the glance in every case.
            var status = await Task.Run(WindowsTuningProbe.Read).WaitAsync(TimeSpan.FromSeconds(30));
            _lastTuning = status;
            _tuningReadAt = DateTimeOffset.UtcNow;
            ExternalDeviceTelemetry.WindowsTuning = BoothWindowsTuning.ToTelemetry(status, DateTimeOffset.UtcNow);
            AppendRuntimeLog($"Windows-instellingen gecontroleerd: {status.State} ({status.Drift.Count} afwijkend).");
        }
        catch (Exception x) { AppendRuntimeLog("Windows-instellingen controleren mislukt: " + x.GetType().Name + "."); }
        finally { if (sender is Button b) b.IsEnabled = true; RefreshServiceGlance(); }
    }

    /// <summary>
    /// Overzicht in het servicemenu: camera, offline-gereedheid, ontwerp, licentie,
    /// Windows-instellingen, softwareversie en bediening.
    /// </summary>
    private void RefreshServiceGlance()
    {
        // Returns without work when ServiceGlanceText is null.
        if (ServiceGlanceText is null) return;
        var design = ActiveDesign();
        var offline = OfflinePrepareState.Current;
        var lines = new List<string>
        {
            ServiceGlance.Camera(DslrConnected, _dslrReport?.DeviceName, _cameraReady, (ServiceCameraComboBox.SelectedItem as CydaTro.Hardware.Camera.CameraDeviceInfo)?.Name),
            ServiceGlance.Offline(offline.OfflineReady, offline.ErrorCode ?? offline.ReadyReason),
            ServiceGlance.Design(design.ScreenName, design.TemplateName),
            LicenseSummary(),
            ServiceGlance.Windows(_lastTuning),
            ServiceGlance.Software(typeof(BoothWindow).Assembly.GetName().Version?.ToString(3))
        };
        // Comparing with false means a null Experience or a null PrintActive adds no line; only an
        // explicit false adds the digital-only line.
        if (_config.Experience?.Outputs.PrintActive == false) lines.Add("Alleen digitaal. Geen printer nodig.");
        lines.Add(GuestTouchFallback
            ? "Bediening: aanraakscherm"
            : "Bediening: ingestelde startknop");
        if (_missingDesignAssets.Count > 0)
            lines.Add($"Ontwerpbestanden die nog ontbreken: {_missingDesignAssets.Count}.");
        // The same lines feed both the text block and the row list, so the two always match.
        ServiceGlanceText.Text = string.Join(Environment.NewLine, lines);
        ServiceGlanceRows.ItemsSource = lines;
    }
}
