/*
 * Decides whether the booth can run a guest session without an operator and, if not, returns a
 * Dutch reason string; null means no refusal. The rules are read from the device's guest JSON.
 * When native choices are connected they come from the parsed guest catalog; otherwise they come
 * from brand settings, device prerequisites and event guest overrides. Both paths end with the
 * capture-mode check for the configured camera source.
 */
namespace CydaTro.Infrastructure.Networking;

using System.Text.Json;
using CydaTro.Core.Cameras;
using CydaTro.Core.Sessions;

public static class NativeGuestPrerequisites
{
    /// <summary>
    /// True only for a prepared, single photo-mode session with an unpaid payment and a non-empty
    /// template id.
    /// </summary>
    public static bool AllowsOfflinePhoto(LocalDeviceConfig config, string? singleMode, bool prepared)
    {
        if (prepared && singleMode == "photo" && config.Experience?.Payment is { Paid: false }
            && config.Experience.Template?.Id is { Length: > 0 } template)
        {
            // If the catalog cannot be parsed, the answer falls back to Refusal with its default
            // arguments returning null.
            return NativeGuestCatalog.Parse(config.GuestJson)?.AllowsOfflinePhoto(template) ?? Refusal(config) is null;
        }
        return false;
    }

    /// <param name="runtimeMotionCamera">true only when a generic motion source is already runtime-ready.</param>
    public static string? Refusal(LocalDeviceConfig config, bool runtimeMotionCamera = true, bool videoReady = false,
        bool nativeChoicesConnected = false)
    {
        const string setup = "Gastkeuzes niet bevestigd";
        // A missing or empty guest JSON, or one without brand.settings or device, gives the setup
        // refusal before any other check.
        if (config.GuestJson is not { Length: > 0 } guest) return setup;
        using var document = JsonDocument.Parse(guest);
        var root = document.RootElement;
        if (!root.TryGetProperty("brand", out var brand) || !brand.TryGetProperty("settings", out var settings)
            || !root.TryGetProperty("device", out var device)) return setup;
        var connectedGuest = NativeGuestCatalog.Parse(guest);
        if (nativeChoicesConnected && connectedGuest is not null)
        {
            if (connectedGuest.Refusal() is { } invalidChoices) return invalidChoices;
            // Motion capture counts only when the runtime reports a motion camera and the
            // configured source is not PhotoOnly.
            var motionSource = CameraSettingsConfig.Parse(config.Camera).Source != CameraSourcePreference.PhotoOnly;
            return NativeCaptureModes.For(config.Experience?.Session.CaptureModes,
                runtimeMotionCamera && motionSource, videoReady).Refusal;
        }

        // The survey status must be an explicit true; a missing entry is refused.
        if (!device.TryGetProperty("nativePrerequisites", out var requirements)
            || !requirements.TryGetProperty("surveyKnown", out var surveyKnown)
            || surveyKnown.ValueKind != JsonValueKind.True)
        {
            return "Vragenlijststatus niet bevestigd";
        }
        // A missing surveyPre passes, but any value other than literal false is refused.
        if (requirements.TryGetProperty("surveyPre", out var surveyPre)
            && surveyPre.ValueKind != JsonValueKind.False)
        {
            return "Vragenlijst vooraf vereist bediening";
        }

        // Stays a default element when eventGuest.guest is absent, so GuestMode falls back to
        // brand settings.
        var eventGuest = device.TryGetProperty("eventGuest", out var eventGuestValue)
            && eventGuestValue.ValueKind == JsonValueKind.Object
            && eventGuestValue.TryGetProperty("guest", out var eventGuestOptions)
                ? eventGuestOptions : default;

        bool Flag(string key)
            => settings.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;
        string? Mode(string key)
            => settings.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
        // An event-level string overrides the brand setting. For example, brand socialConsent
        // "required" with event "optional" passes, unless requireConsent is true.
        string? GuestMode(string key)
            => eventGuest.ValueKind == JsonValueKind.Object && eventGuest.TryGetProperty(key, out var v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() : Mode(key);

        if (GuestMode("socialConsent") == "required" || Flag("requireConsent")) return "Toestemming vereist bediening";
        if (GuestMode("printProductMode") == "guest_choice") return "Printproduct kiezen vereist bediening";
        // A guest template mode refuses only when there is more than one template to choose from;
        // a single id needs no choice.
        if (Mode("templateMode") == "guest" && settings.TryGetProperty("templateIds", out var templates)
            && templates.ValueKind == JsonValueKind.Array && templates.GetArrayLength() > 1)
        {
            return "Fotostrip kiezen vereist bediening";
        }
        if (GuestMode("filterMode") == "gast" && eventGuest.ValueKind == JsonValueKind.Object
            && eventGuest.TryGetProperty("filters", out var guestFilters)
            && guestFilters.ValueKind == JsonValueKind.Array && guestFilters.GetArrayLength() > 1)
        {
            return "Filter kiezen vereist bediening";
        }
        // Enabled looks always need an operator. Looks filters refuse only with more than one
        // filter in guest mode.
        if (settings.TryGetProperty("looks", out var looks) && looks.ValueKind == JsonValueKind.Object)
        {
            if (looks.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.True)
                return "Opmaak kiezen vereist bediening";
            if (looks.TryGetProperty("filterMode", out var filterMode) && filterMode.GetString() == "gast"
                && looks.TryGetProperty("filters", out var filters) && filters.ValueKind == JsonValueKind.Array
                && filters.GetArrayLength() > 1)
                return "Filter kiezen vereist bediening";
        }
        var photoOnly = CameraSettingsConfig.Parse(config.Camera).Source == CameraSourcePreference.PhotoOnly;
        return NativeCaptureModes.For(config.Experience?.Session.CaptureModes,
            runtimeMotionCamera && !photoOnly, videoReady).Refusal;
    }
}
