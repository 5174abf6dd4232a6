/*
 * Hosts the guest-facing online kiosk in an embedded WebView2 browser and gives the page access to
 * native booth hardware through a JSON message bridge. StartOnlineKioskAsync creates the browser,
 * locks down its settings, injects a script into every document that defines promise-based page
 * APIs, and wires permission, navigation and message handlers before the first navigation. Each
 * page call arrives as a posted message with an id and a method. OnlineWebMessageReceived filters
 * it by source, answers guest-lifecycle messages itself and passes all other methods to
 * HandleBridgeCallAsync, replying under the same id. DeviceSnapshot and CaptureForOnlineAsync
 * build the device and photo payloads that those bridge calls return, and captures are coalesced
 * per request id.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using System.Text.Json;
using System.Text;
using System.Collections.Concurrent;
using CydaTro.Core.Cameras;
using CydaTro.Core.Config;
using CydaTro.Core.Hardware;
using CydaTro.Core.Offline;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Hardware.Camera;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;
using Microsoft.Web.WebView2.Core;

namespace CydaTro.App;

public partial class BoothWindow : IRemoteCommandExecutor
{
    /// <summary>
    /// Order matters here: the bridge script and all event handlers are registered before
    /// NavigateGuestAsync, so the first document already has the bridge and the navigation guards.
    /// Any exception along the way ends in the recovery view with new payments blocked. A throw
    /// from NavigateGuestAsync also skips the local input, button override and the two loops
    /// started after it.
    /// </summary>
    private async Task StartOnlineKioskAsync()
    {
        // When the native guest screen already owns the display, the WebView is never created. The
        // returned task is not awaited, so this method returns immediately.
        if (NativeGuestOwned)
        {
            ActivateCash2NativeGuestAsync(false);
            return;
        }

        CoreWebView2Environment environment;
        string language;
        string role;
        try
        {
            // Restores the remembered orientation before the browser exists.
            // GuestDisplayDeviceName yields null when the guest screen cannot be resolved.
            DisplayOrientation.RestoreRemembered(GuestDisplayDeviceName());
            // The null browser folder and options fall back to the installed runtime's defaults.
            // The user-data folder holds the browser profile, so cookies and the localStorage
            // values written by the handoff script survive restarts.
            environment = await CoreWebView2Environment.CreateAsync(
                null,
                Path.Combine(AppPaths.SharedDataDirectory, "WebView2"),
                null);
            // If this throws, OnlineEditionOwnsWebcam stays unchanged and control jumps to the
            // catch block.
            await OnlineKioskWebView.EnsureCoreWebView2Async(environment);
            // Vanaf hier is de WebView eigenaar; gefaalde EnsureCoreWebView2
            // zou niet als browser-camera mogen heropenen.
            OnlineEditionOwnsWebcam = true;

            CoreWebView2 web = OnlineKioskWebView.CoreWebView2;
            // Switches off devtools, context menus, accelerator keys, the status bar, zoom,
            // password saving and autofill, so a guest has no browser controls to leave or inspect
            // the kiosk page.
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.AreDefaultContextMenusEnabled = false;
            web.Settings.AreBrowserAcceleratorKeysEnabled = false;
            web.Settings.IsStatusBarEnabled = false;
            web.Settings.IsZoomControlEnabled = false;
            web.Settings.IsPasswordAutosaveEnabled = false;
            web.Settings.IsGeneralAutofillEnabled = false;
            language = InstallLanguage.Resolve();
            role = InstallationRole.Resolve();
            // The script runs at the creation of every document, including reloads, before the
            // page's own scripts. Language and role are resolved only here, so later changes reach
            // the page only when this method runs again.
            await web.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript(language, role));

            // Pop-up windows and downloads are swallowed outright, so the kiosk only ever shows
            // its single top-level page.
            web.NewWindowRequested += (_, args) => args.Handled = true;
            web.DownloadStarting += (_, args) => args.Cancel = true;
            web.PermissionRequested += (_, args) =>
            {
                // Grants camera and microphone only to an allowed guest origin. Every other
                // permission kind, and media requests from any other URI, are denied. Setting
                // Handled suppresses the browser's own prompt.
                bool mediaOnly = args.PermissionKind is
                    CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Microphone;
                args.State = mediaOnly && IsAllowedGuestUri(args.Uri)
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
                args.Handled = true;
            };
            NoteGuestViewLifetimeForCapture();
            // Duurzaam: ook in-WebView hash/SPA-historie (klikpad dat NavigationStarting omzeilt).
            web.HistoryChanged += (_, _) => NoteGuestNavigationForCapture();
            // Every navigation is first recorded for capture bookkeeping. Any URI that fails
            // IsAllowedGuestUri is then cancelled before anything is logged.
            web.NavigationStarting += (_, args) =>
            {
                NoteGuestNavigationForCapture();
                if (!IsAllowedGuestUri(args.Uri))
                {
                    args.Cancel = true;
                    return;
                }
                // Diagnose: navigatie terwijl gast/betaling actief is (logt geen URL-query of tokens).
                var diagState = FreshWebUiState();
                // A null UI state means nothing is logged. Only the sanitised path and two flags
                // are written to the log.
                if (diagState is not null && (diagState.GuestSessionActive || diagState.PaymentPending))
                {
                    AppendRuntimeLog(
                        "Navigatie tijdens gastsessie/betaling" +
                        $": pad={SafeNavPath(args.Uri)} gebruiker={args.IsUserInitiated} redirect={args.IsRedirected}");
                }
                // Lokale SPA leeft op één bestandspad: #-diepverwijzingen mogen niet
                // (her)laden; afsluitknop gebruikt expliciet entryUri+cashier-scherm.
                if (_localGuestActive &&
                    Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri? spaUri) &&
                    LocalGuestOrigin.IsSpaRoute(spaUri))
                {
                    // Cancelling and re-navigating to the entry URI keeps the single-file local
                    // app on its entry document. NavigationCompleted then sees _localGuestActive
                    // and does not start a second fallback.
                    args.Cancel = true;
                    web.Navigate(LocalGuestOrigin.EntryUri.AbsoluteUri);
                }
            };

            // Laadbeeld wegschilderen vóór de native opname/print mag starten.
            web.ContentLoading += (_, args) =>
                OnGuestContentLoading(web, args.IsErrorPage);
            web.NavigationCompleted += (_, args) =>
            {
                // failure holds the WebErrorStatus name only when the navigation did not succeed.
                // For example, a cancelled navigation gives its status name, which IsSelfCancel
                // can classify so the local path does not report it as a failure.
                string? failure = args.IsSuccess ? null : args.WebErrorStatus.ToString();
                if (_localGuestActive)
                {
                    // Lokale fallback-navigatie (inclusief eigen entryUri re-navigate
                    // bij SPA-route): nooit opnieuw FallbackToLocal → geen lus.
                    if (!args.IsSuccess && !GuestViewPolicy.IsSelfCancel(failure))
                        OnLocalGuestFailureCode("navigation_" + failure);
                    return;
                }
                // On the online path, the guest-view policy decides from this result whether to
                // fall back, and how soon. Startup tracking receives "ok" or the failure name, or
                // "Unknown" when failure is null.
                GuestFallback fallback = _guestView.OnOnlineNavigationCompleted(args.IsSuccess, failure);
                _onlineStartup.NavigationCompleted(args.IsSuccess ? "ok" : failure ?? "Unknown");
                AppendRuntimeLog("Online navigatie voltooid: " + (args.IsSuccess ? "ok" : failure) + ".");
                ApplyGuestView();
                // The notice is cleared first. The fallback task is not awaited, so the event
                // handler returns promptly. The log reads "direct" for Immediate and otherwise "na
                // korte wacht".
                if (fallback != GuestFallback.None)
                {
                    SetGuestNotice(GuestNotice.None);
                    AppendRuntimeLog($"Online navigatie mislukt ({failure}); {(fallback == GuestFallback.Immediate ? "direct" : "na korte wacht")} lokaal.");
                    _ = FallbackToLocalGuestAsync(web, "navigation_" + failure);
                }
            };
            // Every bridge request posted by the injected script arrives through this handler.
            web.WebMessageReceived += OnlineWebMessageReceived;
            AttachLocalStartVideo(web);

            // The loading view is shown and the layer made visible before navigation, so the guest
            // sees the loading state rather than an empty layer.
            _guestView.ShowLoading();
            SetGuestNotice(GuestNotice.None);
            OnlineKioskLayer.Visibility = Visibility.Visible;
            // The watchdog, upload loop and diagnostics loop start before the first navigation. If
            // initialisation throws earlier, none of them start.
            StartRendererWatchdog(web);
            EnsureUploadLoop();
            EnsureDiagnosticsLoop();
            // Navigation is tied to the remote-command lifetime token, so cancelling that token
            // aborts the first load.
            await NavigateGuestAsync(web, _remoteCommandLifetime.Token);
            AutoStartLocalInputForOnline();
            InitLocalButtonOverride();
            EnsureNayaxOutboxLoop();
            EnsureCashLedgerLoop();
        }
        catch (Exception ex)
        {
            // Any failure, including a missing WebView2 runtime, ends here. Only the exception
            // type name is shown and logged, never its message.
            _guestView.ShowRecovery();
            ApplyGuestView();
            OnlineKioskLayer.Visibility = Visibility.Visible;
            OnlineKioskErrorText.Text =
                "De online booth kan niet veilig worden gestart. Nieuwe betalingen zijn geblokkeerd. " +
                $"Controleer Microsoft Edge WebView2 Runtime ({ex.GetType().Name}).";
            AppendRuntimeLog($"Online kiosk niet gestart: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Accepts only an absolute https URI whose host is in AllowedOnlineHosts. For example, an http
    /// address, a relative path or an unlisted host returns false.
    /// </summary>
    private static bool IsAllowedOnlineUri(string raw)
    {
        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? uri))
            return false;
        return uri.Scheme == Uri.UriSchemeHttps && AllowedOnlineHosts.Contains(uri.Host);
    }

    /// <summary>
    /// Builds the script injected into every document. A window flag makes repeat injection a
    /// no-op, and without chrome.webview nothing is defined. call() posts {id, method, params} and
    /// resolves when a reply with the same id arrives. Otherwise it resolves, never rejects, with
    /// reason bridge_timeout after a per-method delay, for example 45 s for capture, 190 s for
    /// printImage and 8 s by default. The handoff runs once at injection and fires the native-ready
    /// event whether it succeeds or fails. Language and role are appended JSON-serialised, so they
    /// become valid JS string literals.
    /// </summary>
    private static string BridgeScript(string installLanguage, string installationRole) => @"(() => {
  if (window.__torriniaWindowsBridge) return;
  window.__torriniaWindowsBridge = true;
  const pending = new Map();
  const post = window.chrome && window.chrome.webview
    ? message => window.chrome.webview.postMessage(message)
    : null;
  if (!post) return;
  window.chrome.webview.addEventListener('message', event => {
    const data = event.data || {};
    const resolve = pending.get(data.id);
    if (resolve) { pending.delete(data.id); resolve(data.result || {}); }
  });
  const call = (method, params) => new Promise(resolve => {
    const id = (crypto.randomUUID && crypto.randomUUID()) || String(Math.random());
    pending.set(id, resolve);
    post({ id, method, params: params || {} });
    setTimeout(() => {
      if (pending.delete(id)) resolve({ ok: false, reason: 'bridge_timeout' });
    }, method === 'capture' ? 45000
       : method === 'printImage' ? 190000
       : method === 'devices' ? 30000
       : (method === 'discoverPrinters' || method === 'installPrinter') ? 60000
       : (method === 'mediaPut' || method === 'mediaCommit') ? 30000
       : method === 'openServiceMenu' ? 25000
       : method === 'captureScreen' ? 30000
       : 8000);
  });
  window.photodesk = window.photodesk || {};
  window.photodesk.platform = 'windows';
  window.photodesk.mode = 'online-edition';
  window.photodesk.version = 'native';
  window.photodesk.display = {
    setOrientation: async orientation => {
      if (orientation !== 'portrait' && orientation !== 'landscape') return false;
      // Volledig antwoord: ok + read-back stand + reden + doelscherm.
      return await call('display', { orientation });
    },
    getOrientation: () => call('display', {}),
  };
  // LED-rand: native is eigenaar; één flits per opname-sequenceId.
  window.photodesk.lighting = {
    status: () => call('lightStatus', {}),
    cue: cue => call('lightCue', { cue }),
    flash: (sequenceId, msUntilShutter) => call('lightFlash', { sequenceId, msUntilShutter }),
    // Aparte USB-extra lamp: alleen ""aan vóór opname"", geen vrije stroom-API.
    prepareUsb: () => call('usbLightPrepare', {}),
  };
  // Native uploader: de Windows-app is de enige die sessiemedia uploadt.
  window.photodesk.uploads = {
    status: () => call('uploadStatus', {}),
    put: item => call('mediaPut', item || {}),
    commit: session => call('mediaCommit', session || {}),
  };
  window.photodesk.activity = () => call('activity', {});
  // Schermafbeelding op afstand: alleen het verzoek-ID; native legt vast en levert ondertekend aan.
  window.photodesk.captureScreen = opts => call('captureScreen', { requestId: String((opts && opts.requestId) || '') });
  // Volledig native WPF-servicemenu; alleen geopend na PIN in het web-servicemenu.
  window.photodesk.service = { openNative: pin => call('openServiceMenu', { pin: String(pin || '') }) };
  // Gastscherm meldt servicemenu/gastsessie/betaling met lease; native herlaadt/schakelt dan niet.
  window.photodesk.uiState = state => call('uiState', state || {});
  window.photodesk.configGuestSnapshot = () => call('configGuestSnapshot', {});
  window.photodesk.reportCaptureTiming = timing => call('captureTiming', timing || {});
  window.photodesk.reportCameraFrame = params => call('cameraReadiness', params || {});
  // Servicemenu: native testfoto (Media Foundation) en Verkenner op het laatste origineel.
  window.photodesk.cameraNative = {
    testStill: label => call('nativeStill', { label: String(label || '') }),
    openLastOriginal: () => call('openLastOriginal', {}),
  };
  window.photodesk.power = async action => {
    const allowed = ['restart-app', 'restart', 'shutdown'];
    if (!allowed.includes(action)) return false;
    const result = await call('power', { action });
    return result.ok === true;
  };
  // Deze API betekent uitsluitend een echt aangesloten spiegelreflex
  // (zoals Linux). Een webcam blijft van de browser-preview.
  const dslrOf = result => (result.cameras || [])
    .find(item => item.backend === 'dslr' && item.connected === true);
  window.photodesk.camera = {
    detect: async () => {
      const result = await call('devices');
      const camera = dslrOf(result);
      return camera
        ? { ok: true, model: camera.name, backend: 'digicamcontrol', hardwareState: result.fastDslrHardwareState || null }
        : { ok: false, backend: null, hardwareState: result.fastDslrHardwareState || null,
            error: result.reason || 'Geen bevestigde spiegelreflex gevonden' };
    },
    capture: async options => {
      const result = await call('capture', { requestId: (options && options.requestId) || '' });
      return result.ok
        ? { ok: true, jpgBase64: result.jpgBase64, backend: 'digicamcontrol', reused: result.reused === true }
        : { ok: false, error: result.reason || 'Opname mislukt' };
    },
    status: async () => {
      const result = await call('devices');
      const camera = dslrOf(result);
      return {
        supported: Boolean(camera),
        backend: camera ? 'digicamcontrol' : null,
        busy: false,
        hardwareState: result.fastDslrHardwareState || null,
        lastOkAt: camera ? (camera.detectedAt || null) : null,
        lastError: camera ? null : (result.reason || 'dslr_not_found')
      };
    },
    reportReadiness: async state => {
      const result = await call('cameraReadiness', {
        ready: Boolean(state && state.ready),
        label: (state && state.label) || ''
      });
      return result.accepted === true;
    }
  };
  window.photodesk.printers = async () => {
    const result = await call('devices');
    const printers = result.printers || [];
    return {
      ok: result.ok === true,
      printers: printers.map(item => ({
        name: item.name,
        displayName: item.displayName || item.name,
        isDefault: item.isDefault === true,
        status: item.ready === true ? 'ready' : 'blocked'
      })),
      defaultPrinter: (printers.find(item => item.isDefault === true) || {}).name || null,
      error: result.ok === true ? undefined : (result.reason || 'printer_unknown')
    };
  };
  window.photodesk.print = async payload => {
    const result = await call('printImage', {
      requestId: (payload && payload.requestId) || '',
      imageBase64: (payload && payload.imageBase64) || '',
      printerName: (payload && payload.printerName) || '',
      copies: (payload && payload.copies) || 1,
      widthMm: (payload && payload.widthMm) || 0,
      heightMm: (payload && payload.heightMm) || 0,
      printProduct: (payload && (payload.printProduct === 'two_strips_cut' || payload.printProduct === 'single_full_photo_4x6')) ? payload.printProduct : '',
      // Alleen booleans: wat het gastscherm werkelijk in het beeld verwerkte.
      finishing: {
        colorCorrected: !!(payload && payload.finishing && payload.finishing.colorCorrected === true),
        duplicated: !!(payload && payload.finishing && payload.finishing.duplicated === true)
      }
    });
    // jobId/state blijven behouden. ""queued""/""submitted"" is aangenomen
    // door de spooler, geen bewijs van een fysieke afdruk.
    const state = result.state
      || (result.reason === 'bridge_timeout' ? 'uncertain' : (result.ok === true ? 'submitted' : 'rejected'));
    return result.success === true
      ? { ok: true, jobId: result.jobId == null ? null : String(result.jobId), state,
          printerName: result.printer || null, duplicate: result.duplicate === true }
      : { ok: false, error: result.error || result.reason || 'print_failed', state, duplicate: result.duplicate === true };
  };
  window.cydatro = window.cydatro || {};
  window.cydatro.bridge = {
    status: async () => {
      const result = await call('status');
      return {
        ok: result.authorized === true,
        installed: result.authorized === true,
        // Softwareversie van de app (buildmetadata), los van het confignummer.
        agent_version: result.appVersion || null,
        config_version: result.currentVersion || null,
        last_heartbeat_at_ms: Date.parse(result.at || '') || null,
        public_device_id: result.deviceId || null,
        hardware_test_passed: result.hardwareTestedPassed === true,
        camera_ready: result.cameraReady === true,
        printer_ready: result.printerReady === true,
        last_event: result.lastEvent || null,
        hardware_state: result.hardwareState || null
      };
    },
    discoverPrinters: async () => {
      const result = await call('discoverPrinters');
      return result.ok === true
        ? { ok: true, printers: result.printers || [] }
        : { ok: false, reason: result.error || result.reason || 'discovery_failed' };
    },
    installPrinter: async params => {
      const result = await call('installPrinter', {
        uri: (params && params.uri) || '',
        label: (params && params.label) || '',
        makeModel: (params && params.makeModel) || ''
      });
      return result.ok === true
        ? { ok: true, queueName: result.queueName }
        : { ok: false, reason: result.error || result.reason || 'install_failed' };
    }
  };
   // Ondertekende overdracht van de native koppeling naar de webbooth.
   // Elke poging haalt een vers ondertekend bewijs (nieuwe nonce) op en
   // geeft de HTTP-status terug, zodat /booth/ een herstelscherm kan
   // tonen in plaats van stil een tweede koppelcode aan te maken.
   const runHandoff = async () => {
     try {
       const result = await call('status');
       const proof = result.browserSession;
       if (!result.deviceId) return { ok: false, status: null, reason: 'not_enrolled' };
       if (!proof || !proof.signature) return { ok: false, status: null, reason: 'no_proof' };
       const response = await fetch(proof.path, {
         method: 'POST',
         credentials: 'include',
         headers: {
           'x-torrinia-device': proof.deviceKey,
           'x-torrinia-timestamp': proof.timestamp,
           'x-torrinia-nonce': proof.nonce,
           'x-torrinia-signature': proof.signature
         }
       });
       if (!response.ok) {
         // Machineleesbare reden (bijv. revoked_by_admin) doorgeven; geen geheimen.
         const refusal = await response.json().catch(() => ({}));
         const code = typeof refusal.error === 'string' ? refusal.error.slice(0, 40) : 'http';
         return { ok: false, status: response.status, reason: code };
       }
       const session = await response.json().catch(() => ({}));
       if (session.ok !== true || !session.device_id) return { ok: false, status: response.status, reason: 'bad_body' };
       // De app kent uit enrollment de interne rij-ID; de server geeft
       // het publieke ID (device_id) en dezelfde rij-ID (device_row_id),
       // beide afgeleid van onze ondertekende sleutel.
       if (session.device_id !== result.deviceId && session.device_row_id !== result.deviceId)
         return { ok: false, status: 409, reason: 'device_mismatch' };
       localStorage.setItem('booth:device-id', session.device_id);
       localStorage.setItem('booth:hardware-id', `native:${result.deviceId}`);
       return { ok: true, status: response.status, deviceId: session.device_id };
     } catch (e) {
       return { ok: false, status: null, reason: 'network' };
     }
   };
   window.cydatro = window.cydatro || {};
   // Native controleert zelf ondertekend; de webpagina beslist niets over ontkoppelen.
   const serverUnpaired = () => call('serverUnpaired');
   window.cydatro.nativeHandoff = { run: runHandoff, serverUnpaired };
   void runHandoff().finally(() => {
     window.dispatchEvent(new CustomEvent('torrinia:native-ready'));
   });
})();" + LocalGuestBootScript + @"window.cydatro=window.cydatro||{};window.cydatro.installLanguage=" +
 JsonSerializer.Serialize(installLanguage) +
 ";window.cydatro.installationRole=" +
 JsonSerializer.Serialize(installationRole) + ";";

    /// <summary>
    /// This is an async void handler, so every exception is caught here and none reaches the
    /// dispatcher. A message without a method or a string id is dropped with no reply, which leaves
    /// the page promise to hit its own timeout. A non-string id makes GetString throw, so the catch
    /// runs with requestId still null and no reply is sent.
    /// </summary>
    private async void OnlineWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        string? requestId = null;
        try
        {
            // Extern beheerde inhoud krijgt geen aparaat-, camera-, print- of capturebrug.
            if (!IsAllowedGuestUri(args.Source)) return;
            using JsonDocument document = JsonDocument.Parse(args.WebMessageAsJson);
            // Messages from any source that fails IsAllowedGuestUri have already been dropped
            // above, before parsing.
            JsonElement root = document.RootElement;
            if (!root.TryGetProperty("method", out JsonElement methodElement)) return;
            requestId = root.TryGetProperty("id", out JsonElement idElement) ? idElement.GetString() : null;
            if (requestId is null) return;
            // Clone detaches params from the document, which is disposed when the try block ends.
            // Missing params give a default element with kind Undefined.
            JsonElement parameters = root.TryGetProperty("params", out JsonElement parameterElement)
                ? parameterElement.Clone()
                : default;
            string method = methodElement.GetString()!;
            // Guest-lifecycle messages are answered without awaiting. They receive a flag saying
            // whether the sender is an allow-listed https online page rather than another
            // permitted guest origin.
            if (method is "onlineGuestBooting" or "onlineGuestPhase")
            {
                Reply(requestId, method == "onlineGuestBooting"
                    ? OnOnlineGuestBooting(parameters, IsAllowedOnlineUri(args.Source))
                    : OnOnlineGuestPhase(parameters, IsAllowedOnlineUri(args.Source)));
                return;
            }
            if (method == "onlineGuestReady")
            {
                Reply(requestId, OnOnlineGuestReady(parameters, IsAllowedOnlineUri(args.Source)));
                return;
            }
            // Every other method, whatever its name, goes to HandleBridgeCallAsync, and its result
            // is sent back under the same id.
            var result = await HandleBridgeCallAsync(method, parameters);
            Reply(requestId, result);
        }
        catch (Exception ex)
        {
            AppendRuntimeLog($"WebView-bericht geweigerd: {ex.GetType().Name}");
            // Only the exception type is logged. A reply goes out only when an id was parsed, so
            // the page gets bridge_error instead of waiting for its timeout.
            if (requestId is not null) Reply(requestId, new { ok = false, reason = "bridge_error" });
        }
    }

    /// <summary>
    /// Returns the device name of the exact guest screen for the configured index. Callers get
    /// null, not an exception, when no screen matches or the lookup throws.
    /// </summary>
    private string? GuestDisplayDeviceName()
    {
        try
        {
            return PhysicalScreens.ExactGuestScreenForRotation(_config.Config.ScreenIndex)?.DeviceName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gate state is read on the UI thread. A call from another thread is re-run there through
    /// Dispatcher.Invoke, which blocks the caller until it completes. The result is true if a guest
    /// session is active, a payment is pending, native work is busy or any service menu is open.
    /// </summary>
    private bool OnlineBusyForDisplayChange()
    {
        if (!Dispatcher.CheckAccess())
            return Dispatcher.Invoke(OnlineBusyForDisplayChange);
        ConfigApplyGate configGate = CurrentConfigGate();
        return configGate.GuestSessionActive ||
               configGate.PaymentPending ||
               configGate.NativeWorkBusy ||
               ServiceMenuOpenAnywhere;
    }

    /// <summary>
    /// Builds the payload for the devices bridge call, which the script turns into camera and
    /// printer answers. A failed printer lookup leaves an empty list rather than failing the whole
    /// snapshot.
    /// </summary>
    private object DeviceSnapshot()
    {
        object[] printers = [];
        try
        {
            // A printer is ready unless it is set to work offline. The script maps ready to
            // 'ready' and not-ready to 'blocked'.
            printers = new WindowsPrinterInventory().GetCurrent().PhysicalPrinters
                .Select(printer => (object)new
                {
                    name = printer.Name,
                    displayName = printer.Name,
                    isDefault = printer.IsDefault,
                    ready = !printer.WorkOffline
                })
                .ToArray();
        }
        catch
        {
            // De status meldt het veilige tijdelijke nee zonder details.
        }

        // The list holds one DSLR entry when DslrConnected and is empty otherwise. The script
        // accepts only backend 'dslr' with connected true, so an empty list makes its detect
        // report no camera. release is true only for a Verified detection, and detectedAt is ISO
        // 8601 round-trip text or null.
        var cameras = DslrConnected
            ? new[]
            {
                new
                {
                    // Falls back from the reported device name to the profile model and then to a
                    // fixed label.
                    name = _dslrReport?.DeviceName ?? _dslrProfile?.Model ?? "Spiegelreflex",
                    backend = "dslr",
                    connected = true,
                    release = _dslrProfile?.Detection == CameraCapabilityStatus.Verified,
                    detectedAt = _dslrDetectedAtUtc?.ToString("O")
                }
            }
            : [];
        // The top-level state follows the DSLR alone. Webcam readiness is passed through
        // separately as last reported by the page.
        bool ready = DslrConnected;
        var webcam = new
        {
            ok = true,
            state = ready ? "ready" : "warming_up",
            cameras,
            webcam = new
            {
                ready = _browserCameraReady,
                reportedAt = _browserCameraReportedAtUtc?.ToString("O")
            },
            fastDslrHardwareState = DescribeCameraHardware(),
            printers
        };
        return webcam;
    }

    /// <summary>
    /// Opens Explorer with the last original selected. If there is no path or the file is gone, it
    /// opens the archive root instead, creating it first. Paths are quoted so spaces survive. The
    /// reply carries the path, which may be null even when the root was opened, and any exception
    /// becomes ok false with its type name.
    /// </summary>
    private object OpenLastOriginal()
    {
        string? path = _lastOriginalPath;
        try
        {
            if (path is { Length: > 0 } && File.Exists(path))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false })?.Dispose();
            }
            else
            {
                string root = new EventMediaArchive().Root;
                Directory.CreateDirectory(root);
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{root}\"") { UseShellExecute = false })?.Dispose();
            }
            return new { ok = true, path };
        }
        catch (Exception ex)
        {
            return new { ok = false, reason = ex.GetType().Name };
        }
    }

    /// <summary>
    /// /capture via native DSLR-poort. Meerdere renderer-requests met
    /// hetzelfde verzoek-ID coalescen (één opname); hetzelfde ID na voltooiing
    /// geeft een duplicate-foto (bestaat nog) of error zonder opnieuw upload.
    /// </summary>
    private async Task<object> CaptureForOnlineAsync(string rawRequestId)
    {
        // A blocked runtime or a missing DSLR is refused before any activity lease is taken.
        if (_runtimeBlocked)
            return new { ok = false, reason = "camera-not-ready" };
        // Moet vóór CaptureSessionPhotoAsync: gecoalesceerde duplicaten slaan WPF-hardwarechain over.
        if (!DslrConnected)
            return new { ok = false, reason = "dslr_not_found" };
        // The capture lease marks capture activity. The finally block disposes it on every exit,
        // including the early returns below.
        IDisposable? captureLease = _activity.BeginCapture(DateTimeOffset.UtcNow);
        try
        {
        // The normalised id is the key that coalesces repeated requests in the coordinator.
        string requestId = OnlineCaptureCoordinator.NormalizeRequestId(rawRequestId);
        OnlineCaptureOutcome outcome = await _onlineCaptures.RunAsync(
            requestId,
            async (sessionKey, step, cancellationToken) =>
            {
                CameraCaptureResult capture = await CaptureSessionPhotoAsync(
                    CreateCapturePath(), step, cancellationToken, sessionKey);
                // A failed capture, or one without a file path, becomes a failed outcome carrying
                // the capture's message as its reason.
                return !capture.Success || string.IsNullOrEmpty(capture.FilePath)
                    ? new OnlineCaptureOutcome(false, null, capture.Message)
                    : new OnlineCaptureOutcome(true, capture.FilePath);
            },
            _remoteCommandLifetime.Token);
        // A failed outcome without its own reason is reported as capture_failed.
        if (!outcome.Ok || string.IsNullOrEmpty(outcome.FilePath))
            return new { ok = false, reason = outcome.Reason ?? "capture_failed" };
        // Only fresh captures are queued for upload and reported as capture proof. Reused outcomes
        // skip both, so a repeated id never uploads twice.
        if (!outcome.Reused)
            await EnqueueCaptureAsync(outcome.FilePath, "online-webview");
        try
        {
            // The bytes are read before verification. Cancelling the lifetime token during the
            // read lands in the bare catch below.
            byte[] bytes = await File.ReadAllBytesAsync(outcome.FilePath, _remoteCommandLifetime.Token);
            // Nieuw optisch origineel leidt pas af na native persistentie.
            if (!outcome.Reused)
                NativeHealthSnapshot.ReportCaptureProof(
                    null,
                    "native",
                    DateTimeOffset.UtcNow);
            // verifyHash rechecks the file against its recorded hash. A null result means the
            // original was not properly persisted, and no path is remembered.
            CameraOriginalRecord? original = CameraOriginal.Load(outcome.FilePath, verifyHash: true);
            if (original is null)
                return new { ok = false, reason = "original_not_persisted" };
            // JS mag geen lokaal pad als waarheid lezen: alleen na native
            // decode+persist staat het echt optische bestand op schijf.
            _lastOriginalPath = outcome.FilePath;
            IReadOnlyList<string> raw = RawCompanion.Find(outcome.FilePath);
            // Raw companions are stored only when some were found, keyed by the lower-cased
            // SHA-256 so the key does not depend on the hash's letter case.
            if (raw.Count > 0) RawBySha[original.Sha256.ToLowerInvariant()] = raw;
            // The script's capture passes on only jpgBase64 and reused. The remaining metadata
            // goes only to callers reading the raw reply.
            return new
            {
                ok = true,
                jpgBase64 = Convert.ToBase64String(bytes),
                persisted = true,
                reused = outcome.Reused,
                requestId,
                original = new
                {
                    width = original.Width,
                    height = original.Height,
                    bytes = original.Bytes,
                    sha256 = original.Sha256,
                    hasExif = original.HasExif,
                    backend = original.Backend
                }
            };
        }
        catch
        {
            // Any failure to read, verify or look up the file is reported as capture_unreadable,
            // with no detail.
            return new { ok = false, reason = "capture_unreadable" };
        }
        }
        finally
        {
            // Ends capture activity whether the capture succeeded, failed or threw.
            captureLease?.Dispose();
        }
    }
}
