/*
 * Handles requests from the online kiosk web page: printer discovery and install, power actions,
 * and the guest's boot, phase and ready announcements. Each handler returns an anonymous result
 * object, and Reply wraps it with the request id and posts it back to the WebView as JSON. Printer
 * actions first try the privileged bridge service on BridgePort and fall back to in-process
 * Windows setup only when the bridge gives no usable JSON. Guest announcements are accepted only
 * from the online origin while no local guest is active, and they update the shared _guestView,
 * _onlineStartup and _onlineAppDeadline state.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CydaTro.Core.Offline;
using CydaTro.Hardware.Printing;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// Returns ok with one entry per discovered printer. A bridge result that parses is passed
    /// through unchanged, so its shape is whatever the bridge service sent.
    /// </summary>
    private async Task<object> DiscoverPrintersForOnlineAsync()
    {
        // Non-Windows hosts get the same refusal code as a disallowed action, and the bridge is
        // never called.
        if (!OperatingSystem.IsWindows())
        {
            return new { ok = false, error = "action_not_allowed" };
        }

        // A null or unparseable bridge reply falls through to local discovery. Any parsed JSON,
        // including an error object from the bridge, is returned as is.
        if (FromBridgeService(await PrivilegedPrinterClient
            .DiscoverAsync(BridgePort, _remoteCommandLifetime.Token)) is { } viaBridge)
        {
            return viaBridge;
        }

        // Only the exception type name is logged, so no message text from the setup layer reaches
        // the log or the reply.
        try
        {
            var h = new WindowsNetworkPrinterSetup();
            var found = await h.DiscoverAsync(_remoteCommandLifetime.Token);
            return new
            {
                ok = true,
                printers = found.Select(item => new
                {
                    uri = item.Uri,
                    label = item.Label,
                    makeModel = item.MakeModel,
                    installedQueue = item.InstalledQueue,
                    installed = item.Installed
                })
            };
        }
        catch (Exception ex) { AppendRuntimeLog($"Printers zoeken mislukt: {ex.GetType().Name}"); return new { ok = false, error = "discovery_failed" }; }
    }

    /// <summary>
    /// Needs a non-blank string "uri" parameter. "label" is optional and is passed as null when it
    /// is absent or not a string.
    /// </summary>
    private async Task<object> InstallPrinterForOnlineAsync(JsonElement parameters)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new { ok = false, error = "action_not_allowed" };
        }

        string? uri = Text(parameters, "uri");
        if (string.IsNullOrWhiteSpace(uri))
        {
            return new { ok = false, error = "unsupported_uri" };
        }

        // Uses the same bridge-first order as discovery; the local install runs only when the
        // bridge gives no parseable reply.
        if (FromBridgeService(await PrivilegedPrinterClient
            .InstallAsync(BridgePort, uri, Text(parameters, "label"), _remoteCommandLifetime.Token)) is { } viaBridge)
        {
            return viaBridge;
        }

        try
        {
            var step = await new WindowsNetworkPrinterSetup().InstallAsync(uri, Text(parameters, "label"), _remoteCommandLifetime.Token);
            // Both branches use the same property names and types, so the conditional yields one
            // anonymous type. A failed step without a Reason reports install_failed.
            return step.Ok
                ? new { ok = true, queueName = step.QueueName, error = (string?)null }
                : new { ok = false, queueName = (string?)null, error = step.Reason ?? "install_failed" };
        }
        catch (Exception ex) { AppendRuntimeLog($"Printer toevoegen mislukt: {ex.GetType().Name}"); return new { ok = false, queueName = (string?)null, error = "install_failed" }; }
    }

    /// <summary>
    /// Turns raw bridge text into a JsonElement boxed as object, or returns null for empty,
    /// whitespace or invalid JSON, which callers treat as "use the local path". Valid JSON of any
    /// kind, even a bare number, counts as a reply.
    /// </summary>
    private static object? FromBridgeService(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<JsonElement>(json);
        }
        catch
        {
            return null;
        }
    }


    /// <summary>
    /// Only three action strings are accepted; anything else is refused without side effects.
    /// restart-app is queued on the dispatcher, so the reply returns before the restart runs.
    /// restart and shutdown are called directly and report ok only if they return without throwing.
    /// </summary>
    private object PowerForOnline(string action)
    {
        try
        {
            switch (action)
            {
                case "restart-app":
                    _ = Dispatcher.InvokeAsync(RemoteCommandService.RestartApplication);
                    return new { ok = true };
                case "restart":
                    RemoteCommandService.RestartMachine();
                    break;
                case "shutdown":
                    RemoteCommandService.ShutdownMachine();
                    break;
                default:
                    return new { ok = false, error = "action_not_allowed" };
            }

            return new { ok = true };
        }
        catch (Exception ex) { AppendRuntimeLog($"Herstartopdracht mislukt: {ex.GetType().Name}"); return new { ok = false, error = "power_failed" }; }
    }

    /// <summary>
    /// Returns the named property only when parameters is an object and the value is a JSON string.
    /// A number such as 5, or a missing key, yields null.
    /// </summary>
    private static string? Text(JsonElement parameters, string name) =>
        parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Returns fallback when the value is missing, is not a number or falls outside int range. For
    /// example, 3.5 and 3000000000 both return fallback.
    /// </summary>
    private static int Number(JsonElement parameters, string name, int fallback) =>
        parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : fallback;

    /// <summary>
    /// The reply is dropped while CoreWebView2 is still null. The id lets the page match the result
    /// to its request.
    /// </summary>
    private void Reply(string id, object payload) => OnlineKioskWebView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, result = payload }));

    /// <summary>
    /// Sets _webViewHiddenForService before hiding the WebView. RestoreOnlineKiosk clears it again
    /// before ApplyGuestView picks the layer to show.
    /// </summary>
    private void ShowNativeServiceOverlay()
    {
        _webViewHiddenForService = true;
        OnlineKioskWebView.Visibility = Visibility.Hidden;
    }

    private void RestoreOnlineKiosk()
    {
        _webViewHiddenForService = false;
        // Restore naar de juiste laag volgens de actieve modus.
        ApplyGuestView();
    }

    /// <summary>
    /// The marker goes to _guestView.OnOnlineGuestBooting, which reports whether this is the first
    /// announcement. The call is rejected unless the view is then in OnlineBootstrapping. Only the
    /// first announcement shows the booting notice and starts the app deadline for the current view
    /// generation; repeats are logged with a repeat suffix.
    /// </summary>
    private object OnOnlineGuestBooting(JsonElement p, bool fromOnlineOrigin)
    {
        if (!fromOnlineOrigin || _localGuestActive)
        {
            return new { ok = false, error = "not_online_mode" };
        }

        string? build = Text(p, "buildId");
        var marker = Text(p, "marker");
        bool firstAnnouncement = _guestView.OnOnlineGuestBooting(marker);
        if (_guestView.Phase != GuestViewPhase.OnlineBootstrapping)
        {
            AppendRuntimeLog($"onlineGuestBooting genegeerd in fase {_guestView.Phase}.");
            return new { ok = false, error = "rejected" };
        }
        // Startup timing records the boot time and build even for a repeated announcement.
        _onlineStartup.Booting(DateTimeOffset.UtcNow, build);
        AppendRuntimeLog($"onlineGuestBooting ontvangen: build {LocalGuestReadyPolicy.SafeCode(build)}, pad {LocalGuestReadyPolicy.SafeCode(Text(p, "path"))}{(firstAnnouncement ? "" : " (herhaald)")}.");
        if (firstAnnouncement)
        {
            SetGuestNotice(GuestNotice.KioskBooting);
            StartOnlineAppDeadline(OnlineKioskWebView.CoreWebView2, _guestView.Generation);
        }
        return new { ok = true };
    }

    private object OnOnlineGuestPhase(JsonElement p, bool fromOnlineOrigin)
    {
        if (!fromOnlineOrigin || _localGuestActive)
        {
            return new { ok = false, error = "not_online_mode" };
        }

        // Fields are read inline rather than through Text and Number because elapsedMs needs a
        // 64-bit value. A missing or non-integer elapsedMs becomes null.
        string? phase = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("phase", out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
        long? elapsed = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("elapsedMs", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var ms)
            ? ms
            : null;
        string? reason = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
            ? r.GetString()
            : null;
        // _onlineStartup decides whether the phase name is known. An unknown phase is refused
        // before any logging or deadline update.
        if (!_onlineStartup.Phase(phase, elapsed, reason, DateTimeOffset.UtcNow))
        {
            return new { ok = false, error = "unknown_phase" };
        }

        AppendRuntimeLog($"Online opstartfase: {phase}{(elapsed is null ? "" : $" {elapsed} ms")}{(reason is null ? "" : " (" + LocalGuestReadyPolicy.SafeCode(reason) + ")")}.");
        // The deadline hears about phases only while bootstrapping, so phase reports that arrive
        // later do not affect it.
        if (_guestView.Phase == GuestViewPhase.OnlineBootstrapping)
        {
            _onlineAppDeadline.OnPhase(phase, DateTimeOffset.UtcNow);
        }
        return new { ok = true };
    }

    /// <summary>
    /// Works only after _guestView accepts the marker and screen. It then records the ready time,
    /// startup readiness and the sanitised build, and finally reapplies the guest view.
    /// </summary>
    private object OnOnlineGuestReady(JsonElement p, bool fromOnlineOrigin)
    {
        if (!fromOnlineOrigin || _localGuestActive)
        {
            AppendRuntimeLog("onlineGuestReady geweigerd: niet in online modus of verkeerde origin.");
            return new { ok = false, error = "not_online_mode" };
        }

        string? screen = Text(p, "screen");
        var marker = Text(p, "marker");
        if (!_guestView.OnOnlineGuestReady(marker, screen))
        {
            AppendRuntimeLog($"onlineGuestReady geweigerd (scherm {LocalGuestReadyPolicy.SafeCode(screen)}, fase {_guestView.Phase}).");
            return new { ok = false, error = "rejected" };
        }
        LastOnlineGuestReadyUtc = DateTimeOffset.UtcNow;
        _onlineStartup.Ready(LastOnlineGuestReadyUtc.Value, screen);
        LastOnlineGuestBuild = LocalGuestReadyPolicy.SafeCode(Text(p, "buildId"));
        // The fallback counter resets only when the view reports the kiosk as ready, not on every
        // accepted ready message.
        if (_guestView.KioskReady)
        {
            _onlineFallbacks = 0;
        }
        // deviceId uit de server-payload is alleen diagnoselog: nooit activeren.
        var claimedDevice = Text(p, "deviceId");
        // The mismatch is logged only when both ids are non-empty and differ by ordinal
        // comparison.
        if (!string.IsNullOrEmpty(claimedDevice) && !string.IsNullOrEmpty(_nayaxDeviceId)
            && !string.Equals(claimedDevice, _nayaxDeviceId, StringComparison.Ordinal))
        {
            AppendRuntimeLog("onlineGuestReady: device-ID wijkt af van de native koppeling (alleen diagnose).");
        }
        ApplyGuestView();
        AppendRuntimeLog($"Online gastscherm klaar: scherm {screen}, build {LastOnlineGuestBuild}, config {LocalGuestReadyPolicy.SafeCode(Text(p, "configVersion"))}.");
        return new { ok = true };
    }

    /// <summary>
    /// Keeps only the path of an absolute URI and drops the scheme, host, query and fragment. For
    /// example, a URL with path /guest and query ?t=1 yields /guest; a relative or malformed string
    /// yields the fixed placeholder.
    /// </summary>
    internal static string SafeNavPath(string raw) =>
        Uri.TryCreate(raw, UriKind.Absolute, out var u) ? u.AbsolutePath : "onleesbaar";
}
