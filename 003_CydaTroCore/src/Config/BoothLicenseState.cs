using System.Text.Json.Serialization;

namespace CydaTro.Core.Config;

// Booth-side mirror of the license state.
public sealed record BoothLicenseState(
    [property: JsonPropertyName("applies")] bool Applies,
    [property: JsonPropertyName("guest_allowed")] bool GuestAllowed,
    [property: JsonPropertyName("block")] string? Block,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("checked_at")] DateTimeOffset CheckedAt);

public readonly record struct BoothLicenseDecision(bool Allowed, string? Message);

// Guest use is blocked when the license disallows it. The offline grace makes a
// stale mirror fail closed rather than run on an old answer indefinitely.
public static class BoothLicensePolicy
{
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(14);

    public const string RenewMessage = "Verbind de booth met internet om de licentie te verlengen.";

    /// <summary>
    /// No mirror, or a licence that does not apply, allows guests. The grace check only runs for an
    /// applying licence that allows guests.
    /// </summary>
    public static BoothLicenseDecision Evaluate(BoothLicenseState? state, DateTimeOffset now)
    {
        if (state is null || !state.Applies)
        {
            return new BoothLicenseDecision(true, null);
        }

        if (!state.GuestAllowed)
        {
            return new BoothLicenseDecision(
                false,
                string.IsNullOrWhiteSpace(state.Message)
                    ? "Deze booth heeft geen geldige licentie. Controleer dit in Beheer."
                    : state.Message);
        }

        // The comparison is strict, so a mirror exactly 14 days old is still accepted. A CheckedAt
        // in the future gives a negative age and passes.
        if (now - state.CheckedAt > OfflineGrace)
        {
            return new BoothLicenseDecision(false, RenewMessage);
        }

        return new BoothLicenseDecision(true, null);
    }

    // Monotonic merge: an older observation never rolls the mirror back.
    public static BoothLicenseState Apply(BoothLicenseState? current, BoothLicenseState observed)
        => current is null || observed.CheckedAt >= current.CheckedAt ? observed : current;
}
