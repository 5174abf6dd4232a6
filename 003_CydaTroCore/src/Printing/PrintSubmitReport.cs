namespace CydaTro.Core.Printing;

/// <summary>
/// The outcome of one print request: State is "submitted", "rejected", "conflict" or
/// "uncertain". Persisted tells whether the submitted job id is durably in the ledger.
/// </summary>
public sealed record PrintSubmitReport(
    string RequestId,
    string State,
    int? JobId,
    string? Printer,
    string? JobName,
    string? Reason,
    PrintFault? Fault = null,
    bool Duplicate = false,
    bool Persisted = false)
{
    /// <summary>Only a submitted spooler job counts as ok; uncertain does not.</summary>
    public bool Ok => State == "submitted";
}
