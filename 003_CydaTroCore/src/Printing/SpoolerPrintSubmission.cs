/*
 * Records for reading and submitting print-spooler jobs, plus a SHA-256 helper for payloads. The
 * SpoolerJobRead factories fix which fields go with each kind: Found keeps the given status, while
 * NotFound and Unreadable use Win32JobStatus.None. Only Unreadable carries a fault, and it always
 * leaves PrinterOffline false.
 */
namespace CydaTro.Core.Printing;

public sealed record SpoolerJobRead(
    SpoolerJobReadKind Kind,
    Win32JobStatus Status,
    PrintFault? Fault,
    bool PrinterOffline = false)
{
    public static SpoolerJobRead Found(Win32JobStatus status, bool printerOffline = false)
        => new(SpoolerJobReadKind.Found, status, null, printerOffline);

    public static SpoolerJobRead NotFound(bool printerOffline = false)
        => new(SpoolerJobReadKind.NotFound, Win32JobStatus.None, null, printerOffline);

    public static SpoolerJobRead Unreadable(PrintFault fault)
        => new(SpoolerJobReadKind.Unreadable, Win32JobStatus.None, fault);
}

public sealed record SpoolerSubmitResult(
    SpoolerSubmitOutcome Outcome,
    int? JobId,
    PrintFault? Fault,
    string? Message
);

public sealed record PrintSubmission(
    string RequestId,
    string Printer,
    string PayloadSha256,
    string JobName,
    PrintKind Kind,
    object Payload 
);

public sealed class PrintJobRecordException(string message) : Exception(message);

public static class PrintPayloadHash
{
    /// <summary>
    /// Convert.ToHexString gives uppercase hex, so it is lowered here. The result is always 64
    /// lowercase hex characters, 32 bytes at two each.
    /// </summary>
    public static string Of(ReadOnlySpan<byte> bytes)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// The text is encoded as UTF-8 first, so it hashes the same as passing its UTF-8 bytes to the
    /// span overload.
    /// </summary>
    public static string Of(string text)
        => Of(System.Text.Encoding.UTF8.GetBytes(text));
}
