namespace CydaTro.Core.Lighting;

/// <summary>
/// Test/troubleshooting actions for the light controller.
/// </summary>
public static class LightServiceTest
{
    /// <summary>
    /// action: "probe" (provider test), "flash" (a flash outside capture),
    /// "idle" (restore).
    /// </summary>
    public static async Task<LightResult> RunAsync(LightingController controller, string action, Func<long> nextSequence)
    {
        try
        {
            // Every action runs with CancellationToken.None. nextSequence is called only for
            // "flash".
            return action switch
            {
                "probe" => await controller.ProbeAsync(CancellationToken.None),
                "flash" => await controller.FlashAsync(
                    nextSequence(), 0, CancellationToken.None, enforceDeadline: false),
                "idle" => await controller.ApplyCueAsync(LightCue.Idle, CancellationToken.None),
                _ => new LightResult(false, "Onbekende test.", TimeSpan.Zero),
            };
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Vendor error strings may carry USB locators (VID/PID/
            // serials); the diagnostic is the type name only.
            return new LightResult(false, e.GetType().Name, TimeSpan.Zero);
        }
    }
}
