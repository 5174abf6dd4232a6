namespace CydaTro.Core.Printing;

/// <summary>Submits print jobs to a spooler and reads them back.</summary>
public interface IPrintSpooler
{
    /// <summary>Submits one job; <paramref name="onJobStarted"/> gets the spooler job id as soon
    /// as the job exists.</summary>
    SpoolerSubmitResult Submit(PrintSubmission submission, Action<int> onJobStarted, CancellationToken cancellationToken);

    SpoolerJobRead ReadJob(string printer, int jobId);
}

/// <summary>Reads a printer's remaining media through one vendor channel.</summary>
public interface IPrinterMediaReader
{
    /// <summary>Stable channel id the reader's results must name.</summary>
    string Source { get; }

    /// <summary>True only for a production-integrated vendor channel.</summary>
    bool Integrated { get; }

    PrinterMediaReading Read(string queue, string driver, string? port, DateTimeOffset now, CancellationToken ct);
}

/// <summary>Probes which bidirectional status keys a printer offers.</summary>
public interface IBidiCapabilityProbe
{
    BidiProbeResult Probe(string printerName);
}
