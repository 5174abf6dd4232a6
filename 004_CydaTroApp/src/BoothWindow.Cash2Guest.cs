/*
 * Keeps the guest screen locked for the Cash2 payment flow and starts a session only once a paid
 * intent is found. ApplyCash2GuestLock creates a two-second dispatcher timer whose tick first
 * prepares a priced offer (EnsureCash2OfferAsync) and later tries to start a guest
 * (TryStartCash2GuestAsync), among other polls. The confirmed offer and its config live in
 * _cash2Offer and _cash2OfferConfig; _cash2StartIntent holds the intent only while a start runs.
 * The flags _cash2OfferPreparing, _cash2NativeActivating and _cash2GuestChecking keep overlapping
 * calls from running the same work twice. Preview mouse, touch and stylus handlers swallow locked
 * input unless it comes from the service button or panel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using CydaTro.Core.Payments;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Hardware;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using Microsoft.Web.WebView2.Core;
using MediaColor = System.Windows.Media.Color;
using MediaPoint = System.Windows.Point;
using MediaRect = System.Windows.Rect;
using MediaSize = System.Windows.Size;
using MediaBrush = System.Windows.Media.Brush;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaImage = System.Windows.Controls.Image;
using MediaPanel = System.Windows.Controls.Panel;
using MediaCursors = System.Windows.Input.Cursors;
using MediaColors = System.Windows.Media.Colors;
using Application = System.Windows.Application;
using System.Drawing.Printing;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using QRCoder;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Windows.Threading.DispatcherTimer;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BitmapEncoder = System.Windows.Media.Imaging.BitmapEncoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using Clipboard = System.Windows.Clipboard;
using Size = System.Windows.Size;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// Builds or reuses a guest plan, saves it, asks the native API to confirm it as a Cash2 offer,
    /// then saves the plan again with the offer hash. It keeps the plan in memory only when config
    /// and unpair epoch are still the ones it started with.
    /// </summary>
    private async Task EnsureCash2OfferAsync()
    {
        if (!Cash2NativeGuest || Cash2OfferReady || _cash2OfferPreparing || GuestConfigUpdateBlocksStart
            || _nativeStarting || ServiceMenuOpenAnywhere || ServerUnpairPending)
            return;
        // Config and unpair epoch are snapshotted so that results arriving after the awaits can be
        // dropped if either changed meanwhile.
        var config = _config;
        var epoch = EnrollmentStateStore.CurrentUnpairEpoch;
        // Set before the first await and cleared in finally, so a failure never leaves later ticks
        // blocked.
        _cash2OfferPreparing = true;
        try
        {
            var token = _remoteCommandLifetime.Token;
            var scope = await NativePaymentScopeAsync(config, token);
            if (scope is null) return;
            var catalog = NativeGuestCatalog.Parse(config.GuestJson);
            if (catalog is null) return;
            if (catalog.Refusal() is { } refusal)
                throw new InvalidOperationException(refusal);
            // The offer needs one positive price shared by every product: with a price of 500,
            // products at 500 and 700 throw, and a missing Experience gives 0 and throws as well.
            var price = config.Experience?.Payment.PriceCents ?? 0;
            if (price <= 0 || catalog.Products.Any(product => product.PriceCents != price))
                throw new InvalidOperationException("Cash2-aanbod heeft geen gelijk bevestigd tarief.");
            // Each template is deserialized and its dependencies checked; a failing template
            // throws and is logged below, so no offer is stored.
            foreach (var template in catalog.Templates)
            {
                await NativeStripRenderer.ValidateDependenciesAsync(
                    JsonSerializer.Deserialize<DeviceExperienceTemplate>(template, NativeGuestCatalog.Json),
                    ResolvePreparedDesignAssetAsync, token);
            }
            // A stored plan is reused; otherwise a new one gets three fresh GUIDs, the scope
            // identities, an empty selection, the first template and the current UTC time.
            var plan = await NativeSessions.GuestPlanAsync(scope, token)
                ?? new NativeGuestPlan(
                    Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), Guid.NewGuid().ToString(),
                    scope.TenantId, scope.DeviceId, scope.EnrollmentId, scope.ConfigVersion, scope.ConfigHash,
                    config.GuestSha256 ?? "", "photo",
                    new NativeGuestSelection("", null, "", "", null, null, new Dictionary<string, JsonElement>()),
                    catalog.Templates[0], catalog, 0, DateTimeOffset.UtcNow.ToString("O"), null, null, null);
            await NativeSessions.SaveGuestPlanAsync(scope, plan, token);
            await NativeControllerAsync();
            var (offerHash, offerPrice) = await (_nativeApi ?? throw new InvalidOperationException("native_api_missing"))
                .PrepareCash2OfferAsync(plan, token);
            // A price mismatch, config change, new unpair epoch or pending unpair drops the
            // result; the plan saved above stays without an offer hash.
            if (offerPrice != price || config != _config
                || epoch != EnrollmentStateStore.CurrentUnpairEpoch || ServerUnpairPending)
                return;
            plan = plan with { OfferHash = offerHash };
            await NativeSessions.SaveGuestPlanAsync(scope, plan, token);
            // Checked again because the save above awaited and the config or epoch may have
            // changed in between.
            if (config == _config && epoch == EnrollmentStateStore.CurrentUnpairEpoch)
            {
                _cash2Offer = plan;
                _cash2OfferConfig = config;
            }
        }
        catch (Exception error)
        {
            // Only the exception's type name is logged.
            AppendRuntimeLog($"Cash2-aanbod niet bevestigd: {error.GetType().Name}");
        }
        finally { _cash2OfferPreparing = false; }
    }

    /// <summary>
    /// Switches the booth from the online kiosk to the native guest: it shuts down the web view,
    /// then refreshes local data and starts the background loops. Concurrent calls, an open service
    /// menu or an active guest session skip it.
    /// </summary>
    private async Task ActivateCash2NativeGuestAsync(bool refreshCamera = true)
    {
        if (_cash2NativeActivating || !NativeGuestOwned || ServiceMenuOpenAnywhere
            || CurrentConfigGate().GuestSessionActive)
            return;
        _cash2NativeActivating = true;
        try
        {
            // The reconnect loop and renderer timer stop before the web view is blanked and
            // disposed, and webcam ownership leaves the online edition.
            _reconnectLoop?.Cancel();
            _rendererTimer?.Stop();
            if (OnlineKioskWebView.CoreWebView2 is { } web)
            {
                web.Navigate("about:blank");
                OnlineKioskWebView.Dispose();
            }
            OnlineKioskLayer.Visibility = Visibility.Collapsed;
            OnlineEditionOwnsWebcam = false;

            var state = await new EnrollmentStateStore(NativeDatabase)
                .LoadAsync(_remoteCommandLifetime.Token);
            // The start-video index refreshes only when both tenant and device ids are non-empty.
            if (state?.TenantId is { Length: > 0 } tenant
                && state.DeviceId is { Length: > 0 } deviceId)
                await RefreshStartVideoIndexAsync(tenant, deviceId, _remoteCommandLifetime.Token);
            ApplyExperiencePresentation();
            ApplyCash2GuestLock();
            await RefreshGreenscreenStatusAsync(_remoteCommandLifetime.Token);
            EnsureOfflinePrepareLoop();
            EnsureUploadLoop();
            EnsureDiagnosticsLoop();
            AutoStartLocalInputForOnline();
            InitLocalButtonOverride();
            EnsureNayaxOutboxLoop();
            EnsureCashLedgerLoop();
            UpdateNativeServiceEntry();
            NativeHealthSnapshot.ReportRenderer(true);
            // Callers passing false skip the camera device refresh; microphones are always
            // refreshed.
            if (refreshCamera) await RefreshCameraDevicesAsync(null, false);
            await RefreshMicrophonesAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Do not release the guest lock.
            AppendRuntimeLog($"Cash2 gastscherm blijft geblokkeerd: {error.GetType().Name}");
        }
        finally { _cash2NativeActivating = false; }
    }

    /// <summary>
    /// Applies the lock to the UI and starts or stops the guest timer. The native layer hides when
    /// locked or when the guest design owns the screen.
    /// </summary>
    private void ApplyCash2GuestLock()
    {
        var locked = Cash2GuestLocked;
        NativeGuestLayer.Visibility = locked || GuestDesignOwned ? Visibility.Collapsed : Visibility.Visible;
        UpdateNativeServiceEntry();
        if (locked)
        {
            StartSessionButton.IsEnabled = false;
            StartSessionButton.Visibility = Visibility.Collapsed;
            PhotoResultActionsPanel.Visibility = Visibility.Collapsed;
        }
        if (_nativeSession is not null)
        {
            _ci2ProgShown = false;
            Ci2ApplyVendorBlock(false);
        }
        // The timer is created once per window; the Closed handler stops it.
        if (_cash2GuestTimer is null)
        {
            _cash2GuestTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Steps are awaited one after another; a tick still running can overlap the next one,
            // which the guard flags inside the offer and start steps absorb.
            _cash2GuestTimer.Tick += async (_, _) =>
            {
                await EnsureCash2OfferAsync();
                await ResumeNativeQrAsync();
                if (NativeConnectedSmokeReport is null) PrepareWalkUpQrAsync();
                await ResumeNativeAiAsync();
                await CheckNativeTerminalCapabilityAsync();
                await TryStartNativeTerminalAsync();
                await TryStartCash2GuestAsync();
                await PollNativeScreenshotsAsync();
            };
            Closed += (_, _) => _cash2GuestTimer?.Stop();
        }
        // The timer runs only while the native guest is owned and no connected smoke report is
        // set.
        if (NativeGuestOwned && NativeConnectedSmokeReport is null) _cash2GuestTimer.Start();
        else _cash2GuestTimer.Stop();
    }

    /// <summary>
    /// Looks for a paid intent and, when found, starts a session through StartSession_Click. Any
    /// pending config, missing offer, running check, unlocked screen, running start, open service
    /// menu or visible kiosk ends it at once.
    /// </summary>
    private async Task TryStartCash2GuestAsync()
    {
        if (ConfigFence.Pending || !Cash2OfferReady || _cash2GuestChecking || !Cash2GuestLocked || _nativeStarting
            || !_session.CanStart || !NativeStartReady(true) || ServiceMenuOpenAnywhere || OnlineKioskLayer.Visibility == Visibility.Visible)
        {
            return;
        }
        _cash2GuestChecking = true;
        var config = _config;
        try
        {
            // The Cash2 config must send keystrokes on session trigger, the payment must not be in
            // test mode, the prices must agree when no terminal keyboard path is set, and the
            // guest config must not be refused.
            var guestCi2 = Ci2ConfigParser.Parse(config.CashInterface2);
            if (!guestCi2.KeystrokeEnabled
                || guestCi2.KeystrokeTrigger != "session"
                || config.Experience?.Payment is not { TestMode: false } guestPayment
                || (guestCi2.TerminalKeyboardPath is null
                    && ProtocolPriceAgreement.Check(guestPayment.PriceCents, guestCi2.PriceCents) is not null)
                || NativeGuestRefusal(config) is not null)
            {
                return;
            }
            if (NativeConnectedSmokeReport is null && !Ci2SessionInputAvailable(guestCi2)) return;
            var state = await new EnrollmentStateStore(NativeDatabase).LoadAsync(_remoteCommandLifetime.Token);
            // Only an enrolled state with non-empty tenant, device and enrollment ids goes on.
            if (state is not { Status: "enrolled", TenantId: { Length: > 0 } tenant, DeviceId: { Length: > 0 } device, EnrollmentId: { Length: > 0 } enrollment }) return;
            string? request = null;
            // The request id is device.eventId of the guest JSON when it is a string; otherwise it
            // stays null.
            if (config.GuestJson is { Length: > 0 } guestJson)
            {
                using var document = JsonDocument.Parse(guestJson);
                if (document.RootElement.TryGetProperty("device", out var deviceIdentity)
                    && deviceIdentity.TryGetProperty("eventId", out var eventIdentity)
                    && eventIdentity.ValueKind == JsonValueKind.String)
                    request = eventIdentity.GetString();
            }
            var scope = new NativeSessionScope(tenant, device, enrollment,
                config.DesiredVersion, config.ConfigFingerprint ?? "", request);
            var active = await NativeSessions.RecoverAsync(scope, _remoteCommandLifetime.Token);
            var offer = _cash2Offer;
            var receipt = offer is null ? null
                : await NativeSessions.Cash2OfferReceiptAsync(offer, _remoteCommandLifetime.Token);
            string? intent;
            // A recovered session that is claim_pending, capturing or prepared with a keystroke
            // intent continues under that intent. Otherwise the offer receipt wins, then a
            // released Cash2 payment matched on price, or on 0 when a keyboard path is set.
            if (active?.State is "claim_pending" or "capturing" or "prepared"
                && Ci2GuestAdmission.IsKeystrokeIntent(active.IntentId))
            {
                intent = active.IntentId;
            }
            else
            {
                intent = receipt ?? await NativeSessions.FindCash2ReleaseAsync(
                    scope, guestCi2.TerminalKeyboardPath is null ? guestCi2.PriceCents : 0, _remoteCommandLifetime.Token);
            }
            // Rechecked because config, lock and readiness may have changed during the awaits.
            if (intent is null || config != _config || !Cash2GuestLocked
                || !NativeStartReady(true) || ServiceMenuOpenAnywhere) return;
            // The intent is set before the session starts so the start can use it; finally clears
            // it.
            _cash2StartIntent = intent;
            if (_cash2Offer is { } boundOffer)
                await NativeSessions.BindCash2OfferReceiptAsync(scope, boundOffer, intent, _remoteCommandLifetime.Token);
            StartSession_Click(this, new RoutedEventArgs());
            // Polls every 20 ms until the start finishes, so finally does not clear the intent or
            // reapply the lock partway through.
            while (_nativeStarting && !_remoteCommandLifetime.IsCancellationRequested)
                await Task.Delay(20, _remoteCommandLifetime.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { AppendRuntimeLog($"Cash2 vrijgave blijft geblokkeerd: {error.GetType().Name}"); }
        finally { _cash2StartIntent = null; _cash2GuestChecking = false; ApplyCash2GuestLock(); }
    }

    /// <summary>
    /// Walks up from the input source, using visual parents for visuals and logical parents for
    /// everything else, and returns true on reaching the service button or service panel.
    /// </summary>
    private bool IsCash2ServiceInput(object source)
    {
        for (var element = source as DependencyObject; element is not null;
            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element))
        {
            if (element == Cash2ServiceButton || element == ServicePanel) return true;
        }
        return false;
    }

    /// <summary>
    /// Preview events tunnel first, so marking them handled here keeps blocked input from reaching
    /// the guest controls.
    /// </summary>
    private void Cash2_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (Ci2GuestAdmission.BlocksInput(Cash2GuestLocked, IsCash2ServiceInput(e.OriginalSource)))
            e.Handled = true;
    }

    private void Cash2_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        if (Ci2GuestAdmission.BlocksInput(Cash2GuestLocked, IsCash2ServiceInput(e.OriginalSource)))
            e.Handled = true;
    }

    private void Cash2_PreviewStylusDown(object sender, StylusDownEventArgs e)
    {
        if (Ci2GuestAdmission.BlocksInput(Cash2GuestLocked, IsCash2ServiceInput(e.OriginalSource)))
            e.Handled = true;
    }

    internal static string? Cash2ProgramSmokeReport { get; set; }

    internal static string? Cash2ProgramSmokeFixtureDir { get; set; }
}
