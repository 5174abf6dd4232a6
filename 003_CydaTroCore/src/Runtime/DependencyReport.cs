/*
 * Carries the matrix result and round-trips it through JSON using web defaults, which write
 * camelCase names and read them case-insensitively. The property initializers make the report
 * blocked by default, with no items, so a deserialized report that omits the flags or items stays
 * blocked and fails PaymentBlockReason.
 */
using System.Text.Json;

namespace CydaTro.Core.Runtime;

/// <summary>
/// Rapport van de dependency-matrix. Zonder expliciete waarden is alles geblokkeerd.
/// </summary>
public sealed record DependencyReport
{
    public const int CurrentContract = 1;

    public int Contract { get; init; } = CurrentContract;
    public DateTimeOffset AtUtc { get; init; }
    public string Source { get; init; } = "unknown";
    public IReadOnlyList<DependencyItem> Items { get; init; } = Array.Empty<DependencyItem>();
    public bool ShellBlocked { get; init; } = true;
    public bool PaidPrintingBlocked { get; init; } = true;
    public bool PaymentReleaseBlocked { get; init; } = true;
    public IReadOnlyList<string> Blocks { get; init; } = Array.Empty<string>();

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Returns null for blank input or malformed JSON, so callers treat an unreadable report the
    /// same as a missing one.
    /// </summary>
    public static DependencyReport? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<DependencyReport>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
