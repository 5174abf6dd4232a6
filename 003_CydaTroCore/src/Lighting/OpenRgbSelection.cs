namespace CydaTro.Core.Lighting;

/// <summary>
/// Kiest welk OpenRGB-apparaat CydaTro bedient. Bij voorkeur wordt de identiteitssleutel
/// (<see cref="OpenRgbControllerIdentity.Key"/>) gebruikt; alleen zonder opgeslagen sleutel blijft
/// de lijstpositie als terugvaloptie bestaan.
/// <para>
/// <see cref="OpenRgbSelectionError.None"/> = het gevraagde apparaat is gevonden. <see cref="OpenRgbSelectionError.NotFound"/> = een sleutel
/// was aanwezig, maar deze is niet meer in de lijst — <b>niet</b> terugvallen op een positionele index.
/// <see cref="OpenRgbSelectionError.Ambiguous"/> betekent dat meerdere apparaten dezelfde sleutel hebben en er dus niet veilig wordt gekozen.
/// </para>
/// </summary>
public static class OpenRgbSelection
{
    /// <summary>
    /// Kiest het apparaat waarmee gewerkt wordt: bij voorkeur de <paramref name="key"/> van de
    /// gebruikersconfiguratie; zonder opgeslagen sleutel de oude positionele
    /// <paramref name="legacyIndex"/> als terugval.
    /// </summary>
    public static (OpenRgbControllerInfo? Device, OpenRgbSelectionError Error) Select(
        IReadOnlyList<OpenRgbControllerInfo> all, string? key, int legacyIndex)
    {
        // A null or empty key both count as no stored key.
        if (!string.IsNullOrEmpty(key))
        {
            // All matches are collected, so a duplicate key is reported as Ambiguous instead of
            // taking the first.
            var unique = all.Where(c => c.Identity.Key == key).ToList();
            return unique.Count switch
            {
                0 => (null, OpenRgbSelectionError.NotFound),
                1 => (unique[0], OpenRgbSelectionError.None),
                _ => (null, OpenRgbSelectionError.Ambiguous)
            };
        }
        // Reached only without a key; a key that is not found never falls back to the index.
        if (legacyIndex < 0 || legacyIndex >= all.Count)
            return (null, OpenRgbSelectionError.IndexOutOfRange);
        // The result depends on the order of the list from the service.
        return (all[legacyIndex], OpenRgbSelectionError.None);
    }
}
