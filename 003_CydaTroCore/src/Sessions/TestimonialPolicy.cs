namespace CydaTro.Core.Sessions;

/// <summary>
/// Testimonial video policy: the configured duration clamps to 5–60 s (default 12),
/// retake is allowed unless an explicit setting says otherwise (absent remains allowed), and
/// the free-space requirement follows from the duration.
/// </summary>
public static class TestimonialPolicy
{
    /// <summary>The collage/product name; operator settings still use `testimonial` elsewhere.</summary>
    public const string Mode = "testimonial";
    public const int DefaultSeconds = 12;
    public const int MinSeconds = 5;
    public const int MaxSeconds = 60;
    /// <summary>
    /// RequiredFreeBytes multiplies in long, so it cannot overflow int. For example, 12 s is
    /// 13,200,000 + 209,715,200 = 222,915,200 bytes, and 60 s is 275,715,200 bytes.
    /// </summary>
    public const long BytesPerSecondEstimate = 1_100_000;
    /// <summary>
    /// 200 MiB = 209,715,200 bytes.
    /// </summary>
    public const long DiskMarginBytes = 200L * 1024 * 1024;

    /// <summary>Configured seconds clamped to 5–60 seconds; unset or non-finite → 12/default.</summary>
    public static int Seconds(double? configured) =>
        configured is { } value && double.IsFinite(value)
            ? Math.Clamp((int)Math.Round(value), MinSeconds, MaxSeconds)
            : DefaultSeconds;

    /// <summary>Retake default allowed; `false` disables it, absent enables it.</summary>
    public static bool RetakeAllowed(bool? configured) => configured ?? true;

    /// <summary>Estimated recording size for the given duration plus a fixed disk margin.</summary>
    public static long RequiredFreeBytes(int seconds) =>
        seconds * BytesPerSecondEstimate + DiskMarginBytes;

    /// <summary>Refusal reason for the operator: the spiegelreflexcamera rule is
    /// explicit, missing stream camera and missing microphone are distinct findings, and
    /// unknown or too little free space refuses.</summary>
    public static string? Refusal(
        bool streamCamera,
        bool dslrOwnsCamera,
        bool microphoneReady,
        bool encoderReady,
        long? freeBytes,
        int seconds)
    {
        // This check runs first, so the DSLR reason is reported even when other checks would also
        // fail.
        if (dslrOwnsCamera) return "Videoboodschap kan niet met de spiegelreflexcamera; kies een andere opnamevorm";
        if (!streamCamera) return "Videoboodschap: camera levert geen live videobeeld";
        if (!microphoneReady) return "Videoboodschap: geen werkende microfoon gevonden";
        if (!encoderReady) return "Videoboodschap: Windows kan hier geen MP4 (H.264/AAC) maken";
        // An unknown free space (null) refuses, the same as too little.
        return freeBytes is { } actual && actual >= RequiredFreeBytes(seconds)
            ? null
            : "Videoboodschap: te weinig vrije schijfruimte";
    }
}
