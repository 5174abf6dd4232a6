using System.Collections.Generic;
using System.Linq;

namespace CydaTro.Core.Screens;

/// <summary>
/// The whole guest look for a session: the default welcome design, optional
/// per-role variants keyed by role, and the countdown's appearance, together
/// with the assets it references (<see cref="RequiredAssets"/>).
/// </summary>
public sealed record GuestDesignSet(
    WelcomeDesign Welcome,
    IReadOnlyDictionary<string, WelcomeDesign> Roles,
    CountdownLook Countdown)
{
    /// <summary>
    /// Returns null when the role has no variant of its own, rather than falling back to the
    /// welcome design. Whether role names match by case depends on the dictionary's comparer.
    /// </summary>
    public WelcomeDesign? Role(string role) => Roles.TryGetValue(role, out var d) ? d : null;

    /// <summary>Every asset the bundle must carry, each exactly once.</summary>
    public IEnumerable<string> RequiredAssets =>
        (Welcome?.RequiredAssets ?? Enumerable.Empty<string>())
            .Concat(Roles.Values.SelectMany(role => role.RequiredAssets))
            .Concat(Countdown.BackgroundImage is { Length: > 0 } front ? new[] { front } : System.Array.Empty<string>())
            .Distinct(System.StringComparer.Ordinal);
}
