/*
 * Decides the virtual-background behaviour from UI-supplied settings. Applies is true only when
 * the feature is enabled and the mode equals "ai". ConfigRefusal checks the settings in a fixed
 * order and returns the first matching refusal message, or null when the configuration is usable.
 * Pick selects one background per shot based on BackgroundPick. Pick does not validate
 * BackgroundPick itself: any value other than "gast", "vast" or "peropname" falls through to the
 * session-hash branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaTro.Core.Looks;

public sealed record VirtualBackgroundOption(string Id, string Label, string Url);

// De door de UI aangereikte feiten van de virtuele achtergrond. De besluitregels leven in
// VirtualBackgroundPolicy.
public sealed record VirtualBackgroundFacts(
    bool BackgroundEnabled, string BackgroundMode, string BackgroundPick,
    int MaskAdjust, int EdgeRefine, int ChooserSeconds,
    IReadOnlyList<VirtualBackgroundOption> Backgrounds);

public sealed record VirtualBackgroundChoice(
    string Mode, string BackgroundId, string BackgroundSha256, string ModelSha256, string Pick);

public static class VirtualBackgroundPolicy
{
    public const string Mode = "ai";

    /// <summary>
    /// Null-safe; a null facts object never applies.
    /// </summary>
    public static bool Applies(VirtualBackgroundFacts f) =>
        f is not null && f.BackgroundEnabled && f.BackgroundMode == Mode;

    // Kale "AI wisselt de achtergrond" zonder afbeelding mag niet.
    public static string? ConfigRefusal(VirtualBackgroundFacts f, IReadOnlyList<string> captureModes)
    {
        if (f.Backgrounds.Count == 0) return "Geen achtergrond ingesteld in Beheer";
        if (f.Backgrounds.Any(b => string.IsNullOrWhiteSpace(b.Id) || string.IsNullOrWhiteSpace(b.Url)))
            return "Achtergrond zonder id of adres";
        if (f.BackgroundPick is not "vast" and not "willekeurig" and not "peropname" and not "gast")
            return "Onbekende achtergrondkeuze";
        // Each capture mode is compared ordinally against SupportedModes, and all of the
        // unsupported ones are listed in the message.
        var unsupported = captureModes.Where(m => !SupportedModes.Contains(m)).ToArray();
        if (unsupported.Length > 0)
            return "Virtuele achtergrond is op Windows nog niet beschikbaar voor: "
                + string.Join(", ", unsupported.Select(Label));
        return null;
    }

    private static string Label(string m) => m switch
    {
        "testimonial" => "videoboodschap",
        "video" => "video",
        _ => m
    };

    /// <summary>
    /// With a single background there is nothing to choose.
    /// </summary>
    public static bool GuestChooses(VirtualBackgroundFacts f) =>
        f.BackgroundPick == "gast" && f.Backgrounds.Count > 1;

    public static VirtualBackgroundOption? Pick(
        VirtualBackgroundFacts f, string sessionId, int shotIndex, string? guestChoice)
    {
        var items = f.Backgrounds;
        if (items.Count == 0) return null;
        return f.BackgroundPick switch
        {
            "gast" => items.FirstOrDefault(b => b.Id == guestChoice) ?? (items.Count == 1 ? items[0] : null),
            "vast" => items[0],
            "peropname" => items[((shotIndex % items.Count) + items.Count) % items.Count],
            _ => items[(int)(StableHash(sessionId) % (uint)items.Count)]
        };
    }

    // Zelf uitgeschreven FNV-1a. String.GetHashCode is sinds .NET Core 3.x seed-gerandomiseerd:
    // een willekeurige achtergrond die met elke start kantelt, heet een bug, geen instelling.
    private static uint StableHash(string s)
    {
        var hash = 2166136261u;
        // Hashes UTF-16 code units, not bytes.
        foreach (var ch in s) { hash ^= ch; hash *= 16777619u; }
        return hash;
    }

    public static readonly IReadOnlySet<string> SupportedModes =
        new HashSet<string>(StringComparer.Ordinal) { "photo", "gif", "boomerang", "slomo", "testimonial" };
}
