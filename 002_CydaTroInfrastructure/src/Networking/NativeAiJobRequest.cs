namespace CydaTro.Infrastructure.Networking;

/// <summary>The fields the native AI provider path needs to submit a
/// capture as a job. Source is optional and is sent as base64 in source_b64, or as JSON
/// null when absent.</summary>
public sealed record NativeAiJobRequest(
    string SessionId,
    string CreditId,
    int CaptureIndex,
    string SourceSha256,
    string StyleId,
    byte[]? Source,
    string? CaptureUploadKey = null,
    string? CaptureId = null,
    int CaptureRound = 0);
