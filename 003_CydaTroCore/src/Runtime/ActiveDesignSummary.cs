namespace CydaTro.Core.Runtime;

/// <summary>
/// Het ontwerp dat de gast daadwerkelijk draait, uit de laatst toegepaste config.
/// </summary>
public sealed record ActiveDesignInput(
    string? DesiredVersion, string? ApplyStatus, DateTimeOffset? StoredUtc,
    string? ConfigFingerprint, string? GuestSha256,
    string? ThemeName, string? ThemeId,
    int? PackageVersion, string? PackageFingerprint,
    string? ScreenId, string? ScreenName, string? Orientation, string? ScreenBackground,
    string? TemplateId, string? TemplateName, int? TemplateVersion,
    int TemplateWidth, int TemplateHeight, int TemplateSlots, string? TemplateBackground);

/// <summary>
/// File access comes in through fileExists, so these helpers read no disk themselves.
/// </summary>
public static class ActiveDesignSummary
{
    /// <summary>
    /// Een background-bron: http://…/https://… is een online adres (niet lokaal controleerbaar), data: geldt als
    /// aanwezig, anders is het een bestandspad dat kán ontbreken.
    /// </summary>
    public static AssetState Classify(string? source, Func<string, bool> fileExists)
    {
        // A blank source is None, not LocalMissing, so AnyMissing does not flag a design without a
        // background.
        if (string.IsNullOrWhiteSpace(source)) return AssetState.None;
        if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return AssetState.RemoteUnchecked;
        // Inline data counts as present without a lookup; ThumbnailPath still returns null for it.
        if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return AssetState.LocalPresent;
        // "file:///C:/…" is een lokaal bron-URI-formaat: pak om naar het echte pad vóór de exists-check.
        var p = source.StartsWith("file:///", StringComparison.OrdinalIgnoreCase)
            ? new Uri(source).LocalPath : source;
        // Any other string, including a relative path, goes to fileExists unchanged.
        return fileExists(p) ? AssetState.LocalPresent : AssetState.LocalMissing;
    }

    /// <summary>
    /// Het thumbnail-pad dat hier lokaal getoond kan worden, of null als de bron niet lokaal aanwezig is of een data:-bron is.
    /// </summary>
    public static string? ThumbnailPath(string? source, Func<string, bool> fileExists)
        => Classify(source, fileExists) is AssetState.LocalPresent && !(source ?? "").StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            ? ((source ?? "").StartsWith("file:///", StringComparison.OrdinalIgnoreCase) ? new Uri(source!).LocalPath : source)!
            : null;

    /// <summary>
    /// The default arm also covers None.
    /// </summary>
    public static string AssetText(AssetState s) => s switch
    {
        AssetState.LocalPresent => "lokaal aanwezig",
        AssetState.LocalMissing => "LOKAAL ASSET ONTBREEKT",
        AssetState.RemoteUnchecked => "online adres (niet lokaal gecontroleerd)",
        _ => "geen achtergrondafbeelding",
    };

    /// <summary>De regels van de sectie: thema, startscherm, fotostrip, ontwerppakket en config in gebruik.</summary>
    public static IReadOnlyList<string> Lines(ActiveDesignInput i, Func<string, bool> fileExists)
        => new List<string>
        {
            i.ThemeName is null && i.ThemeId is null
                ? "Thema/stijlpakket: niet meegestuurd door Beheer"
                : $"Thema/stijlpakket: {i.ThemeName ?? "(naamloos)"} · id {i.ThemeId ?? "–"}",
            $"Startscherm: {Or(i.ScreenName)} · id {Or(i.ScreenId)} · {Or(i.Orientation)} · achtergrond {AssetText(Classify(i.ScreenBackground, fileExists))}",
            i.TemplateId is not null
                ? $"Fotostrip: {Or(i.TemplateName)} · id {i.TemplateId} · versie {i.TemplateVersion?.ToString() ?? "–"} · {i.TemplateWidth}x{i.TemplateHeight} px · {i.TemplateSlots} fotovak(ken) · achtergrond {AssetText(Classify(i.TemplateBackground, fileExists))}"
                : "Fotostrip: GEEN fotostrip in de toegepaste config",
            $"Ontwerppakket: versie {i.PackageVersion?.ToString() ?? "–"} · fingerprint {Short(i.PackageFingerprint)}",
            $"Config in gebruik: {Or(i.DesiredVersion)} ({Or(i.ApplyStatus)}) · opgeslagen {i.StoredUtc?.ToLocalTime().ToString("dd-MM HH:mm") ?? "–"} · config {Short(i.ConfigFingerprint)} · gast {Short(i.GuestSha256)}",
        };

    /// <summary>Probleem-marker: een achtergrond die lokaal verwacht wordt maar ontbreekt.</summary>
    public static bool AnyMissing(ActiveDesignInput i, Func<string, bool> fileExists)
        => Classify(i.ScreenBackground, fileExists) == AssetState.LocalMissing
           || Classify(i.TemplateBackground, fileExists) == AssetState.LocalMissing;

    /// <summary>
    /// Whitespace-only values print as "–", the same as null.
    /// </summary>
    private static string Or(string? v) => string.IsNullOrWhiteSpace(v) ? "–" : v;
    /// <summary>
    /// Hashes and fingerprints are cut to their first 12 characters, so a 64-character SHA-256 hex
    /// shows as 12; values of 12 or fewer stay whole, and null or whitespace shows "–".
    /// </summary>
    private static string Short(string? v) => string.IsNullOrWhiteSpace(v) ? "–" : (v.Length > 12 ? v[..12] : v);
}
