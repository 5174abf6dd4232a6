namespace CydaTro.Core.Printing;

/// <summary>Durable per-request print state. The request id is the duplicate guard.</summary>
public sealed record PrintRequestEntry(
    string RequestId,
    PrintRequestState State,
    string? JobName,
    int? JobId,
    string Printer,
    string? Error,
    DateTimeOffset UpdatedUtc,
    string? PayloadSha256 = null,
    string? Kind = null,
    PrintFault? Fault = null);
