/*
 * Runs the service panel's design, AI, Bluetooth-lamp and local trigger-button sections of the
 * booth window. Design actions load the Management library over HTTP, render strip previews
 * locally from a placeholder frame, and save named copies before reloading the library with the
 * copy selected. Every async handler captures a service-device fence first and rechecks it after
 * each await, so results that arrive after that check fails are dropped. `_serviceDesignBusy`
 * keeps a design load and a save from overlapping, and `_btScanCts` allows only one Bluetooth scan
 * at a time. Raw keyboard input is registered on the window only when the effective button is
 * local; the hook parses WM_INPUT packets and hands key-downs to the button policy for learning,
 * testing or forwarding to the guest flow.
 */
using System.IO;
using System.Data;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using CydaTro.Core.Hardware;
using CydaTro.Core.Lighting;
using CydaTro.Hardware.Devices;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using WpfRect = System.Windows.Rect;
using WpfPoint = System.Windows.Point;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>Fetches the saved photo strips and start screens from Management and preselects
    /// the ones currently active on this booth (or the given strip).</summary>
    private async Task LoadServiceDesignLibraryAsync(string? selectedId = null)
    {
        // A null fence ends the load without touching the UI; the busy flag is shared with the
        // save handler, so a load never runs while a save is in flight.
        var fence = CaptureServiceDeviceFence();
        if (fence is null || _serviceDesignBusy) return;
        _serviceDesignBusy = true;
        ServiceDesignLoadButton.IsEnabled = false;
        ServiceDesignStatus.Text = "Ontwerpen uit Beheer laden...";
        try
        {
            // Each load creates its own HttpClient with a 20 second timeout, and the `using`
            // disposes it when the try block ends.
            using var http = new HttpClient { BaseAddress = CloudApiBase.Resolve(), Timeout = TimeSpan.FromSeconds(20) };
            var design = CreateServiceDesignApi(http);
            var library = await design.LoadAsync(_remoteCommandLifetime.Token);
            // The library is applied only if the fence still holds after the network round trip;
            // otherwise the combos keep their previous contents.
            if (!IsCurrentServiceDeviceOperation(fence, false)) return;
            _serviceDesignLibrary = library;
            ServiceDesignScreenCombo.ItemsSource = library.Screens;
            // FirstOrDefault yields null when there is no experience or no id matches, which
            // leaves the screen combo without a selection.
            ServiceDesignScreenCombo.SelectedItem = library.Screens.FirstOrDefault(s => s.Id == _config.Experience?.Screen.Id);
            ServiceDesignTemplateCombo.ItemsSource = library.Templates;
            // A caller-supplied id takes precedence over the active template, so after a save the
            // new copy is selected instead of the live strip.
            ServiceDesignTemplateCombo.SelectedItem =
                library.Templates.FirstOrDefault(t => t.Id == (selectedId ?? _config.Experience?.Template?.Id));
            // With 3 templates and 2 screens the status reads "3 fotostrips en 2 startschermen
            // geladen."; an empty template list gets its own message, even when screens exist.
            ServiceDesignStatus.Text = library.Templates.Length == 0
                ? "Er zijn nog geen opgeslagen fotostrips in Beheer."
                : $"{library.Templates.Length} fotostrips en {library.Screens.Length} startschermen geladen.";
        }
        catch (Exception)
        {
            // On failure the previously loaded library and combo selections stay as they were.
            if (IsCurrentServiceDeviceOperation(fence, false))
                ServiceDesignStatus.Text = "Beheer is niet bereikbaar. Het huidige ontwerp blijft actief. Probeer opnieuw.";
        }
        finally
        {
            // The busy flag is cleared even when the fence has gone stale, so a later load is not
            // blocked; the button is re-enabled only for the current operation.
            _serviceDesignBusy = false;
            if (IsCurrentServiceDeviceOperation(fence, false))
                ServiceDesignLoadButton.IsEnabled = true;
        }
    }

    private async void ServiceDesignTemplate_Changed(object sender, SelectionChangedEventArgs e)
    {
        var fence = CaptureServiceDeviceFence();
        // A monotonic generation identifies the newest strip load; a deferred render of an
        // earlier selection must never overwrite it.
        long generation = ++_serviceTemplatePreview;
        // The generation is bumped before this check, so clearing the selection or losing the
        // fence still invalidates any preview that is still rendering.
        if (fence is null || ServiceDesignTemplateCombo.SelectedItem is not DeviceExperienceTemplate template) return;
        // Forgetting the copy id makes the next save create a new copy for the newly chosen
        // template instead of overwriting a copy of the previous one.
        _serviceCopyId = null;
        ServiceQuickNameBox.Text = template.Name + " - eigen ontwerp";
        // Preview by rendering locally instead of calling the management render endpoint.
        ServiceLibraryPreview.Source = null;
        ServiceLibraryPreviewStatus.Visibility = Visibility.Visible;
        ServiceLibraryPreviewStatus.Text = "Voorbeeld voorbereiden...";
        try
        {
            // No photo and no camera: render from a neutral placeholder frame so slot and overlay
            // images (already prepared on this booth) appear exactly as guests will see them.
            var sample = new DrawingVisual();
            using (var dc = sample.RenderOpen())
            {
                // The placeholder is a 600x400 canvas with a circle and a rounded block drawn in
                // theme brushes, giving the renderer a neutral image for every slot.
                dc.DrawRectangle(TorriniaBrushes.Get("TorriniaAppBrush"), null, new WpfRect(0, 0, 600, 400));
                dc.DrawEllipse(TorriniaBrushes.Get("TorriniaBorderBrush"), null, new WpfPoint(300, 145), 65, 65);
                dc.DrawRoundedRectangle(TorriniaBrushes.Get("TorriniaBorderBrush"), null, new WpfRect(165, 235, 270, 180), 90, 90);
            }
            // At 96 DPI the bitmap's pixel size equals the 600x400 drawing, so nothing is scaled
            // or cropped.
            var rtb = new RenderTargetBitmap(600, 400, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(sample);
            // A GUID in the file name keeps overlapping preview renders from sharing or deleting
            // each other's sample file.
            string samplePath = Path.Combine(Path.GetTempPath(), "torrinia-service-preview-" + Guid.NewGuid().ToString("N") + ".png");
            string? rendered = null;
            try
            {
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using (var fs = File.Create(samplePath)) enc.Save(fs);
                // The same sample path is passed once per slot: a 4-slot strip gets 4 copies, and
                // a strip with no slots still gets one, so the renderer always receives at least
                // one image.
                rendered = await NativeStripRenderer.RenderAsync(template,
                    Enumerable.Repeat(samplePath, Math.Max(1, template.Slots.Length)).ToArray(),
                    0.95, _remoteCommandLifetime.Token, ResolvePreparedDesignAssetAsync,
                    workDir: Path.GetTempPath());
                // An early return here still runs the finally block, so both the sample and the
                // rendered file are removed even when the result is discarded.
                if (generation != _serviceTemplatePreview || !IsCurrentServiceDeviceOperation(fence, false)) return;
                SetThumb(ServiceLibraryPreview, ServiceLibraryPreviewStatus, rendered);
                ServiceLibraryPreviewStatus.Text = "";
            }
            finally
            {
                // Deletion failures are ignored so that cleanup can never replace the preview
                // outcome with an exception.
                try { File.Delete(samplePath); } catch { }
                if (rendered is not null) try { File.Delete(rendered); } catch { }
            }
        }
        catch (Exception)
        {
            // A failure from an outdated selection is dropped silently so it cannot overwrite the
            // status of a newer preview.
            if (generation != _serviceTemplatePreview || !IsCurrentServiceDeviceOperation(fence, false)) return;
            ServiceLibraryPreviewStatus.Visibility = Visibility.Visible;
            ServiceLibraryPreviewStatus.Text = "Voorbeeld niet beschikbaar. Ontwerpbestanden moeten eerst op deze booth worden voorbereid.";
        }
    }

    /// <summary>Saves the quick form as a service copy in Management, reloads the library and
    /// leaves the copy selected.</summary>
    private async void ServiceQuickDesignSave_Click(object sender, RoutedEventArgs e)
    {
        var fence = CaptureServiceDeviceFence();
        // The busy check runs before the fence check, so a press during a running design action
        // always gets this explanation.
        if (_serviceDesignBusy) { ServiceDesignStatus.Text = "Wacht tot de huidige ontwerpactie klaar is."; return; }
        if (fence is null)
        {
            // When no fence is available, the reason comes from the grant check, and
            // "panel_closed" is used when that check reports no block.
            ServiceDesignStatus.Text = DescribeServiceBlock(ServiceActionBlock(_serviceGrant) ?? "panel_closed");
            return;
        }
        if (ServiceDesignTemplateCombo.SelectedItem is not DeviceExperienceTemplate template)
        {
            ServiceDesignStatus.Text = "Kies eerst de fotostrip die je wilt aanpassen.";
            return;
        }
        var name = ServiceQuickNameBox.Text.Trim();
        if (name.Length == 0) { ServiceDesignStatus.Text = "Geef je ontwerp een naam."; return; }
        // The copy id survives failed attempts, so a retry after an unconfirmed save targets the
        // same copy instead of creating a second one; a template change resets it.
        _serviceCopyId ??= "svc-" + Guid.NewGuid().ToString("N");
        string copyId = _serviceCopyId;
        _serviceDesignBusy = true;
        ServiceQuickDesignSaveButton.IsEnabled = false;
        ServiceQuickNameBox.IsEnabled = ServiceQuickTitleBox.IsEnabled = false;
        try
        {
            using var http = new HttpClient { BaseAddress = CloudApiBase.Resolve(), Timeout = TimeSpan.FromSeconds(20) };
            // The grant is checked again just before the network call; if it is now blocked, the
            // method returns and the finally block restores the controls.
            if (!IsCurrentServiceDeviceOperation(fence, false) || ServiceActionBlock(_serviceGrant) is not null) return;
            var api = CreateServiceDesignApi(http);
            await api.SaveAsync(
                new { mode = "copy", templateId = template.Id, copyId, name, title = ServiceQuickTitleBox.Text.Trim() },
                _remoteCommandLifetime.Token);
            if (!IsCurrentServiceDeviceOperation(fence, false)) return;
            ServiceDesignStatus.Text = "Eigen ontwerp opgeslagen in Beheer.";
        }
        catch (Exception)
        {
            // The return skips the library reload while the finally block still clears the busy
            // flag, and the typed name and title stay in their boxes for a retry.
            if (IsCurrentServiceDeviceOperation(fence, false))
                ServiceDesignStatus.Text = "Opslaan niet bevestigd. Je invoer blijft staan; probeer opnieuw.";
            return;
        }
        finally
        {
            _serviceDesignBusy = false;
            if (IsCurrentServiceDeviceOperation(fence, false))
            {
                ServiceQuickDesignSaveButton.IsEnabled = true;
                ServiceQuickNameBox.IsEnabled = ServiceQuickTitleBox.IsEnabled = true;
            }
        }
        // The reload runs only after the finally block has cleared `_serviceDesignBusy`; calling
        // it inside the try would make the load's own busy check return at once.
        if (IsCurrentServiceDeviceOperation(fence, false)) await LoadServiceDesignLibraryAsync(copyId);
    }

    /// <summary>Shows the AI status, styles and limits from the current Management config.
    /// This panel is read-only.</summary>
    private void RefreshServiceAi()
    {
        var ai = _config.Experience?.NativeAi;
        // Only an explicit Enabled == true counts as enabled; a missing AI config has a null
        // Reason and falls through to the default message.
        ServiceAiStatus.Text = ai?.Enabled == true
            ? "AI is ingeschakeld in Beheer."
            : ai?.Reason switch
            {
                "no_styles" => "Kies eerst AI-stijlen in Beheer.",
                "ai_schema_unavailable" => "AI is nog niet vrijgegeven voor deze installatie.",
                "ai_credits_unavailable" => "AI-tegoed kan niet worden gecontroleerd. Gewone fotosessies blijven mogelijk.",
                "insufficient_credits" or "credits_empty" or "no_credits" => "Geen AI-credits beschikbaar. Gewone fotosessies blijven mogelijk.",
                _ => "AI is niet ingeschakeld voor deze booth."
            };
        // A style with label "Pop" and a blank hint shows as "Pop", and with hint "warm" as "Pop ·
        // warm"; without an AI config the list is empty.
        ServiceAiStyles.ItemsSource = ai?.Styles.Select(s => string.IsNullOrWhiteSpace(s.Hint) ? s.Label : $"{s.Label} · {s.Hint}").ToArray() ?? [];
        // ChoiceMs is shown in whole seconds: 15000 gives 15, and 2500 gives 2 because Math.Round
        // rounds midpoints to even by default.
        ServiceAiDetails.Text = ai?.Enabled == true
            ? $"Maximaal {ai.MaxPhotosPerSession} AI-foto('s) per sessie. Keuzetijd: {Math.Round(ai.ChoiceMs / 1000d)} seconden. Internet nodig."
            : "AI-stijlen en credits worden beheerd in je beheeraccount. De originele foto's blijven behouden.";
    }

    // ---- Service-menu Bluetooth lamp provisioning ------------------------------------------------
    // The lamp's profile lives in device lighting config; this window only DISCOVERS candidates.
    // Scanning is explicit, bounded and cancellable.

    private async void ServiceBluetoothScan_Click(object sender, RoutedEventArgs e)
    {
        var fence = CaptureServiceDeviceFence();
        if (fence is null) return;
        // A non-null token source means a scan is already running; it is cleared only in that
        // scan's finally block.
        if (_btScanCts is not null)
        {
            ServiceBluetoothStatusText.Text = "Er loopt al een zoekactie.";
            return;
        }
        var gate = CurrentConfigGate();
        // Scanning is refused unless the panel is visible and no guest session, pending payment,
        // native work or other activity is busy.
        string? refusal = BluetoothDiscoveryPolicy.ScanRefusal(ServicePanel.Visibility == Visibility.Visible,
            gate.GuestSessionActive || gate.PaymentPending || gate.NativeWorkBusy || ActivitySnapshot().Busy);
        if (refusal is not null)
        {
            ServiceBluetoothStatusText.Text = refusal;
            return;
        }
        // Linking to the remote-command lifetime lets both window shutdown and the cancel button
        // stop the scan.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_remoteCommandLifetime.Token);
        _btScanCts = cts;
        ServiceBluetoothStatusText.Text = "Bluetooth-adapter controleren…";
        AppendRuntimeLog("Bluetooth: zoeken gestart.");
        try
        {
            // The adapter state is checked first so that an adapter that is off or access-denied
            // produces a clear status instead of an empty discovery.
            var adapter = await WinRtBleGattLink.AdapterStateAsync(cts.Token);
            if (!IsCurrentServiceDeviceOperation(fence, false) || cts.IsCancellationRequested) return;
            ServiceBluetoothStatusText.Text = BluetoothDiscoveryPolicy.AdapterText(adapter);
            if (adapter != BluetoothAdapterState.On)
            {
                AppendRuntimeLog($"Bluetooth: niet gezocht ({adapter}).");
                return;
            }
            ServiceBluetoothStatusText.Text = "Zoeken naar Bluetooth-apparaten (max. 8 s)…";
            // After every await the fence and the token are checked again, so a cancelled or stale
            // scan never fills the list.
            var seen = await WinRtBleGattLink.DiscoverAllAsync(BluetoothDiscoveryPolicy.MaxScan, cts.Token);
            if (!IsCurrentServiceDeviceOperation(fence, false) || cts.IsCancellationRequested) return;
            string? configuredId = null;
            // An unparseable lighting config leaves `configuredId` null, and devices are listed
            // without matching against a configured lamp.
            try { configuredId = LightingConfig.Parse(_config.Lighting).Ble?.DeviceId; } catch (Exception) { }
            var entries = BluetoothDiscoveryPolicy.Build(seen, configuredId);
            ServiceBluetoothList.ItemsSource = entries.Select(d => new ListBoxItem
            {
                Tag = d.Id,
                Content = $"{d.Name} · {(d.Paired ? "gekoppeld" : "niet gekoppeld")} · {(d.LowEnergy ? "BLE" : "klassiek")}\n  {d.Status}\n  id: {d.Id}"
            }).ToList();
            // The second count includes only entries the policy marks as controllable, meaning
            // they have a configured lamp profile.
            ServiceBluetoothStatusText.Text = entries.Count != 0
                ? $"{entries.Count} apparaat/apparaten gevonden; {entries.Count(d => d.Controllable)} met ingesteld lampprofiel."
                : "Geen Bluetooth-apparaten gevonden. Staat de lamp aan en in koppelmodus?";
            AppendRuntimeLog($"Bluetooth: {entries.Count} gevonden.");
        }
        catch (OperationCanceledException)
        {
            if (IsCurrentServiceDeviceOperation(fence, false))
                ServiceBluetoothStatusText.Text = "Zoeken geannuleerd.";
        }
        catch (UnauthorizedAccessException)
        {
            if (!IsCurrentServiceDeviceOperation(fence, false)) return;
            // An access exception is reported through the same adapter text used for the
            // AccessDenied state.
            ServiceBluetoothStatusText.Text = BluetoothDiscoveryPolicy.AdapterText(BluetoothAdapterState.AccessDenied);
            AppendRuntimeLog("Bluetooth: toegang geweigerd door Windows.");
        }
        catch (Exception ex)
        {
            if (!IsCurrentServiceDeviceOperation(fence, false)) return;
            ServiceBluetoothStatusText.Text = "Bluetooth zoeken mislukt (" + ex.GetType().Name + ").";
            AppendRuntimeLog("Bluetooth: fout " + ex.GetType().Name + ".");
        }
        finally
        {
            // The field is cleared only if it still holds this scan's source, so a newer scan's
            // token is never dropped.
            if (ReferenceEquals(_btScanCts, cts)) _btScanCts = null;
        }
    }

    private void ServiceBluetoothCancel_Click(object sender, RoutedEventArgs e)
    {
        // When no scan is running the field is null and the button does nothing.
        _btScanCts?.Cancel();
    }

    private async void ServiceBluetoothSettings_Click(object sender, RoutedEventArgs e)
    {
        // The callback writes any status or error text from opening Settings into the Bluetooth
        // status line.
        await OpenWindowsSettingsAsync("ms-settings:bluetooth", t => ServiceBluetoothStatusText.Text = t);
    }

    // ---- Service-menu local trigger button -------------------------------------------------------

    private EffectiveButton CurrentEffectiveButton()
    {
        // The stored override is combined with the current config version, fingerprint and
        // enrollment binding, so whether the local button applies is recomputed on every call.
        return ButtonMappingPolicy.Effective(_buttonOverride, _config.DesiredVersion, _config.ConfigFingerprint, _buttonBinding);
    }

    /// <summary>Reads the enrollment this booth is bound to; null when it is unknown or unreadable.</summary>
    private static async Task<ButtonBinding?> LoadButtonBindingAsync(CancellationToken ct)
    {
        try
        {
            // The binding is read from the local enrollment store, and any failure is reported as
            // an unknown binding (null).
            var db = new LocalDatabase(null);
            await db.InitializeAsync(ct);
            var state = await new EnrollmentStateStore(db).LoadAsync(ct);
            string? tenantId = state?.TenantId;
            string? deviceId = state?.DeviceId;
            // Both tenant and device ids must be present; a partial enrollment counts as unknown.
            if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(deviceId)) return null;
            return new ButtonBinding(tenantId, deviceId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void CancelServiceDeviceModes(string reason)
    {
        // Both modes are cleared and any running Bluetooth scan is cancelled, but status and log
        // are written only when a button mode was actually active.
        bool wasActive = _buttonLearning || _buttonTesting;
        _buttonLearning = _buttonTesting = false;
        _btScanCts?.Cancel();
        if (wasActive)
        {
            ServiceButtonStatusText.Text = "Knop leren/testen gestopt.";
            AppendRuntimeLog("Knoppen: leren/testen geannuleerd (" + reason + ").");
        }
    }

    private void OnNativeServicePanelClosed()
    {
        // The open-panel tracker is updated before device modes are cancelled with the
        // "panel_closed" reason.
        _serviceOpen.Closed();
        CancelServiceDeviceModes("panel_closed");
    }

    private void EnsureRawKeyboardInput()
    {
        // Registration happens at most once; `_rawSource` is set only after a successful
        // registration and hook install.
        if (_rawSource is not null) return;
        nint hwnd = new WindowInteropHelper(this).Handle;
        // Before the window has a handle, registration is skipped and a later call can try again.
        if (hwnd == IntPtr.Zero) return;
        var source = HwndSource.FromHwnd(hwnd);
        if (source is null) return;
        // Generic desktop / keyboard, with device arrival and removal notifications.
        var devices = new[] { new RawInputDevice { UsagePage = 1, Usage = 6, Flags = 0x2000u, Target = hwnd } };
        // On failure the Win32 error code is logged and no hook is added, so raw key presses are
        // never routed.
        if (!RegisterRawInputDevices(devices, 1u, (uint)Marshal.SizeOf<RawInputDevice>()))
        {
            AppendRuntimeLog($"Knoppen: raw input niet beschikbaar (Win32 {Marshal.GetLastWin32Error()}).");
            return;
        }
        // The hook is added only after registration succeeds, so WM_INPUT messages arrive only
        // while registration holds.
        source.AddHook(RawInputHook);
        _rawSource = source;
    }

    private async void InitLocalButtonOverride()
    {
        try
        {
            // Without a stored override the local button stays inactive and raw input is never
            // registered here.
            _buttonOverride = ButtonOverrideStore.Read(AppPaths.ButtonOverridePath);
            if (_buttonOverride is null) return;
            // The binding is loaded before the effective button is computed because the policy
            // compares the override against it.
            _buttonBinding = await LoadButtonBindingAsync(_remoteCommandLifetime.Token);
            var effective = CurrentEffectiveButton();
            // Raw keyboard input is enabled only when the policy picks the local source; otherwise
            // the reason is logged.
            if (effective.Source == "local")
            {
                EnsureRawKeyboardInput();
                return;
            }
            AppendRuntimeLog("Knoppen: lokale knop niet actief (" + effective.Reason + ").");
        }
        catch (Exception ex)
        {
            AppendRuntimeLog("Knoppen: lokale knop niet geladen (" + ex.GetType().Name + ").");
        }
    }

    private string? RawDeviceName(nint device)
    {
        // Device names are cached per handle; the cache entry is removed when a device-change
        // message arrives for that handle.
        if (_rawNames.TryGetValue(device, out var cached)) return cached;
        uint length = 0;
        // The first call, with a null buffer, only reports the required length.
        GetRawInputDeviceInfo(device, RidiDeviceName, IntPtr.Zero, ref length);
        // A zero or oversized length returns null, and the caller then ignores the key event.
        if (length == 0 || length > 1024) return null;
        // The length is reported in characters.
        nint buffer = Marshal.AllocHGlobal((int)length * 2);
        try
        {
            // The byte buffer is twice the character count, so a 100-character length allocates
            // 200 bytes; a uint.MaxValue result means the second call failed.
            if (GetRawInputDeviceInfo(device, RidiDeviceName, buffer, ref length) == uint.MaxValue) return null;
            string? name = Marshal.PtrToStringUni(buffer);
            // Blank names are not cached, so the next event from that handle queries again.
            if (!string.IsNullOrWhiteSpace(name)) _rawNames[device] = name;
            return name;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private nint RawInputHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmInputDeviceChange)
        {
            // Any change message drops the cached name for that handle; if it was the configured
            // terminal keyboard, that keyboard is stopped.
            if (_rawNames.Remove(lParam, out var removedPath)
                && string.Equals(removedPath, _ci2KsConfig?.TerminalKeyboardPath, StringComparison.OrdinalIgnoreCase))
                StopTerminalKeyboard();
            // Device removed.
            if (wParam.ToInt64() == 2) CancelServiceDeviceModes("device_removed");
            return IntPtr.Zero;
        }
        // `handled` is never set and zero is returned, so all messages continue through normal
        // window processing.
        if (msg != WmInput) return IntPtr.Zero;
        try
        {
            // The header is two 4-byte fields followed by two pointer-sized fields: 24 bytes in a
            // 64-bit process and 16 bytes in a 32-bit one.
            uint headerSize = (uint)(8 + 2 * IntPtr.Size);
            uint size = 0;
            GetRawInputData(lParam, RidInput, IntPtr.Zero, ref size, headerSize);
            // Packets that report no size or more than 512 bytes are ignored before any memory is
            // allocated.
            if (size == 0 || size > 512) return IntPtr.Zero;
            nint buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (GetRawInputData(lParam, RidInput, buffer, ref size, headerSize) != size) return IntPtr.Zero;
                // Keyboard input only.
                if (Marshal.ReadInt32(buffer, 0) != 1) return IntPtr.Zero;
                // The device handle follows the two 4-byte header fields, at offset 8.
                nint device = Marshal.ReadIntPtr(buffer, 8);
                int offset = (int)headerSize;
                // In the keyboard record after the header, the flags sit at +2 and the virtual key
                // at +6, which is byte 26 and byte 30 in a 64-bit process.
                ushort flags = (ushort)Marshal.ReadInt16(buffer, offset + 2);
                ushort vkey = (ushort)Marshal.ReadInt16(buffer, offset + 6);
                string? path = RawDeviceName(device);
                if (path is null) return IntPtr.Zero;
                // Bit 0 of the flags marks a key release.
                bool keyUp = (flags & 1) != 0;
                // The terminal keyboard gets the first chance at each event; only key-downs it
                // does not consume reach the button routing.
                if (!RouteTerminalKeyboard(path, vkey, keyUp) && !keyUp) OnRawKeyDown(path, vkey);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch (Exception) { }
        // Any parse or routing exception is swallowed, so a bad packet loses only that one event.
        return IntPtr.Zero;
    }

    private void OnRawKeyDown(string path, int vkey)
    {
        // The route depends on PIN prompt, panel visibility, grant, desktop pause and the learning
        // and testing flags, so one press acts in exactly one of these ways.
        var route = ButtonMappingPolicy.Route(_servicePinPrompt != null, ServicePanel.Visibility == Visibility.Visible,
            _serviceGrant is not null, _desktopPaused, _buttonLearning, _buttonTesting);
        switch (route)
        {
            case RawKeyRoute.CancelModes:
                CancelServiceDeviceModes("panel_not_usable");
                return;
            case RawKeyRoute.Learn:
                LearnFromRawKey(path, vkey);
                return;
            case RawKeyRoute.Test:
            {
                var tested = CurrentEffectiveButton();
                // A test passes only for the same device path (case-insensitive) and the same
                // virtual key as the effective local button; other presses keep the test running.
                if (tested.Source != "local" || !string.Equals(tested.DevicePath, path, StringComparison.OrdinalIgnoreCase)
                    || tested.VirtualKey != vkey) return;
                _buttonTesting = false;
                ServiceButtonStatusText.Text = "Test geslaagd: echte druk van het gekozen apparaat ontvangen. Geen sessie of credit gestart.";
                return;
            }
            case RawKeyRoute.Guest:
            {
                var active = CurrentEffectiveButton();
                if (active.Source != "local" || !string.Equals(active.DevicePath, path, StringComparison.OrdinalIgnoreCase)
                    || active.VirtualKey != vkey) return;
                // Even the mapped key is forwarded only if the policy allows that virtual key to
                // reach the guest flow.
                if (!ButtonMappingPolicy.ForwardToGuest(vkey)) return;
                // Interlocked.Increment gives each forwarded press a new sequence number, so
                // consecutive presses are distinguishable.
                ForwardButtonToOnline(new LocalInputEvent("button", 0, Environment.TickCount64,
                    Interlocked.Increment(ref _rawButtonSequence), "raw-keyboard", null));
                return;
            }
            default:
                return;
        }
    }

    private void LearnFromRawKey(string path, int vkey)
    {
        // The press is checked against the device chosen in the panel before anything is stored.
        string? refusal = ButtonMappingPolicy.LearnRefusal(_buttonSelectedPath, path, vkey, false);
        // A press from another keyboard or a lone modifier keeps learning active.
        if (refusal is "other_device" or "modifier_only") return;
        // Every other refusal ends learning and shows its reason.
        _buttonLearning = false;
        if (refusal is not null)
        {
            ServiceButtonStatusText.Text = "Leren gestopt (" + refusal + ").";
            return;
        }
        // Without a known tenant and device the override cannot be bound, so learning stops
        // without writing anything.
        if (_buttonBinding is null)
        {
            ServiceButtonStatusText.Text = "Leren gestopt: koppeling van deze booth onbekend.";
            return;
        }
        // The override records the config version and fingerprint that `CurrentEffectiveButton`
        // later passes to the policy, together with the enrollment ids.
        var learned = new LocalButtonOverride(path, vkey, _config.DesiredVersion, DateTimeOffset.UtcNow,
            _buttonBinding.TenantId, _buttonBinding.BoothDeviceId, _config.ConfigFingerprint);
        try
        {
            // The file is written before the in-memory override is replaced, so a failed write
            // leaves the previous button in effect.
            ButtonOverrideStore.Write(AppPaths.ButtonOverridePath, learned);
            _buttonOverride = learned;
            ServiceButtonStatusText.Text = $"Knop geleerd en bevestigd door een echte druk van het gekozen apparaat (toetscode {vkey}). Geldt voor deze koppeling tot Beheer een nieuwere configuratie stuurt.";
            AppendRuntimeLog("Knoppen: lokale knop geleerd.");
        }
        catch (Exception ex)
        {
            ServiceButtonStatusText.Text = "Knop niet opgeslagen (" + ex.GetType().Name + "); niets gewijzigd.";
        }
    }
}
