namespace CydaTro.Core.Printing;

/// <summary>
/// De instellingen die één print daadwerkelijk gebruikt, na afvangen tegen wat
/// de printer en driver bieden. <see cref="Adjustments"/> is het eerlijke
/// relaas over wat is aangepast en waarom, zodat de operator achteraf weet
/// wat er is gebeurd.
/// </summary>
public sealed record ResolvedPrintSettings(
    PhotoPrinterProfile Profile,
    PhotoMediaSize? Media,
    int Copies,
    bool Cut,
    bool ColorCorrection,
    bool DoubleStrip,
    IReadOnlyList<string> Adjustments,
    string? CutPaperName = null);

public static class PrintSettingsResolver
{
    /// <summary>
    /// Whether a media label means "don't touch the driver's saved default" —
    /// such jobs must not carry a forced MediaSize (which would also compete
    /// with the DEVMODE in the job stream).
    /// </summary>
    public static bool UsesDriverDefault(string? mediaLabel) =>
        string.IsNullOrWhiteSpace(mediaLabel)
        || mediaLabel.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)
        || mediaLabel.Trim().Equals("default", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every value that differs from the request gets a note. The result is still returned when a
    /// note says nothing will print, so callers must read the notes or call CanPrint.
    /// </summary>
    public static ResolvedPrintSettings Resolve(
        PhotoPrinterProfile profile,
        PrintRequestSettings requested,
        IReadOnlyList<string>? driverMediaLabels = null)
    {
        var notes = new List<string>();

        var copies = PhotoPrinterProfiles.ClampCopies(profile, requested.Copies);
        if (copies != requested.Copies)
            notes.Add($"Aantal afdrukken aangepast naar {copies} (maximum van {profile.Model}).");

        var cut = requested.Cut;
        string? cutPaper = null;
        // A chosen cut sheet takes priority over the media label. Media is skipped below and later
        // set to this sheet's name. Cut stays on here even when the profile reports no cut
        // support.
        if (cut && !string.IsNullOrWhiteSpace(requested.CutPaperName))
        {
            // De operator koos zélf een snijvel uit de drivervel-lijst
            // (bv. Canon CP1500 "10.2 x 15.2cm/Cut"). Geen valse
            // "gesneden bevestigd"-claim.
            var name = requested.CutPaperName.Trim();
            cutPaper = name;
            // Both sides are trimmed and compared without case, so " 10.2 x 15.2cm/Cut" still
            // matches the driver entry "10.2 x 15.2cm/Cut".
            if (driverMediaLabels is not null
                && driverMediaLabels.Any(l => string.Equals(l?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                notes.Add($"Snijden via drivervel '{name}' (door operator gekozen); fysieke snede niet bevestigd.");
            else
                notes.Add($"Gekozen snijvel '{name}' staat niet in de driver; er wordt niet geprint.");
        }
        else if (cut && !profile.SupportsCut)
        {
            cut = false;
            notes.Add("Snijden uitgezet: deze printer of driver biedt het niet aan.");
        }

        var colorCorrection = requested.ColorCorrection;
        if (colorCorrection && !profile.SupportsColorCorrection)
        {
            colorCorrection = false;
            notes.Add("Kleurcorrectie uitgezet: niet beschikbaar op deze printer.");
        }

        PhotoMediaSize? media = null;
        // Empty/none/default = "let the driver use its saved default" (the
        // shop printer's own default paper, e.g. a single 4x6 sheet): leave
        // Media null so PrintTicketBuilder emits NO PageMediaSize and the
        // driver's DEVMODE applies unchanged. Forcing a MediaSize both sent
        // Windows to the wrong paper and competed with the DEVMODE inside
        // one job stream ("file does not print at all").
        var useDriverDefaultMedia = UsesDriverDefault(requested.MediaLabel);
        // Only runs when no cut sheet was chosen and the label names a real size. Otherwise media
        // stays null at this point.
        if (cutPaper is null && !useDriverDefaultMedia)
        {
            media = PhotoPrinterProfiles.MediaFor(profile, requested.MediaLabel);

            // 10x15 cm is the metric name of the 4x6 inch sheet, so it falls back to the profile's
            // 4x6 entry.
            if (media is null && requested.MediaLabel.Trim().Equals("10x15", StringComparison.OrdinalIgnoreCase))
                media = PhotoPrinterProfiles.MediaFor(profile, PhotoPrinterProfiles.Size4x6.Label);

            var driverKnowsSize = driverMediaLabels is not null
                                  && driverMediaLabels.Any(label =>
                                      string.Equals(label, requested.MediaLabel, StringComparison.OrdinalIgnoreCase));

            if (media is null && driverKnowsSize)
            {
                // A width and height of 0 mark a size known only by its driver name. The
                // double-strip check below treats 0x0 as able to hold two strips.
                media = new PhotoMediaSize(requested.MediaLabel.Trim(), 0, 0);
                notes.Add("Formaat komt van de Windows-driver; afmetingen niet uit ons profiel.");
            }
            else if (media is null)
            {
                // Never replace an explicit shop setting with a silently
                // guessed paper. The editor normally resolves this catalogue
                // before the user can choose; if it somehow did not, leave the
                // request visibly unadmitted rather than forcing 4x6.
                media = new PhotoMediaSize(requested.MediaLabel.Trim(), 0, 0);
                notes.Add($"Formaat '{requested.MediaLabel}' is hier niet bekend; zonder dit vel in de driver wordt niet geprint.");
            }
        }

        var doubleStrip = requested.DoubleStrip;
        if (cutPaper is not null)
        {
            // Geen sourceclip-layout: het geselecteerde drivervel is het papier.
            media = new PhotoMediaSize(cutPaper, 0, 0);
        }
        else if (doubleStrip)
        {
            var stripInDriver = profile.MediaSizes.Contains(PhotoPrinterProfiles.DoubleStrip)
                                || driverMediaLabels is not null
                                   && driverMediaLabels.Any(label => label.Contains("5x15", StringComparison.OrdinalIgnoreCase));
            // A 0x0 size comes from the driver: its dimensions are not in our profile.
            var canPlaceTwoStripsOnOneSheet = media is { WidthHundredthsInch: 400, HeightHundredthsInch: 600 }
                                                  or { WidthHundredthsInch: 0, HeightHundredthsInch: 0 }
                                              || media is null && profile.MediaSizes.Contains(PhotoPrinterProfiles.Size4x6);

            // Double strip is dropped only when there is neither strip paper nor a sheet that can
            // hold two strips.
            if (!stripInDriver && !canPlaceTwoStripsOnOneSheet)
            {
                doubleStrip = false;
                notes.Add("Dubbele strip uitgezet: dit formaat zit niet in de driver van deze printer.");
            }
            else if (stripInDriver)
            {
                // Media that is already set is kept; only a job without media gets the profile's
                // strip paper.
                media ??= PhotoPrinterProfiles.DoubleStrip;
            }
            else if (canPlaceTwoStripsOnOneSheet)
            {
                // Two portrait strips side by side on one 4x6 sheet —
                // no 5x15 paper needed.
                media ??= PhotoPrinterProfiles.Size4x6;
                notes.Add("Twee strips naast elkaar op één 10x15-vel; deze printer snijdt niet zelf door.");
            }
        }

        // This only adds a note and still returns the settings. Sending is blocked through
        // CanPrint, not here.
        if (profile.Support == PhotoPrinterSupport.DiscoveredNotInstalled)
            notes.Add("Er is geen werkende Windows-wachtrij; installeer eerst de driver.");

        return new ResolvedPrintSettings(profile, media, copies, cut, colorCorrection, doubleStrip, notes, cutPaper);
    }

    /// <summary>
    /// Whether anything can be sent to this printer right now.
    /// </summary>
    public static bool CanPrint(PhotoPrinterProfile profile) =>
        profile.Support != PhotoPrinterSupport.DiscoveredNotInstalled;
}
