namespace CydaTro.Core.Sessions;

/// <summary>
/// Which of the assigned capture modes ("photo", "gif", "boomerang", "slomo", "testimonial") the
/// native guest flow can start with the camera and video readiness it has now.
/// </summary>
public static class NativeCaptureModes
{
    public const string Photo = "photo";

    /// <summary>Modes recorded as frames from a motion-capable camera.</summary>
    public static readonly IReadOnlySet<string> Motion = new HashSet<string>(StringComparer.Ordinal) { "gif", "boomerang", "slomo" };

    /// <summary>The assigned modes (known ones, in order, once each) and those that can start.</summary>
    public sealed record Decision(IReadOnlyList<string> Assigned, IReadOnlyList<string> StartableModes, string? Refusal)
    {
        public bool Startable => StartableModes.Count > 0;

        /// <summary>The mode to start when the guest made no valid choice.</summary>
        public string Single => StartableModes.Count > 0 ? StartableModes[0] : Assigned.Count > 0 ? Assigned[0] : Photo;

        public bool IsStartable(string? mode) => mode is not null && StartableModes.Contains(mode);
    }

    /// <summary>
    /// Modes are matched case-insensitively; unknown ones are dropped. Motion modes need a motion
    /// camera and the video message needs a ready recorder. The refusal (staff text) is set only
    /// when no assigned mode can start.
    /// </summary>
    public static Decision For(IReadOnlyList<string>? assignedModes, bool motionCamera, bool testimonialReady)
    {
        var assigned = (assignedModes ?? [])
            .Select(m => m?.Trim().ToLowerInvariant())
            .Where(m => m is Photo or TestimonialPolicy.Mode || (m is not null && Motion.Contains(m)))
            .Select(m => m!)
            .Distinct()
            .ToList();
        var startable = assigned.Where(m => m == Photo
                                            || (m == TestimonialPolicy.Mode ? testimonialReady : motionCamera))
            .ToList();
        string? refusal = null;
        if (assigned.Count == 0) refusal = "Geen opnamemodus ingesteld";
        else if (startable.Count == 0)
            refusal = assigned.Any(Motion.Contains) ? "Bewegende opname vereist een geschikte camera" : "Videoboodschap niet gereed";
        return new Decision(assigned, startable, refusal);
    }
}

/// <summary>What each capture mode produces: animations and video messages are not printed as strips.</summary>
public static class MotionOutputPolicy
{
    /// <summary>Motion modes and the video message; their capture is kept in a motion plan.</summary>
    public static bool IsAnimated(string? mode)
        => mode is not null && (NativeCaptureModes.Motion.Contains(mode) || mode == TestimonialPolicy.Mode);

    /// <summary>Only photo sessions are composed into the template strip; others get a poster.</summary>
    public static bool RendersTemplateStrip(string? mode) => !IsAnimated(mode);

    /// <summary>Only photo sessions print, as in the web version.</summary>
    public static bool PrintsGuestStrip(string? mode) => !IsAnimated(mode);
}
