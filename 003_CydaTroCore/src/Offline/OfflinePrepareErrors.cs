/*
 * Turns failures from preparing offline content into short codes, and decides whether preparation
 * must run again.
 */
namespace CydaTro.Core.Offline;

public static class OfflinePrepareErrors
{
    /// <summary>
    /// Arms are tried in order, so the specific cases come first. For example, an
    /// HttpRequestException with status 404 gives "http_404", and a Win32 code of 39 or 112 in an
    /// IOException's low 16 bits gives "disk_full" before plain "storage_io". A message becomes the
    /// code only if it has 1–79 allowed characters.
    /// </summary>
    public static string Classify(Exception error) => error switch
    {
        TaskCanceledException or TimeoutException => "timeout",
        HttpRequestException { StatusCode: { } status } => $"http_{(int)status}",
        HttpRequestException => "network_unreachable",
        IOException io when (io.HResult & 0xffff) is 39 or 112 => "disk_full",
        UnauthorizedAccessException => "storage_access_denied",
        IOException => "storage_io",
        System.Text.Json.JsonException => "invalid_response",
        InvalidDataException { Message: var message } when message is { Length: > 0 and < 80 }
            && message.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or ':' or '_') => message,
        _ => error.GetType().Name
    };

    /// <summary>
    /// Work is skipped only when the call is not manual, the bundle is startable, and the ready
    /// fingerprint equals a non-empty current one. A null ready fingerprint always forces a run.
    /// </summary>
    public static bool NeedsPrepare(bool manual, string? readyFingerprint, string currentFingerprint, bool startable)
        => manual || !startable || string.IsNullOrEmpty(currentFingerprint)
           || !string.Equals(readyFingerprint, currentFingerprint, StringComparison.Ordinal);
}
