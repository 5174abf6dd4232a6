namespace CydaTro.Core.Runtime;

/// <summary>
/// Technical per-booth service-menu code.
///
/// This deliberately does not call it a PIN. The padlock has always been a technical
/// service-menu lock; a numeric, booth-specific value is far safer than a fixed code.
/// </summary>
public sealed record ServicePinVerifier(
    string Algo,
    int Iterations,
    string Salt,
    string Hash)
{
    /// <summary>
    /// The comparison is ordinal and exact, so a differently cased algorithm name makes the
    /// verifier unusable.
    /// </summary>
    public const string ExpectedAlgo = "pbkdf2-sha256";
    /// <summary>
    /// A verifier stored with 99,999 iterations is refused outright rather than computed.
    /// </summary>
    public const int MinIterations = 100_000;

    /// <summary>True only for the exact verifier the host can compute.</summary>
    public bool IsUsable =>
        string.Equals(Algo, ExpectedAlgo, StringComparison.Ordinal) &&
        Iterations >= MinIterations &&
        !string.IsNullOrWhiteSpace(Salt) &&
        !string.IsNullOrWhiteSpace(Hash);
}

/// <summary>The machine-local count of failed attempts and the lockout deadline.</summary>
public sealed record ServicePinAttemptState(int FailedAttempts, DateTimeOffset? LockedUntil)
{
    /// <summary>
    /// Zero failures and no lockout deadline.
    /// </summary>
    public static readonly ServicePinAttemptState Fresh = new(0, null);
}

/// <summary>One transition of the pure service-code gate.</summary>
public sealed record ServicePinOutcome(
    ServicePinResult Result,
    ServicePinAttemptState Next,
    int AttemptsLeft,
    TimeSpan RetryAfter,
    string? Reason)
{
    /// <summary>
    /// Cause is init-only and outside the positional constructor, so it stays null unless it is set
    /// with an initializer. It still takes part in record equality.
    /// </summary>
    public string? Cause { get; init; }
}

/// <summary>How the last refresh of the service-code verifier ended.</summary>
public sealed record ServicePinRefresh(string Kind, string? Detail)
{
    public static readonly ServicePinRefresh Fresh = new("fresh", null);
    /// <summary>
    /// These Kind strings must match the cases in NotConfiguredCause. Any other Kind, including
    /// "fresh", yields "verifier_missing".
    /// </summary>
    public static readonly ServicePinRefresh ServerNotSet = new("not_set", null);

    /// <summary>
    /// Failed("timeout") yields the cause "verifier_unavailable:timeout". CauseText matches it by
    /// that prefix, and a null detail becomes "unknown".
    /// </summary>
    public static ServicePinRefresh Failed(string detail) => new("failed", detail);

    /// <summary>
    /// The failure cause string for a not-configured verifier, composed from the TYPED
    /// refresh case.
    /// </summary>
    public static string NotConfiguredCause(ServicePinRefresh refresh)
        => refresh.Kind switch
        {
            "not_set" => "not_set",
            "failed" => "verifier_unavailable:" + (refresh.Detail ?? "unknown"),
            _ => "verifier_missing",
        };

    /// <summary>
    /// Operator-facing wording for a '<c>not_configured</c>' gate refusal.
    /// </summary>
    /// <remarks>
    /// One map for both the dialog and the lock page, so the two cannot diverge.
    /// </remarks>
    public static string CauseText(string? cause) => cause switch
    {
        "not_set" => "Er is nog geen servicecode ingesteld voor deze booth.",
        "not_linked" => "Deze booth is niet gekoppeld; servicecode niet beschikbaar.",
        _ when cause is not null && cause.StartsWith("verifier_unavailable:", StringComparison.Ordinal)
            => "Servicecode kon niet van de server worden opgehaald; er is nog geen lokale kopie.",
        _ => "Servicecode op deze computer is onbruikbaar en kon niet worden ververst.",
    };
}
