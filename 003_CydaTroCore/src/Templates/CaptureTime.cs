namespace CydaTro.Core.Templates;

/// <summary>
/// Per-upload opname-identiteit.
/// </summary>
public sealed record CaptureTime(string CaptureId, string CapturedAt);
