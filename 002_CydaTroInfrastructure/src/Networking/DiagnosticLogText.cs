namespace CydaTro.Infrastructure.Networking;

/// <summary>A short, secret-free category of an error for log lines (never the message, which may hold tokens).</summary>
public static class DiagnosticLogText
{
    public static string Category(Exception error) => error switch
    {
        DeviceApiException api => $"http_{api.StatusCode}",
        TimeoutException or TaskCanceledException => "timeout",
        HttpRequestException => "network",
        IOException => "io",
        UnauthorizedAccessException => "access_denied",
        _ => error.GetType().Name,
    };
}
