namespace CydaTro.Core.Printing;

/// <summary>Never attempts a vendor transport; reports the model's vendor interface as
/// unavailable with a fixed reason.</summary>
public sealed class UnavailableVendorReader : IPrinterMediaReader
{
    /// <summary>
    /// Parameters run modelId, reason, source. Default passes reason and source by name so the two
    /// strings cannot be swapped.
    /// </summary>
    public UnavailableVendorReader(string modelId, string reason, string source)
    {
        ModelId = modelId; Source = source; Reason = reason;
    }

    public string ModelId { get; }
    public string Source { get; }
    /// <summary>
    /// False routes this reader through the coordinator's synchronous path, outside the single-read
    /// slot and timeout.
    /// </summary>
    public bool Integrated => false;
    public string Reason { get; }

    /// <summary>
    /// Ignores the token and never returns Read, so Accept passes its result through with only
    /// identity rewritten.
    /// </summary>
    public PrinterMediaReading Read(
        string queue, string driver, string? port, DateTimeOffset now, CancellationToken ct) =>
        new()
        {
            Queue = queue, Driver = driver, Port = port, ModelId = ModelId,
            State = PrinterMediaState.VendorInterfaceUnavailable,
            Source = Source, ReadAtUtc = now, Reason = Reason,
        };
}

/// <summary>The default reader per supported model; none of them is integrated yet.</summary>
public static class PrinterMediaReaders
{
    /// <summary>
    /// Describe matches these exact strings to choose localized text; changing one makes Describe
    /// show the raw code instead.
    /// </summary>
    public const string HiTiReason = "hiti_sdk_not_obtained";
    public const string DnpReason = "dnp_status_api_not_obtained";
    public const string CitizenReason = "citizen_photo_sdk_not_obtained";

    /// <summary>
    /// Keys must equal each model's catalog Id, since the coordinator looks readers up by the
    /// matched model's Id. Both DNP models share one reason and source, as do both Citizen models.
    /// </summary>
    public static IReadOnlyDictionary<string, IPrinterMediaReader> Default { get; } =
        new Dictionary<string, IPrinterMediaReader>
        {
            [PrinterModelCatalog.HiTiP525L.Id] = new UnavailableVendorReader(
                PrinterModelCatalog.HiTiP525L.Id, reason: HiTiReason, source: "vendor:hiti:not_integrated"),
            [PrinterModelCatalog.DnpDs620.Id] = new UnavailableVendorReader(
                PrinterModelCatalog.DnpDs620.Id, reason: DnpReason, source: "vendor:dnp:not_integrated"),
            [PrinterModelCatalog.DnpDsRx1Hs.Id] = new UnavailableVendorReader(
                PrinterModelCatalog.DnpDsRx1Hs.Id, reason: DnpReason, source: "vendor:dnp:not_integrated"),
            [PrinterModelCatalog.CitizenCx02.Id] = new UnavailableVendorReader(
                PrinterModelCatalog.CitizenCx02.Id, reason: CitizenReason, source: "vendor:citizen:not_integrated"),
            [PrinterModelCatalog.CitizenCy02.Id] = new UnavailableVendorReader(
                PrinterModelCatalog.CitizenCy02.Id, reason: CitizenReason, source: "vendor:citizen:not_integrated"),
        };
}
