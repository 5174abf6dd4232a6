/*
 * Immutable records describe a stored capture and an AI record. The AI record links to a capture
 * by index and source hash, with capture id and round optional.
 */
namespace CydaTro.Infrastructure.Storage;

public sealed record NativeCapture(
    string CaptureId,
    int Slot,
    int Round,
    string Path,
    string CapturedAt,
    string Replaces,
    string Sha256,
    long? Bytes)
{
}

public sealed record NativeAiRecord(
    int CaptureIndex,
    string StyleId,
    string SourceSha256,
    string JobId,
    string State,
    string Reason,
    string ResultPath,
    string ResultSha256,
    string CaptureId = "",
    int CaptureRound = 0)
{
}
