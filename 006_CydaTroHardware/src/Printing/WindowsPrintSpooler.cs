/*
 * Adapts WindowsPhotoPrinter to IPrintSpooler. Submit stamps the submission's printer (and, for
 * photos, its job name) onto the payload, runs the matching synchronous print call, and folds the
 * returned status into a SpoolerSubmitOutcome; ReadJob defers to WindowsSpoolerJobReader.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Runtime.Versioning;
using CydaTro.Core.Printing;

namespace CydaTro.Hardware.Printing;

[SupportedOSPlatform("windows")]
public sealed class WindowsPrintSpooler(WindowsPhotoPrinter printer) : IPrintSpooler
{
    public SpoolerSubmitResult Submit(
        PrintSubmission submission,
        Action<int> onJobStarted,
        CancellationToken cancellationToken)
    {
        // For test pages the job name is passed as a separate argument instead of being set on the
        // request. Any other payload type throws ArgumentException.
        var result = submission.Payload switch
        {
            PhotoPrintRequest photo => printer.PrintPhotoSync(
                photo with { PrinterName = submission.Printer, JobName = submission.JobName },
                onJobStarted,
                cancellationToken),
            TestPrintRequest test => printer.PrintTestPageSync(
                test with { PrinterName = submission.Printer },
                submission.JobName,
                onJobStarted,
                cancellationToken),
            _ => throw new ArgumentException("unsupported_payload")
        };
        // Only an unambiguous result is mapped: "submitted" needs a positive job id, and "failed"
        // needs no id. Anything else, such as "failed" with job 5 or "submitted" without an id, is
        // Unknown.
        var outcome = result.Status switch
        {
            "submitted" when result.JobId is > 0 => SpoolerSubmitOutcome.Submitted,
            "failed" when result.JobId is null => SpoolerSubmitOutcome.NotSubmitted,
            _ => SpoolerSubmitOutcome.Unknown
        };
        return new(outcome, result.JobId, result.Fault, result.Message);
    }

    public SpoolerJobRead ReadJob(string printer, int jobId) => WindowsSpoolerJobReader.Read(printer, jobId);
}
