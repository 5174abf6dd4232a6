namespace CydaTro.Watchdog;

/// <summary>Facts about the running watchdog build.</summary>
internal static class WatchdogRuntime
{
    /// <summary>
    /// The assembly version (e.g. "1.4.2.0"), numeric so that the update policy can compare it
    /// with an order's version.
    /// </summary>
    public static string Version { get; } =
        typeof(WatchdogRuntime).Assembly.GetName().Version?.ToString() ?? "0.0.0";
}
