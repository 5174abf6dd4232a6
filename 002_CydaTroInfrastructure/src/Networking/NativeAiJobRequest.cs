namespace CydaTro.Infrastructure.Networking;

/// <summary>The fields the native AI provider path needs to submit a
/// capture as a job.</summary>
public sealed record NativeAiJobRequest(
    string SessionId,
    string CreditId,
    int CaptureIndex,
    string SourceSha256,
    string StyleId,
    byte[] Source,
    string? CaptureUploadKey = null,
    string? CaptureId = null,
    int CaptureRound = 0);
