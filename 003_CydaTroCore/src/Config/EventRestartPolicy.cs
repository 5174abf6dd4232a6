/*
 * Decides, from two guest JSON snapshots, whether applying a remote configuration needs a restart,
 * and separately whether one may happen now. Both snapshots must parse with a "device" object, or
 * no restart is asked. Comparison goes from the event key, to the raw JSON of structural device
 * properties and native templates, to the serialized welcome designs for both orientations. The
 * first difference found returns true.
 */
using System.Text.Json;
using CydaTro.Core.Screens;

namespace CydaTro.Core.Config;

public static class EventRestartPolicy
{
    /// <summary>
    /// Returns "" for blank or malformed JSON, or when no device object exists, so two snapshots
    /// without an event id compare equal.
    /// </summary>
    public static string EventKey(string guestJson)
    {
        if (string.IsNullOrWhiteSpace(guestJson)) return "";
        try
        {
            using var document = JsonDocument.Parse(guestJson);
            if (!document.RootElement.TryGetProperty("device", out var device) ||
                device.ValueKind != JsonValueKind.Object) return "";
            // device.eventId wins over device.eventGuest.eventId: {eventId:"A",
            // eventGuest:{eventId:"B"}} gives "A".
            if (device.TryGetProperty("eventId", out var native) && native.ValueKind == JsonValueKind.String)
                return native.GetString() ?? "";
            return device.TryGetProperty("eventGuest", out var guest) && guest.ValueKind == JsonValueKind.Object &&
                   guest.TryGetProperty("eventId", out var eventId) && eventId.ValueKind == JsonValueKind.String
                ? eventId.GetString() ?? ""
                : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// False when either side lacks a device object, even if the keys would differ.
    /// </summary>
    public static bool RestartAfterApply(string? previousGuestJson, string? nextGuestJson) =>
        HasDeviceSnapshot(previousGuestJson) && HasDeviceSnapshot(nextGuestJson) &&
        !string.Equals(EventKey(previousGuestJson!), EventKey(nextGuestJson!), StringComparison.Ordinal);

    /// <summary>Décide si deux `GuestJson` distants exigent un redémarrage : changement d’événement,
    /// de paramètres structurels (gabarit, écran, page de partage, orientation, gabarits natifs) ou du
    /// design d’accueil.</summary>
    public static bool RestartForGuestContent(string? previousGuestJson, string? nextGuestJson)
    {
        // Identical strings return before any parsing.
        if (string.Equals(previousGuestJson, nextGuestJson, StringComparison.Ordinal) ||
            !HasDeviceSnapshot(previousGuestJson) || !HasDeviceSnapshot(nextGuestJson)) return false;
        if (RestartAfterApply(previousGuestJson, nextGuestJson)) return true;
        // Parsing and GetProperty("device") cannot fail here, because HasDeviceSnapshot has
        // already checked both strings.
        using var previous = JsonDocument.Parse(previousGuestJson!);
        using var next = JsonDocument.Parse(nextGuestJson!);
        var a = previous.RootElement.GetProperty("device");
        var b = next.RootElement.GetProperty("device");
        foreach (var path in new[] { "templateId", "screenId", "sharePageId", "orientation" })
            if (Read(a, path).GetRawTextOrNull() != Read(b, path).GetRawTextOrNull()) return true;
        // A missing level yields null through Read, so absent on both sides is equal, while absent
        // against present differs. The comparison is on raw text, so whitespace changes count.
        if (Read(Read(a, "nativeChoices"), "templates").GetRawTextOrNull() !=
            Read(Read(b, "nativeChoices"), "templates").GetRawTextOrNull()) return true;
        foreach (var orientation in new[] { "portrait", "landscape" })
        {
            var before = WelcomeDesignParser.ParseSet(previousGuestJson!, orientation, null, null);
            var after = WelcomeDesignParser.ParseSet(nextGuestJson!, orientation, null, null);
            if (System.Text.Json.JsonSerializer.Serialize(before) != System.Text.Json.JsonSerializer.Serialize(after))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The default JsonElement has ValueKind Undefined, which lets Read chain through missing
    /// levels without throwing.
    /// </summary>
    private static JsonElement Read(JsonElement value, string property) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(property, out var item) ? item : default;

    private static string? GetRawTextOrNull(this JsonElement value) =>
        value.ValueKind == JsonValueKind.Undefined ? null : value.GetRawText();

    private static bool HasDeviceSnapshot(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("device", out var device) &&
                   device.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A restart is allowed only with no guest session, no pending payment, no native work and a
    /// closed service menu.
    /// </summary>
    public static bool MayRestartNow(ConfigApplyGate gate, bool serviceMenuOpen) =>
        !gate.GuestSessionActive && !gate.PaymentPending && !gate.NativeWorkBusy && !serviceMenuOpen;
}
