/*
 * Holds the inputs and the outcome of a print: photo print settings with their defaults, a photo
 * print request, a test print request and the result returned for a submitted job.
 */
using CydaTro.Core.Printing;

namespace CydaTro.Hardware.Printing;

public sealed record PhotoPrintSettings
{
    public int Copies { get; init; } = 1;
    public bool Landscape { get; init; }
    public PhotoScaleMode ScaleMode { get; init; } = PhotoScaleMode.Fit;
    /// <summary>
    /// Margin in hundredths of an inch, so the default 10 is a tenth of an inch.
    /// </summary>
    public int MarginHundredthsInch { get; init; } = 10;
    public string? MediaName { get; init; }
    public bool RequireExactMediaName { get; init; }
    public bool DoubleStrip { get; init; }
    public bool? DriverCut { get; init; }
}

public sealed record PhotoPrintRequest
{
    /// <summary>
    /// Every request starts with default settings (one copy, fit scaling, margin 10) unless the
    /// initializer replaces them.
    /// </summary>
    public PhotoPrintRequest()
    {
        Settings = new PhotoPrintSettings();
    }

    public required string PrinterName { get; init; }
    public required string ImagePath { get; init; }
    public PhotoPrintSettings Settings { get; init; }
    public string? JobName { get; init; }
}

public sealed record TestPrintRequest
{
    public required string PrinterName { get; init; }
    public int Copies { get; init; } = 1;
    public bool Landscape { get; init; }
    public string? BoothVersion { get; init; }
}

public sealed record PrintResult(
    bool Success,
    string Status,
    string Message,
    string JobName,
    DateTimeOffset SubmittedAtUtc,
    int? JobId = null,
    PrintFault? Fault = null);
