namespace CydaTro.Core.Printing;

/// <summary>
/// Which finishing the prepared image itself carries — determined while the
/// image is made, not decided later. A prerendered job carries correction and
/// is already duplicated, so the driver must apply neither (and the record must
/// not say otherwise).
/// </summary>
public sealed record PrerenderedFinishing(bool ColorCorrected, bool Duplicated);

/// <summary>
/// What finishing was prepared and will therefore be applied for one Windows
/// spooler job. The record must never infer a feature merely because a shop
/// setting names it.
/// </summary>
public sealed record AppliedFinishing(
    bool DriverCut,
    bool ColorCorrection,
    string ColorCorrectionSource,
    bool DoubleStrip,
    string DoubleStripSource,
    string CutSource = "none");

/// <summary>
/// The Windows driver is the only print path: cutting follows the driver's
/// own settings (DEVMODE) or the driver paper the operator selected.
/// </summary>
public static class WindowsDriverRoute
{
    /// <summary>
    /// The finishing actually applied to this prepared image. Cutting is left to
    /// the driver; correction/duplication only when the image was PRE-RENDERED
    /// with them — otherwise they are RECORDED as requested but NOT applied
    /// (the driver never corrects or duplicates for this image).
    /// </summary>
    public static (ResolvedPrintSettings Settings, AppliedFinishing Applied) Limit(
        ResolvedPrintSettings resolved, PrerenderedFinishing? prerendered)
    {
        // This is a copy, so notes added here never change resolved.Adjustments.
        var notes = resolved.Adjustments.ToList();
        // Snijden wordt via de gekozen Windows-drivervel aangevraagd
        // (resolved.CutPaperName -> Media); zonder gekozen vel bepaalt de
        // driverinstelling het snijden en krijgt de operator een melding.
        if (resolved.Cut && resolved.CutPaperName is null)
            notes.Add("Snijden niet door TORRINIA aan de driver doorgegeven (geen vendor-DEVMODE-implementatie); de driverinstelling bepaalt het snijden.");

        // Kleurcorrectie geldt alleen als de afbeelding vooraf gecorrigeerd is;
        // de driver past het per bestand niet toe.
        var colorCorrection = resolved.ColorCorrection && (prerendered?.ColorCorrected ?? false);
        // The note appears only when correction was requested. A null prerendered counts as not
        // corrected.
        if (resolved.ColorCorrection && !colorCorrection)
            notes.Add("Kleurcorrectie niet toegepast: alleen het gastscherm past die vooraf toe.");

        // DriverCut is always false because this route never sets cutting in the driver itself.
        var applied = new AppliedFinishing(
            DriverCut: false,
            ColorCorrection: colorCorrection,
            ColorCorrectionSource: colorCorrection ? "prerendered" : "off",
            DoubleStrip: resolved.DoubleStrip || prerendered?.Duplicated == true,
            DoubleStripSource: prerendered?.Duplicated == true ? "prerendered"
                : resolved.DoubleStrip ? "torrinia_layout_if_single_strip" : "off",
            // A selected driver paper requests the cut; it is not confirmed.
            CutSource: resolved.CutPaperName is null ? "none" : "driver_paper_selected_unconfirmed");

        // Cut is cleared because the driver's own setting or the selected sheet decides cutting.
        // DoubleStrip is cleared when the image is already duplicated, so it is not duplicated
        // again. Example: with DoubleStrip requested and Duplicated true, Applied.DoubleStrip is
        // true with source "prerendered", and Settings.DoubleStrip is false.
        return (resolved with
        {
            Cut = false,
            ColorCorrection = colorCorrection,
            DoubleStrip = resolved.DoubleStrip && prerendered?.Duplicated != true,
            Adjustments = notes
        }, applied);
    }
}

/// <summary>
/// Quality of the bitmap as it is SUBMITTED, by whether it will be printed.
/// A print image exists to be physically real: it is lossy once (the JPEG
/// after the ICC render) and lossy here the least — a stricter rule whenever
/// a Windows spooler job will carry it.
/// </summary>
public static class PrintSourceQuality
{
    /// <summary>
    /// JPEG quality for a source bitmap. With print dispatch ACTIVE the one
    /// write is the operator's: full quality. Without it the bitmap is a
    /// guest preview and keeps the configured default, clamped to 0.5–1
    /// (0.97 when the configured value is not a finite number).
    /// </summary>
    public static double JpegQuality(bool printActive, double configured) =>
        printActive ? 1d : Math.Clamp(double.IsFinite(configured) ? configured : 0.97d, 0.5d, 1d);
}

/// <summary>
/// Live outcome of the Windows spooler submission for this printer —
/// per session only, observed from our own events, never inferred from the
/// printer name.
/// </summary>
public sealed record PrintFault(string Source, int Code, string Message, DateTimeOffset AtUtc);
