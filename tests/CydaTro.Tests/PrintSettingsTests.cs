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
        Assert.Equal((10, true, true, PhotoPrinterProfiles.Size4x6), (settings.Copies, settings.Cut, settings.DoubleStrip, settings.Media));
        Assert.Single(settings.Adjustments);

        var model = PrinterModelCatalog.Match("DNP DS620", "DNP DS620 Driver");
        string[] papers = ["(6x4)", "(6x8)"];
        Assert.Equal(CutCapabilityResolver.ReasonSettingUnconfirmed, CutCapabilityResolver.Resolve(model, papers, "split", true, null, false).BlockReason);
        Assert.Equal(CutRoute.ManualDriverCut, CutCapabilityResolver.Resolve(model, papers, "split", true, null, true).Route);
    }

    [Fact]
    public void Unknown_printers_missing_cut_paper_and_unsupported_options_never_claim_a_cut()
    {
        var model = PrinterModelCatalog.Match("DNP DS620", null);
        Assert.Equal(CutCapabilityResolver.ReasonCutPaperMissing, CutCapabilityResolver.Resolve(model, ["(6x4)"], "split", false, "2x6 cut", true).BlockReason);
        Assert.Equal(CutCapabilityResolver.ReasonUnknownPrinter, CutCapabilityResolver.Resolve(null, ["A4"], "split", false, null, true).BlockReason);
        Assert.Equal(CutRoute.None, CutCapabilityResolver.Resolve(null, [], "off", false, "missing", false).Route);

        var selphy = PrintSettingsResolver.Resolve(PhotoPrinterProfiles.Identify("Canon SELPHY CP1500"),
            new PrintRequestSettings { MediaLabel = "A3", Cut = true, Copies = 0 });
        Assert.Equal((false, 1, "A3", 0), (selphy.Cut, selphy.Copies, selphy.Media!.Label, selphy.Media.WidthHundredthsInch));
        Assert.Null(PrintSettingsResolver.Resolve(selphy.Profile, new PrintRequestSettings { MediaLabel = "default" }).Media);
        Assert.False(PrintSettingsResolver.CanPrint(PhotoPrinterProfiles.Identify("DNP DS620", null, queueInstalled: false)));
    }
}
