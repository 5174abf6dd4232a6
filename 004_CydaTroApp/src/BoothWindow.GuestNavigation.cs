/*
 * Wires the booth window's service-menu network controls and decides how the guest screen starts:
 * online, from a locally stored offline set, or in recovery. Network buttons all go through
 * RunNetworkUiAsync, which takes a service-operation fence and a busy flag so only one network
 * action runs and stale results never overwrite the UI. Guest startup loads the enrollment,
 * resolves a local snapshot, probes the cloud and lets OfflineStartPolicy pick a mode. Online and
 * local navigations each arm generation-tagged timers; when the online page never reports ready,
 * FallbackToLocalGuestAsync switches to the local set if the policy allows it offline.
 */
using System.IO;

using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using CydaTro.Core.Network;
using CydaTro.Core.Offline;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    private async void ServiceNetworkScan_Click(object sender, RoutedEventArgs e)
    {
        await RunNetworkUiAsync(async fence =>
        {
            ServiceNetworkResultText.Text = "WiFi-netwerken zoeken (max. enkele seconden)…";
            // Scanning and refreshing both await, so the fence is rechecked after each await; if
            // the service operation is no longer current, null is returned so RunNetworkUiAsync
            // writes nothing.
            var r = await Network.ScanAsync(_remoteCommandLifetime.Token);
            if (!IsCurrentServiceDeviceOperation(fence, false))
            {
                return null;
            }
            AppendRuntimeLog($"Netwerk: zoeken {(r.Ok ? "klaar" : "mislukt")} ({Network.Networks.Count}).");
            await RefreshNetworkServiceAsync();
            if (!IsCurrentServiceDeviceOperation(fence, false))
            {
                return null;
            }
            // Each item keeps its WifiNetworkInfo in Tag so the selection handler can read it
            // back. The interface name is appended only when the scanned networks span more than
            // one distinct InterfaceId; an empty SSID is shown as hidden.
            ServiceNetworkList.ItemsSource = Network.Networks.Select(n => new ListBoxItem
            {
                Tag = n,
                Content = $"{(n.Ssid.Length == 0 ? "(verborgen)" : n.Ssid)} · {n.SignalQuality}% · {n.Security}"
                          + (n.HasSavedProfile ? " · opgeslagen profiel" : " · nieuw")
                          + (n.Kind == WifiSecurity.Enterprise && !n.HasSavedProfile ? " · niet ondersteund" : "")
                          + (n.Connectable ? "" : " · niet verbindbaar")
                          + (Network.Networks.Select(x => x.InterfaceId).Distinct().Count() > 1 ? " · " + n.InterfaceName : ""),
            }).ToList();
            return r.Message;
        });
    }

    private void ServiceNetworkList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var network = (ServiceNetworkList.SelectedItem as ListBoxItem)?.Tag as WifiNetworkInfo;
        // The saved-profile checkbox can only be ticked, and only be changed, for a network that
        // already has a saved profile; any other selection, including none, forces it off and
        // disabled.
        ServiceNetworkSavedCheck.IsChecked = network?.HasSavedProfile ?? false;
        ServiceNetworkSavedCheck.IsEnabled = network?.HasSavedProfile ?? false;
        // The password box is emptied on every selection change, so a password typed for one
        // network is not reused for another.
        ServiceNetworkPasswordBox.Clear();
    }

    private async void ServiceNetworkLocationSettings_Click(object sender, RoutedEventArgs e)
    {
        await OpenWindowsSettingsAsync("ms-settings:privacy-location", t => ServiceNetworkResultText.Text = t);
    }

    private async void ServiceNetworkWifiSettings_Click(object sender, RoutedEventArgs e)
    {
        await OpenWindowsSettingsAsync("ms-settings:network-wifi", t => ServiceNetworkResultText.Text = t);
    }

    private async void ServiceNetworkDisconnect_Click(object sender, RoutedEventArgs e)
    {
        await RunNetworkUiAsync(async fence =>
        {
            var result = await Network.DisconnectAsync(_remoteCommandLifetime.Token);
            if (!IsCurrentServiceDeviceOperation(fence, false))
            {
                return null;
            }
            // The status line is updated only when the disconnect result carries a snapshot;
            // otherwise the previous status text stays.
            if (result.Snapshot is { } snapshot)
            {
                ServiceWifiStatusText.Text = DescribeSnapshot(snapshot);
            }
            AppendRuntimeLog("Netwerk: verbreken " + (result.Ok ? "gelukt" : "mislukt") + ".");
            return result.Message;
        });
    }

    private async void ServiceNetworkRetry_Click(object sender, RoutedEventArgs e)
    {
        await RunNetworkUiAsync(async fence =>
        {
            // Retry reuses _lastWifiLink, the last recorded link, rather than the current list
            // selection.
            var result = await Network.RetryAsync(_lastWifiLink, _remoteCommandLifetime.Token);
            if (!IsCurrentServiceDeviceOperation(fence, false))
            {
                return null;
            }
            if (result.Snapshot is { } snapshot)
            {
                ServiceWifiStatusText.Text = DescribeSnapshot(snapshot);
            }
            return result.Message;
        });
    }

    /// <summary>
    /// Serialises the service-menu network actions and owns their UI state. A null fence means no
    /// current service operation, so nothing runs and no message is shown. The action returns the
    /// message to display, or null to leave the text alone.
    /// </summary>
    private async Task RunNetworkUiAsync(Func<ServiceOperationFence, Task<string?>> action)
    {
        var fence = CaptureServiceDeviceFence();
        if (fence is null)
        {
            return;
        }
        // Interlocked.Exchange sets the flag and returns its old value in one step, so a second
        // click while an action runs sees 1 and is turned away instead of starting a parallel
        // action.
        if (Interlocked.Exchange(ref _networkBusy, 1) == 1)
        {
            ServiceNetworkResultText.Text = "Even wachten: er loopt al een netwerkactie.";
            return;
        }
        ServiceNetworkButtons.IsEnabled = false;
        ServiceNetworkProgress.Visibility = Visibility.Visible;
        ServiceNetworkResultText.Text = "Bezig…";
        try
        {
            var message = await action(fence);
            // Message, error text and re-enabling of the buttons are each applied only while the
            // fence is still current, so a result that arrives after the operation has changed
            // does not touch the UI.
            if (IsCurrentServiceDeviceOperation(fence, false))
            {
                ServiceNetworkResultText.Text = message ?? "";
            }
        }
        catch (Exception ex)
        {
            if (IsCurrentServiceDeviceOperation(fence, false))
            {
                ServiceNetworkResultText.Text = NetworkMaintenance.Describe(ex);
            }
        }
        finally
        {
            if (IsCurrentServiceDeviceOperation(fence, false))
            {
                ServiceNetworkButtons.IsEnabled = true;
                ServiceNetworkProgress.Visibility = Visibility.Collapsed;
            }
            // The busy flag is cleared even when the fence is stale; otherwise every later network
            // action would be rejected.
            Interlocked.Exchange(ref _networkBusy, 0);
        }
    }

    private void OnlineKioskService_Click(object sender, RoutedEventArgs e)
    {
        ShowServicePinPrompt();
    }

        private void ServiceOnScreenKeyboard_Click(object sender, RoutedEventArgs e)
        {
            // Ignored unless the service panel is visible.
            if (ServicePanel.Visibility != Visibility.Visible) return;
            try
            {
                // A button tagged "design" targets the quick-title box; any other sender targets
                // the Wi-Fi password box. Focus is set before launching so typed keys land in that
                // field.
                if (sender is Button ob && ob.Tag as string == "design")
                {
                    ServiceQuickTitleBox.Focus();
                }
                else
                {
                    ServiceNetworkPasswordBox.Focus();
                }
                // Prefers the touch keyboard TabTip.exe under Common Files\microsoft shared\ink
                // and falls back to osk.exe in the system directory when that file is absent.
                // UseShellExecute lets the shell start it.
                var tabtipx64 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                    "microsoft shared", "ink", "TabTip.exe");
                var touchKeyboardPath = File.Exists(tabtipx64)
                    ? tabtipx64
                    : Path.Combine(Environment.SystemDirectory, "osk.exe");
                Process.Start(new ProcessStartInfo(touchKeyboardPath) { UseShellExecute = true });
                AppendRuntimeLog("Schermtoetsenbord geopend vanuit servicemenu.");
            }
            catch (Exception ex)
            {
                // Any launch failure is logged by exception type name only and reported in the
                // network result line.
                AppendRuntimeLog("Schermtoetsenbord niet geopend: " + ex.GetType().Name);
                ServiceNetworkResultText.Text = "Schermtoetsenbord kon niet worden geopend.";
            }
        }

    /// <summary>
    /// The offline snapshot store is created on first use under the app data directory's "offline"
    /// folder and then reused.
    /// </summary>
    private OfflineSnapshotStore OfflineStore => _offlineStore ??= new OfflineSnapshotStore(
        Path.Combine(AppPaths.DataDirectory, "offline"));

    /// <summary>
    /// A guest URI is allowed when it is an allowed online URI, or a local-guest URI, which
    /// LocalGuestOrigin checks against whether the local guest is active.
    /// </summary>
    private bool IsAllowedGuestUri(string raw) =>
        IsAllowedOnlineUri(raw) || LocalGuestOrigin.IsAllowed(raw, _localGuestActive);

    internal OfflineStartMode CurrentStartMode { get; private set; }

    /// <summary>
    /// Sends a HEAD request to the online booth address with a 4-second default timeout. Any status
    /// below 500 counts as reachable: a 404 gives true, a 503 gives false. Failures, including the
    /// HttpClient timeout, return false. When the caller's token is cancelled, the exception
    /// propagates instead.
    /// </summary>
    private static async Task<bool> CloudReachableAsync(CancellationToken ct, TimeSpan? timeout = null)
    {
        try
        {
            using var http = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(4) };
            using var req = new HttpRequestMessage(HttpMethod.Head, OnlineBoothUri);
            using var resp = await http.SendAsync(req, ct);
            return (int)resp.StatusCode < 500;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return false; }
    }

    /// <summary>
    /// Chooses and starts the first guest screen. The steps are load the enrollment, resolve or
    /// recover a local snapshot, probe the cloud, then decide. The mode is also stored in
    /// CurrentStartMode and returned.
    /// </summary>
    private async Task<OfflineStartMode> NavigateGuestAsync(CoreWebView2 web, CancellationToken ct)
    {
        LocalEnrollmentState? enrollment = null;
        try
        {
            var store = new EnrollmentStateStore(new LocalDatabase());
            enrollment = await store.LoadAsync(ct);
        }
        catch (Exception ex)
        {
            // An unreadable enrollment is only logged; enrollment stays null, and the booth is
            // treated as not enrolled.
            AppendRuntimeLog("Koppelstatus onleesbaar: " + ex.GetType().Name);
        }
        // Enrolled requires both DeviceId and TenantId to be non-empty. Without enrollment no
        // snapshot is looked up, and the reason "not_enrolled" is logged.
        var enrolled = !string.IsNullOrEmpty(enrollment?.DeviceId)
                       && !string.IsNullOrEmpty(enrollment.TenantId);
        (LoadedSnapshot? snapshot, string? reason) local = enrolled
            ? await ResolveOrRecoverAsync(enrollment!, ct)
            : (null, "not_enrolled");
        var snapshot = local.snapshot;
        var localReason = local.reason;
        if (enrolled && snapshot is not null)
        {
            // The start-video index is refreshed only when a local snapshot exists for an enrolled
            // booth.
            await RefreshStartVideoIndexAsync(enrollment!.TenantId, enrollment.DeviceId, ct);
        }

        var networkAvailable = NetworkInterface.GetIsNetworkAvailable();
        var probeTimeout = OfflineStartPolicy.ProbeTimeout(enrolled, snapshot is not null, networkAvailable);
        // The policy can return a zero timeout (for example, to skip probing); then no request is
        // made, and the internet counts as unreachable.
        var internetReachable = probeTimeout > TimeSpan.Zero && await CloudReachableAsync(ct, probeTimeout);
        var mode = OfflineStartPolicy.Decide(enrolled, internetReachable, snapshot?.Manifest, enrollment?.TenantId, enrollment?.DeviceId);
        CurrentStartMode = mode;
        AppendRuntimeLog(
            $"Gaststart: {mode}{(localReason is null ? "" : " (" + localReason + ")")}" +
            $"{(snapshot is null ? "" : " set " + snapshot.Manifest.Version + " via " + snapshot.Source)}");
        switch (mode)
        {
            // The switch maps OfflineReady to the local set and NeedsRecovery to the recovery
            // view; every other mode stops any local guest and navigates online.
            case OfflineStartMode.OfflineReady:
                StartLocalGuest(web, snapshot!);
                break;
            case OfflineStartMode.NeedsRecovery:
                _guestView.ShowRecovery();
                SetGuestNotice(GuestNotice.NeedsRecovery);
                break;
            default:
                StopLocalGuest(web);
                NavigateOnline(web, navigate: true);
                break;
        }
        // Every mode except Online starts the reconnect loop, so an offline or recovering booth
        // keeps trying to go online.
        if (mode != OfflineStartMode.Online)
        {
            EnsureReconnectLoop(web);
        }
        if (enrolled)
        {
            // The readiness check is not awaited. Only a check that completes and returns false
            // logs the warning; faulted or cancelled checks are ignored.
            _ = RefreshOfflineReadinessAsync(ct).ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && !t.Result)
                {
                    AppendRuntimeLog("Let op: gekoppelde booth heeft geen startbare offline set ("
                        + (OfflinePrepareState.Current.ReadyReason ?? "-") + "); zonder internet start hij niet.");
                }
            }, TaskScheduler.Default);
            EnsureOfflinePrepareLoop();
        }
        return mode;
    }

    private async Task<(LoadedSnapshot? snapshot, string? reason)> ResolveOrRecoverAsync(
        LocalEnrollmentState? enrollment, CancellationToken ct)
    {
        // Delegates to OfflineSetPreparer with this window's bundle directory and store. A
        // recovery record, when present, is logged with its outcome and optional reason; only
        // snapshot and reason are returned.
        var (snapshot, reason, recovery) = await CydaTro.Infrastructure.Networking.OfflineSetPreparer.ResolveOrRecoverAsync(
            GuestBundleDirectory, OfflineStore, enrollment?.TenantId, enrollment?.DeviceId, ct);
        if (recovery is not null)
        {
            AppendRuntimeLog(
                $"Herstel uit toegepaste staat: {recovery.Outcome}" +
                $"{(recovery.Reason is null ? "" : " (" + recovery.Reason + ")")}");
        }
        return (snapshot, reason);
    }

    private void NavigateOnline(CoreWebView2 web, bool navigate = true)
    {
        // BeginOnline returns a generation number that the ready timer below compares against.
        // With navigate false, which is a soft reload of content already loading, the current view
        // is kept visible.
        var gen = _guestView.BeginOnline(keepVisible: !navigate);
        _onlineStartup.NavigationStarted(DateTimeOffset.UtcNow);
        AppendRuntimeLog($"Online navigatie gestart (generatie {gen}{(_guestView.SoftReload ? ", zachte herlaad" : "")}).");
        SetGuestNotice(GuestNotice.None);
        
        if (navigate)
        {
            web.Navigate(OnlineBoothUri.AbsoluteUri);
        }
        // After OnlineBootTimeout, the guest view decides for this generation whether a fallback
        // is due; GuestFallback.None means the page reported in time or a newer navigation took
        // over.
        OnlineKioskWebView.Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(GuestViewPolicy.OnlineBootTimeout);
            if (_guestView.OnOnlineReadyTimeout(gen) == GuestFallback.None)
            {
                return;
            }

            ApplyGuestView();
            AppendRuntimeLog($"Online web-app niet gestart binnen {GuestViewPolicy.OnlineBootTimeout.TotalSeconds:0}s (geen onlineGuestBooting; transport {_guestView.LastTransport ?? "-"}).");
            // Transport "ok" means the page itself loaded, so the missing boot message points at
            // the published web app rather than the network.
            if (_guestView.LastTransport == "ok")
            {
                AppendRuntimeLog("Online pagina laadde wel, maar stuurde geen onlineGuestBooting/onlineGuestReady: de gepubliceerde webversie kent het opstartprotocol niet (publicatie nodig).");
            }
            await FallbackToLocalGuestAsync(web, "ready_timeout");
        });
    }

    /// <summary>
    /// Waits until the app-ready deadline, then asks the guest view whether generation gen still
    /// needs a fallback.
    /// </summary>
    private void StartOnlineAppDeadline(CoreWebView2 web, int gen)
    {
        _onlineAppDeadline.Start(DateTimeOffset.UtcNow);
        OnlineKioskWebView.Dispatcher.InvokeAsync(async () =>
        {
            // DueAt is reread after every wait, so if the deadline is moved later while waiting,
            // the loop sleeps again for the new remainder instead of firing early.
            while (true)
            {
                var remaining = _onlineAppDeadline.DueAt - DateTimeOffset.UtcNow;
                if (remaining <= TimeSpan.Zero)
                {
                    break;
                }

                await Task.Delay(remaining);
            }

            if (_guestView.OnOnlineAppReadyTimeout(gen) == GuestFallback.None)
            {
                return;
            }

            ApplyGuestView();
            AppendRuntimeLog("Online web-app gestart maar geen scherm binnen de app-deadline: " +
                string.Join(" | ", _onlineStartup.Lines()));
            await FallbackToLocalGuestAsync(web, "app_ready_timeout");
        });
    }

    /// <summary>
    /// Reacts to content starting to load in the guest web view.
    /// </summary>
    private void OnGuestContentLoading(CoreWebView2 web, bool isErrorPage)
    {
        // An error page is covered by the loading view only while the web view is visible, with a
        // notice that depends on whether the local guest or the online page is being retried.
        if (isErrorPage)
        {
            if (_guestView.WebViewVisible)
            {
                _guestView.ShowLoading();
                SetGuestNotice(_localGuestActive ? GuestNotice.LocalBooting : GuestNotice.OnlineRetrying);
            }
            return;
        }

        // A normal page load only matters in the Recovery or OnlineStalled phases. It then
        // restarts the matching ready guard without navigating again, since the content is already
        // loading.
        if (_guestView.Phase is not (GuestViewPhase.Recovery or GuestViewPhase.OnlineStalled))
        {
            return;
        }
        if (_localGuestActive)
        {
            NavigateLocalGuestWithReadyGuard(web, navigate: false);
        }
        else
        {
            NavigateOnline(web, navigate: false);
        }
    }

    /// <summary>
    /// Fire-and-forget entry point; ReloadGuestInPlaceAsync catches and logs its own failures.
    /// </summary>
    internal void ReloadGuestInPlace() => _ = ReloadGuestInPlaceAsync();

    private async Task ReloadGuestInPlaceAsync()
    {
        var web = OnlineKioskWebView.CoreWebView2;
        if (web is null)
        {
            return;
        }
        // Nothing is reloaded while a guest activity is busy or any service menu is open. This is
        // checked again after each await because either can start meanwhile.
        if (ActivitySnapshot().Busy || ServiceMenuOpenAnywhere)
        {
            return;
        }
        try
        {
            if (_localGuestActive)
            {
                // Enrollment read errors are swallowed here, and resolving then runs with a null
                // enrollment.
                LocalEnrollmentState? enrollment = null;
                try
                {
                    enrollment = await new EnrollmentStateStore(new LocalDatabase()).LoadAsync(_remoteCommandLifetime.Token);
                }
                catch
                {
                }
                var (snapshot, _) = await ResolveOrRecoverAsync(enrollment, _remoteCommandLifetime.Token);
                if (ActivitySnapshot().Busy || ServiceMenuOpenAnywhere)
                {
                    return;
                }
                // The local guest is restarted only when the resolved set lives in a different
                // directory than the one being served; the same directory means no change.
                if (snapshot is not null && snapshot.Directory != _localGuestSnapshot?.Directory)
                {
                    StartLocalGuest(web, snapshot);
                    AppendRuntimeLog("Nieuwe lokale set " + snapshot.Manifest.Version + " geladen zonder internet.");
                }
                return;
            }
            // Uses a shorter 3-second probe. An unreachable cloud switches to the local guest with
            // reason "offline_detected" instead of reloading the online page.
            if (!await CloudReachableAsync(_remoteCommandLifetime.Token, TimeSpan.FromSeconds(3)))
            {
                AppendRuntimeLog("Configwissel: internet niet bereikbaar, geen herlaad; lokaal verder.");
                await FallbackToLocalGuestAsync(web, "offline_detected");
                return;
            }
            if (ActivitySnapshot().Busy || ServiceMenuOpenAnywhere)
            {
                return;
            }
            // The online page is not navigated; it is told through a DOM event that native config
            // was applied, and handles the reload itself.
            await web.ExecuteScriptAsync("window.dispatchEvent(new Event('torrinia:native-config-applied'))");
        }
        catch (Exception ex)
        {
            AppendRuntimeLog("Zachte herlaad overgeslagen: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Moves the guest from the online page to the local offline set. It does nothing when local is
    /// already active, and _localFallbackBusy keeps concurrent triggers to one.
    /// </summary>
    private async Task FallbackToLocalGuestAsync(CoreWebView2 web, string reason)
    {
        if (_localGuestActive || Interlocked.Exchange(ref _localFallbackBusy, 1) == 1)
        {
            return;
        }
        var retryLater = false;
        try
        {
            // The delay depends on the reason. After it, local activation or an online ready
            // report makes the fallback unnecessary.
            var delay = GuestViewPolicy.FallbackDelay(reason);
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay);
            }
            if (_localGuestActive || _onlineKioskReady)
            {
                return;
            }
            // A ready timeout no longer applies once the page has reported that it is booting
            // (phase OnlineBootstrapping). From then on only the app-ready deadline can force a
            // fallback.
            if (reason == "ready_timeout" && _guestView.Phase == GuestViewPhase.OnlineBootstrapping)
            {
                return;
            }
            // Busy activity or an open service menu postpones rather than cancels the fallback;
            // retryLater schedules it from the finally block.
            if (ActivitySnapshot().Busy || ServiceMenuOpenAnywhere)
            {
                AppendRuntimeLog("Lokale terugval uitgesteld (" + reason + "): activiteit of servicemenu.");
                retryLater = true;
                return;
            }

            LocalEnrollmentState? enrollment = null;
            try
            {
                enrollment = await new EnrollmentStateStore(new LocalDatabase()).LoadAsync(_remoteCommandLifetime.Token);
            }
            catch (Exception ex)
            {
                AppendRuntimeLog("Koppelstatus onleesbaar: " + ex.GetType().Name);
            }
            var enrolled = !string.IsNullOrEmpty(enrollment?.DeviceId)
                           && !string.IsNullOrEmpty(enrollment.TenantId);
            (LoadedSnapshot? snapshot, string? localReason) local = enrolled
                ? await ResolveOrRecoverAsync(enrollment!, _remoteCommandLifetime.Token)
                : (null, "not_enrolled");
            var snapshot = local.snapshot;
            // Resolving can take time, so both exit conditions are checked again before switching.
            if (_localGuestActive || _onlineKioskReady)
            {
                return;
            }
            // Decide is called with internet unreachable, so only a set that is startable offline
            // for this tenant and device is accepted. When a snapshot exists but is rejected,
            // there is no local reason, and "identity_mismatch" is logged.
            if (snapshot is null
                || OfflineStartPolicy.Decide(enrolled, false, snapshot.Manifest, enrollment?.TenantId, enrollment?.DeviceId) != OfflineStartMode.OfflineReady)
            {
                var why = local.localReason ?? "identity_mismatch";
                AppendRuntimeLog("Lokale terugval niet mogelijk (" + reason + "): " + why);
                _onlineStartup.Fallback(reason, "geen:" + why);
                // An app-ready timeout leaves the online page stalled. The view is marked stalled,
                // and _onlineFallbacks is raised to at least 5; for example, 2 becomes 5 and 7
                // stays 7.
                if (reason == "app_ready_timeout")
                {
                    _guestView.MarkOnlineStalled();
                    SetGuestNotice(GuestNotice.OnlineStalled);
                    _onlineFallbacks = Math.Max(_onlineFallbacks, 5);
                    EnsureReconnectLoop(web);
                    return;
                }
                if (!_guestView.WebViewVisible)
                {
                    SetGuestNotice(GuestNotice.OnlineRetrying);
                }
                EnsureReconnectLoop(web);
                return;
            }
            CurrentStartMode = OfflineStartMode.OfflineReady;
            _onlineStartup.Fallback(reason, snapshot.Manifest.Version + ":" + snapshot.Source);
            _onlineFallbacks++;
            StartLocalGuest(web, snapshot);
            AppendRuntimeLog($"Online gastscherm gaf geen booth ({reason}); lokaal gestart met set {snapshot.Manifest.Version} via {snapshot.Source}.");
            EnsureReconnectLoop(web);
        }
        catch (Exception ex)
        {
            AppendRuntimeLog("Lokale terugval mislukt: " + ex.GetType().Name);
        }
        finally
        {
            // The flag is released before the retry is scheduled, so the retry three seconds later
            // is not rejected as a concurrent call. The retry runs only if neither local nor
            // online became ready meanwhile.
            Interlocked.Exchange(ref _localFallbackBusy, 0);
            if (retryLater)
            {
                Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    if (!_localGuestActive && !_onlineKioskReady)
                    {
                        await FallbackToLocalGuestAsync(web, reason);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Starts offline-set preparation with trigger "config_apply" without awaiting it.
    /// </summary>
    private void PrepareOfflineSetSoon()
    {
        RunOfflinePrepareAsync("config_apply", false);
    }

    private void StartLocalGuest(CoreWebView2 web, LoadedSnapshot snapshot)
    {
        // The previous lease is released before a new one is taken on the snapshot directory, so
        // the set being served stays leased.
        _localGuestLease?.Dispose();
        _localGuestLease = OfflineStore.Lease(snapshot.Directory);
        _localGuestSnapshot = snapshot;
        _localGuestActive = true;
        // The snapshot folder is served under a virtual host name with DenyCors resource access.
        web.SetVirtualHostNameToFolderMapping("guest.cydatro-local.example", snapshot.Directory,
            CoreWebView2HostResourceAccessKind.DenyCors);
        // Resetting the attempt count gives each newly started set the full ready policy.
        _localGuestAttempts = 0;
        NavigateLocalGuestWithReadyGuard(web, navigate: true);
    }

    internal DateTimeOffset? LastLocalGuestReadyUtc { get; private set; }

    internal string? LastLocalGuestFailure { get; private set; }

    internal string? LastLocalTransportMissing { get; private set; }

    private void NavigateLocalGuestWithReadyGuard(CoreWebView2 web, bool navigate = true)
    {
        // Each navigation gets a new generation. A timer from an earlier navigation sees a
        // different value and does nothing.
        var gen = ++_localGuestGeneration;
        _guestView.BeginLocal();
        SetGuestNotice(GuestNotice.LocalBooting);
        if (navigate)
        {
            web.Navigate(LocalGuestOrigin.EntryUri.AbsoluteUri);
        }
        Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(LocalGuestReadyPolicy.Timeout);
            // The timeout counts only if this is still the latest local navigation, the local
            // guest is still active and the online page has not become ready.
            if (gen != _localGuestGeneration || !_localGuestActive || _onlineKioskReady)
            {
                return;
            }
            OnLocalGuestTimeout(web);
        });
    }

    private void OnLocalGuestTimeout(CoreWebView2 web)
    {
        // The attempt counter is incremented before the policy sees it, so the first timeout is
        // attempt 1. The policy also weighs busy activity and the service menu.
        var action = LocalGuestReadyPolicy.Next(++_localGuestAttempts, ActivitySnapshot().Busy, ServiceMenuOpenAnywhere);
        AppendRuntimeLog($"Lokale booth niet klaar binnen {LocalGuestReadyPolicy.Timeout.TotalSeconds:0}s (poging {_localGuestAttempts}, laatste fout {LastLocalGuestFailure ?? "-"}): {action}");
        switch (action)
        {
            case LocalGuestReadyAction.Retry:
                // Retry starts a new generation and navigates to the entry page again.
                NavigateLocalGuestWithReadyGuard(web, navigate: true);
                return;
            case LocalGuestReadyAction.Wait:
                // Wait re-arms the timer without navigating or starting a new generation, so a
                // page that becomes ready during the wait is left alone.
                var waitGen = _localGuestGeneration;
                Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(LocalGuestReadyPolicy.Timeout);
                    if (waitGen == _localGuestGeneration && _localGuestActive && !_onlineKioskReady)
                    {
                        OnLocalGuestTimeout(web);
                    }
                });
                return;
            default:
                // Any other action gives up and shows the recovery view with the local-failure
                // notice.
                _guestView.ShowRecovery();
                SetGuestNotice(GuestNotice.LocalFailed);
                return;
        }
    }
}
