using System.Text.RegularExpressions;

namespace CydaTro.Core.Runtime;

/// Security-sensitive hardware evidence rules. Kept client-independent so
/// malformed tester input cannot corrupt release authority and the predicate
/// is proven without the non-test Windows client.
public static class HardwareTestEvidence
{
    /// <summary>
    /// This needs two to four dot-separated digit groups. "1", "v1.2" and "1.2-beta" fail here
    /// before parsing.
    /// </summary>
    private static readonly Regex Semver = new(@"^\d+(\.\d+){1,3}$", RegexOptions.CultureInvariant);

    /// Returns canonical text only for an actual release version. A blank field
    /// may mean the installer tray did not expose any version status yet; any
    /// other non-empty shape is operator-controlled malformed text.
    public static string? SoftwareVersionOrNull(string? raw)
    {
        var s = (raw ?? string.Empty).Trim();
        if (!Semver.IsMatch(s)) return null;
        // Version.TryParse also fails on groups too large for int, such as "99999999999.1". The
        // 0.0 and 0.0.0 values are treated as placeholders, not releases.
        return Version.TryParse(s, out var version)
            && version != new Version(0, 0, 0)
            && version != new Version(0, 0)
                ? s : null;
    }

    /// <summary>
    /// Either camera proof is enough, but a ready printer is always required.
    /// </summary>
    public static bool Passed(bool dslrTested, bool freshCameraProof, bool printerReady)
        => (dslrTested || freshCameraProof) && printerReady;
}
