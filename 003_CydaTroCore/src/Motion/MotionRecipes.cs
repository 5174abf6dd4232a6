namespace CydaTro.Core.Motion;

/// <param name="Frames">Captured frame count.</param>
/// <param name="IntervalMs">Capture cadence.</param>
/// <param name="PlaybackDelayMs">Delay to encode. Slomo derives it from the
/// measured camera rate.</param>
public sealed record MotionRecipe(int Frames, double IntervalMs, int PlaybackDelayMs, bool PingPong);

public sealed class MotionRecipeException : Exception
{
    public MotionRecipeException(string code) : base(code) => Code = code;
    public string Code { get; }
}

/// <summary>
/// Device-free recipe derivation for motion output.
/// Slomo never guesses a frame rate: without a measured rate of at least
/// <see cref="SlomoMinFps"/> it fails closed (slomo_requires_measured_fps).
/// </summary>
public static class MotionRecipes
{
    public const double SlomoMinFps = 50;

    public static MotionRecipe For(string mode, double motionSeconds, double slomoFactor, double? measuredCameraFps)
    {
        // Requests under one second are lengthened to one second.
        var seconds = Math.Max(1, motionSeconds);
        switch (mode)
        {
            case "boomerang":
                // Boomerang: 12 fps capture, up to 30 frames (2.5 s), played at 70 ms and
                // ping-ponged.
                return new MotionRecipe(
                    (int)Math.Min(30, Math.Round(seconds * 12, MidpointRounding.AwayFromZero)),
                    1000d / 12, 70, true);
            case "slomo":
                // A missing rate or one under 50 fps is refused, never defaulted.
                if (measuredCameraFps is not { } fps || fps < SlomoMinFps)
                    throw new MotionRecipeException("slomo_requires_measured_fps");
                var interval = 1000d / fps;
                // 60 fps, 3 s: min(3,2)*60 = 120 frames, capped at 96, every 16.67 ms; factor 4
                // gives a 67 ms delay. Factors below 1 count as 1.
                return new MotionRecipe(
                    (int)Math.Min(96, Math.Round(Math.Min(seconds, 2) * fps, MidpointRounding.AwayFromZero)),
                    interval,
                    (int)Math.Max(20, Math.Round(interval * Math.Max(1, slomoFactor), MidpointRounding.AwayFromZero)),
                    false);
            default:
                // Default: 10 fps, up to 40 frames, played at capture speed.
                return new MotionRecipe(
                    (int)Math.Min(40, Math.Round(seconds * 10, MidpointRounding.AwayFromZero)),
                    100, 100, false);
        }
    }

    /// <summary>Recomputes slomo's encoded delay from the measured capture rate;
    /// otherwise returns the recipe unchanged.</summary>
    public static MotionRecipe Playback(MotionRecipe recipe, double? capturedFps, double slomoFactor, bool slomo)
        => slomo && capturedFps is > 0
            ? recipe with
            {
                PlaybackDelayMs = (int)Math.Max(20, Math.Round(
                    1000d / capturedFps.Value * Math.Max(1, slomoFactor), MidpointRounding.AwayFromZero)),
            }
            : recipe;

    /// <summary>Explicit ping-pong: play back without repeating either endpoint.</summary>
    public static IReadOnlyList<int> Order(int frameCount, bool pingPong)
    {
        var order = Enumerable.Range(0, Math.Max(0, frameCount)).ToList();
        if (!pingPong || frameCount < 3) return order;
        // Five frames play 0,1,2,3,4,3,2,1, then loop to 0.
        order.AddRange(Enumerable.Range(1, frameCount - 2).Reverse());
        return order;
    }

    /// <summary>Total-span rate over the distinct, sorted timestamps.</summary>
    public static double? MeasuredFps(IReadOnlyList<TimeSpan> timestamps)
    {
        // Repeated timestamps count once. 0, 20, 40, 60 ms gives 3 / 0.06 s = 50 fps.
        var ordered = timestamps.Distinct().OrderBy(t => t).ToList();
        if (ordered.Count < 2) return null;
        var span = (ordered[^1] - ordered[0]).TotalSeconds;
        return span > 0 ? (ordered.Count - 1) / span : null;
    }
}
