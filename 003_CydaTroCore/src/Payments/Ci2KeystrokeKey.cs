namespace CydaTro.Core.Payments;

using System.Globalization;

/// <summary>Exact validation of the CI2 LCD-counter import key (cash intent
/// ci2:ci2ks:UTC:BASE:TOTAL). CASH is LCD money: the key must be one of the
/// explicitly observed outputs A-Z, 0-9 or F1-F24, and adoption requires a
/// real WPF key whose settled original value matches that exact key (a Dead
/// key arrives as Key.System plus SystemKey, never as claimed).</summary>
public static class Ci2KeystrokeKey
{
    /// <summary>Single letters A-Z, digits 0-9 and F1-F24 only.</summary>
    public static bool IsAllowedKey(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        if (name.Length == 1)
        {
            // Lowercase and non-ASCII letters are rejected.
            return char.IsAsciiLetterUpper(name[0]) || name[0] is >= '0' and <= '9';
        }
        // "F0", "F25", "F+1" and "Fx" fail; so does any other multi-character name not starting
        // with 'F'.
        return name[0] == 'F' && int.TryParse(name.AsSpan(1), NumberStyles.None,
            CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 24;
    }

    /// <summary>Exact equality with the configured key: "7" must not count
    /// for "77" and F1 not for F13. Digit keys normalize a WPF D-prefix
    /// (Key.D7 = main row) and a NumPad prefix (NumPad7), both counting for "7",
    /// deliberately without a wider or culture-aware comparison.</summary>
    public static bool Matches(string configured, string wpfKeyName)
    {
        // A configured "D7" or "NumPad7" fails here, so only the bare digit form can match.
        if (!IsAllowedKey(configured))
        {
            return false;
        }
        var name = wpfKeyName;
        // Only "D" plus one digit is stripped; the letter key "D" has length 1 and stays as is.
        if (name is { Length: 2 } && name[0] == 'D' && char.IsDigit(name[1]))
        {
            name = name[1..];
        }
        else if (name.StartsWith("NumPad", StringComparison.Ordinal) && name.Length == 7
            && char.IsDigit(name[6]))
        {
            name = name[6..];
        }
        // Ordinal and case-sensitive.
        return string.Equals(name, configured, StringComparison.Ordinal);
    }

    /// <summary>The key actually processed for e.SystemKey (Key.System): name
    /// it and require the settled result to equal it.</summary>
    public static string EffectiveWpfName(string key, string systemKey) => key == "System" ? systemKey : key;

    /// <summary>Idempotency key for one observed keystroke (sequence increases
    /// per distinct intent in a process).</summary>
    public static string KeyFor(long sequence) =>
        string.Create(CultureInfo.InvariantCulture, $"ci2kk:{sequence}");
}
