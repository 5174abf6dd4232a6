using System.Net;

namespace CydaTro.Core.Runtime;

/// Pure guest-remote rules, independently proven without the GUI process.
public static class NativeRemotePolicy
{
    public static bool Allowed(
        bool native, bool idle, bool busy, bool menu, bool blocked, bool visible)
        => native && idle && !busy && !menu && !blocked && visible;

    /// The shared-worker 120 s command/release ceiling plus skew/scheduling.
    public static bool LeaseValid(DateTimeOffset ends, DateTimeOffset now)
        => ends > now && ends <= now.AddSeconds(301);

    /// <summary>
    /// A frame from an older generation is stale whatever its time. Otherwise the timestamp may be
    /// up to 1 s ahead and must be less than 2 s old.
    /// </summary>
    public static bool FrameFresh(DateTimeOffset at, DateTimeOffset now, long generation, long current)
        => generation == current && at <= now.AddSeconds(1) && at > now.AddSeconds(-2);

    /// A missing status and 429 are deliberate transport-only backoff; other 4xx remain active errors.
    public static bool RetryableTransport(HttpStatusCode? status)
        => status is null or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)status.Value >= 500;

    public static bool CommandAllowed(string command)
        => command is "reload" or "to-idle" or "refresh-diagnostics" or "open-service" or "open-quickassist";

    /// Bounded, reset on a live frame: 2, 4, 8, 16, then sustained 30.
    public static TimeSpan RetryDelay(int failures)
        => TimeSpan.FromSeconds(failures switch { <= 1 => 2, 2 => 4, 3 => 8, 4 => 16, _ => 30 });
}
