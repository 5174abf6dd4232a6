using System.Text.RegularExpressions;
using CydaTro.Core.Sync;

namespace CydaTro.Core.Printing;

public sealed record LocalSessionRecord(
    string SessionId,
    DateTimeOffset AtUtc,
    string? EventOrTemplate,
    string? UploadStatus,
    string? PrintStatus,
    string? FinalStripPath);

public sealed record ReprintEligibility(bool Eligible, string? DisabledReason)
{
    /// <summary>
    /// These are shared instances. Records compare by value, so a result can be checked with ==
    /// against them. The reason text is shown to operators as is.
    /// </summary>
    public static readonly ReprintEligibility NoFinalStrip =
        new(false, "Geen opgeslagen stripbestand voor deze sessie.");

    public static readonly ReprintEligibility FileMissing =
        new(false, "Stripbestand niet meer aanwezig op schijf.");

    public static readonly ReprintEligibility Ok = new(true, null);
}

public sealed record ReprintListItem(
    LocalSessionRecord Session,
    string ShortId,
    ReprintEligibility Eligibility);

// Which strips can be reprinted from the booth, and an auditable request id.
//
//  - Source list = local session records (SessionId, AtUtc, EventOrTemplate,
//    UploadStatus, PrintStatus, FinalStripPath).
//  - Eligibility is a tiny, deterministic local rule: a stored strip path must
//    be present and, when a file check is supplied, the file must exist.
//  - Request id is its own id space: operator reprint ids are suffixed with
//    `:reprint:` plus a random GUID.
//  - Bounded: 25 most recent.
public static class ReprintCenter
{
    /// <summary>
    /// Counted after blank and test sessions are dropped, so up to 25 real sessions are listed.
    /// </summary>
    public const int MaxEntries = 25;

    // One entry per session, newest first, bounded to MaxEntries. Ties (same
    // AtUtc) order by SessionId for a stable list the operator can read back.
    public static IReadOnlyList<ReprintListItem> BuildList(
        IEnumerable<LocalSessionRecord> sessions,
        Func<string, bool>? fileExists = null)
    {
        // Eligibility, and so fileExists, runs only for rows kept by Take, which means at most
        // MaxEntries calls per build. A null sessions sequence throws from Where.
        return sessions
            // Drop only unusable rows: a null record or a blank SessionId has
            // no id to key a reprint request on.
            .Where(s => s != null && !string.IsNullOrWhiteSpace(s.SessionId))
            // Test sessions are never reprintable.
            .Where(s => !MediaHandoffRules.IsTestSession(s.SessionId))
            .OrderByDescending(s => s.AtUtc)
            .ThenBy(s => s.SessionId, StringComparer.Ordinal)
            .Take(MaxEntries)
            .Select(s => new ReprintListItem(
                Session: s,
                ShortId: ShortId(s.SessionId),
                Eligibility: Eligibility(s, fileExists)))
            .ToList();
    }

    // Display-only one-liner for the UI list. Internal statuses are English
    // keywords for the machine; operators see Dutch.
    public static string StatusLine(ReprintListItem item)
    {
        var s = item.Session;
        return "Print: " + Status(s.PrintStatus) + " · Upload: " + Status(s.UploadStatus)
            + (item.Eligibility.Eligible ? "" : " · " + item.Eligibility.DisabledReason);
    }

    private static string Status(string? raw)
    {
        // Whitespace-only counts as empty. Unknown statuses show in this trimmed lowercase form.
        var v = (raw ?? "").Trim().ToLowerInvariant();
        return v switch
        {
            "" => "–",
            "printed" or "submitted" or "completed" => "verstuurd",
            "failed" or "rejected" or "error" => "MISLUKT",
            "pending" or "queued" => "wacht",
            "synced" or "uploaded" or "done" => "klaar",
            "local" => "alleen lokaal",
            _ => v
        };
    }

    /// <summary>
    /// This is a plain prefix and is not unique: "abcdef123456" gives "abcdef12", and ids sharing
    /// those eight characters look alike. Ids of eight or fewer characters, and null, come back
    /// unchanged.
    /// </summary>
    public static string ShortId(string sessionId)
        => string.IsNullOrEmpty(sessionId) || sessionId.Length <= 8
            ? sessionId
            : sessionId.Substring(0, 8);

    public static ReprintEligibility Eligibility(
        LocalSessionRecord session, Func<string, bool>? fileExists = null)
    {
        // Checked first, so fileExists never receives a blank path.
        if (string.IsNullOrWhiteSpace(session.FinalStripPath))
        {
            return ReprintEligibility.NoFinalStrip;
        }
        // Without a file check, any non-blank path counts as reprintable.
        if (fileExists != null && !fileExists(session.FinalStripPath))
        {
            return ReprintEligibility.FileMissing;
        }
        return ReprintEligibility.Ok;
    }

    // Its own id space. Begins with the session id and ends with
    // `:reprint:` plus a 32-digit GUID.
    public static string NewReprintRequestId(string sessionId)
        => NewReprintRequestId(sessionId, Guid.NewGuid());

    public static string NewReprintRequestId(string sessionId, Guid uniqueId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new ArgumentException("sessionId is verplicht.", nameof(sessionId));
        }
        // Format "n" gives 32 lowercase hex digits without hyphens, which the suffix pattern below
        // matches.
        return $"{sessionId}:reprint:{uniqueId:n}";
    }

    /// <summary>
    /// Anchored at the end only, so any prefix passes. Uppercase hex is also accepted, although ids
    /// are generated lowercase.
    /// </summary>
    private static readonly Regex ReprintIdPattern = new(
        @":reprint:[0-9a-fA-F]{32}$", RegexOptions.Compiled);

    public static bool IsReprintRequestId(string? requestId)
        => requestId is not null && ReprintIdPattern.IsMatch(requestId);

    // One greppable line per request: timestamp, session, request id, how many
    // strips, outcome, and the reason when one is given.
    public static string AuditLine(
        string sessionId, string requestId, int copies, DateTimeOffset atUtc,
        string outcome, string? reason)
    {
        var core = $"{atUtc:O} herprint sessie={sessionId} requestId={requestId} strips={copies} uitkomst={outcome}";
        // A blank reason drops the reden= field. Reason comes last so its spaces don't split the
        // earlier fields.
        return string.IsNullOrWhiteSpace(reason) ? core : core + " reden=" + reason;
    }
}
