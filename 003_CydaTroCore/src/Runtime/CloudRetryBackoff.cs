namespace CydaTro.Core.Runtime;

/// <summary>Wait before the next try of a cloud call that failed <c>attempts</c> times in a row.</summary>
public static class CloudRetryBackoff
{
    /// <summary>30 s doubled per attempt, capped at 15 minutes: 0 → 30 s, 1 → 60 s, 3 → 240 s, 5+ → 900 s.</summary>
    public static TimeSpan Next(int attempts)
        => TimeSpan.FromSeconds(Math.Min(900, 30 * Math.Pow(2, Math.Clamp(attempts, 0, 10))));
}
