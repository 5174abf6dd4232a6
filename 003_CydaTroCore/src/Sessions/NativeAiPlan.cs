namespace CydaTro.Core.Sessions;

/// <summary>How many photos of a session get an AI style, what goes on the strip, and the guest's notice.</summary>
public static class NativeAiPlan
{
    /// <summary>At most the configured number per session, never more than there are photos.</summary>
    public static int Count(int originals, int maxPhotosPerSession) => Math.Clamp(maxPhotosPerSession, 0, Math.Max(0, originals));

    /// <summary>
    /// With strip use "ai" each photo that has an AI result is replaced by it; "original" (or any
    /// other value) keeps the photos as taken.
    /// </summary>
    public static IReadOnlyList<string> StripInputs(IReadOnlyList<string> inputs, IReadOnlyDictionary<int, string> aiResults,
        string? stripUse)
        => string.Equals(stripUse, "ai", StringComparison.OrdinalIgnoreCase)
            ? inputs.Select((input, index) => aiResults.TryGetValue(index, out var ai) ? ai : input).ToList()
            : inputs.ToList();

    /// <summary>The guest's text for an AI job outcome; the photo itself is always kept.</summary>
    public static string Notice(string? reason) => reason switch
    {
        "ready" or "succeeded" => "Je AI-foto is klaar.",
        "daily_limit" => "Het maximum aantal AI-foto's voor vandaag is bereikt. Je gewone foto's blijven bewaard.",
        "session_limit" => "Het maximum aantal AI-foto's voor deze sessie is bereikt. Je gewone foto's blijven bewaard.",
        "offline" => "Geen internet voor de AI-foto. Je gewone foto's blijven bewaard.",
        "timeout" or "pending" => "De AI-foto duurt langer dan verwacht. Je gewone foto's blijven bewaard.",
        "session_registration_required" or "result_reconciliation_required"
            => "De AI-foto wordt nog gecontroleerd. Je gewone foto's blijven bewaard.",
        _ => "De AI-foto is niet gelukt. Je gewone foto's blijven bewaard.",
    };
}
