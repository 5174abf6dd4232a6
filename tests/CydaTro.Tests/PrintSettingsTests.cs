/*
 * Checks how a print request for a DNP DS620 is resolved against its profile and when cutting is
 * allowed. Also checks that a raw queue status flagged as paused is reported as needing attention.
 */
using CydaTro.Core.Printing;

namespace CydaTro.Tests;

public sealed class PrintSettingsTests
{
    [Fact]
    public void A_ds620_strip_job_is_clamped_to_the_profile_and_cuts_once_the_driver_setting_is_confirmed()
    {
        var profile = PhotoPrinterProfiles.Identify("DNP DS620", "DNP DS620 Driver");
        var settings = PrintSettingsResolver.Resolve(profile,
            new PrintRequestSettings { MediaLabel = PhotoPrinterProfiles.Size4x6.Label, Copies = 12, Cut = true, DoubleStrip = true });
        // Twelve copies are clamped to ten, while cut, double strip and 4x6 media pass through;
        // one adjustment is reported.
        Assert.Equal((10, true, true, PhotoPrinterProfiles.Size4x6), (settings.Copies, settings.Cut, settings.DoubleStrip, settings.Media));
        Assert.Single(settings.Adjustments);

        var model = PrinterModelCatalog.Match("DNP DS620", "DNP DS620 Driver");
        string[] papers = ["(6x4)", "(6x8)"];
        // The last argument alone switches between blocking as unconfirmed and the manual driver
        // cut route. With only 6x4 paper, cut paper is missing, and a null model means unknown
        // printer.
        Assert.Equal(CutCapabilityResolver.ReasonSettingUnconfirmed, CutCapabilityResolver.Resolve(model, papers, "split", true, null, false).BlockReason);
        Assert.Equal(CutRoute.ManualDriverCut, CutCapabilityResolver.Resolve(model, papers, "split", true, null, true).Route);
        Assert.Equal(CutCapabilityResolver.ReasonCutPaperMissing, CutCapabilityResolver.Resolve(model, ["(6x4)"], "split", false, "2x6 cut", true).BlockReason);
        Assert.Equal(CutCapabilityResolver.ReasonUnknownPrinter, CutCapabilityResolver.Resolve(null, ["A4"], "split", false, null, true).BlockReason);
    }

    [Fact]
    public void A_paused_queue_is_not_shown_to_the_operator_as_ready()
    {
        var paused = PrinterStatusFlags.FromRaw("DS620", 0x00000001, false, 0, null, null, DateTimeOffset.UtcNow);
        Assert.Equal("attention", paused.State);
        Assert.DoesNotContain("gereed", PrinterStatusFlags.OperatorText(paused, paused.ReadAtUtc));
    }
}
