using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Core.Runtime;

/// <summary>
/// The remote A/V maintenance gate, brain side (HW_OVERVIEW §9.1/§9.5/§A7). Pure and
/// hermetic: the signed watchdog→app named-pipe verbs (<c>enter</c>/<c>release</c>, HMAC'd by
/// the caller with the same key material as the file triggers and verified OUTSIDE this package,
/// never here — this type owns the WIRE SHAPE and the deny decision, mirroring
/// PrintMode/TouchSelfTest which keep their contracts testable without a process or a pipe), the
/// burn app's polled decision surface and its file-form fallback shape. No process, no pipe, no
/// filesystem: the App's Form1 owns the NamedPipeServerStream, the runtime-bundle adapter owns
/// the paths, and the watchdog owns MoveWindow/SendMessage/BrowserFocusKeys.
///
/// Why a lease and not the print posture (HW_OVERVIEW §A7 finding 1): the remote video/audio
/// compaction intrinsically wants the kiosk window moved off-screen and the UIPI-blocked-then-
/// refreshing reading keys (F11/F5) pressed at the burn renderer — with no guest at stake. The
/// print posture's payment>session>print>activity minimization and print-finish watcher would
/// make a GREEN remote verb silently no-op or hang on default-OFF kiosks. So this is its own
/// lease slot: it serializes AGAINST every guest/tool slot (and the app refuses it on top of the
/// same facts for defense in depth), it expires by watchdog-enforced monotonic TTL with one
/// verified restore, and it is NEVER an auto-loop fallback — it fires exactly once per verified
/// admin request.
/// </summary>
public static class RemoteMaintenanceGate
{
    /// <summary>The burn app's named pipe for the window-action verbs (per-box pipe name: burn
    /// app identity, like the App fleet's existing pipe-server namespaces).</summary>
    public const string PipeName = "CydaTro.RemoteMaintenance.v1";

    /// <summary>The one purpose this lease serves — its sole caller is the verified remote
    /// spooler restart. The wire field stays for signed-flow compatibility with a
    /// watchdog that predates the rename.</summary>
    public const string PurposeSpoolerRestart = "spooler_restart";

    /// <summary>Largest request line the watchdog may send and the app accepts.</summary>
    public const int MaxLine = 1024;

    /// <summary>Hard ceiling on the requested hold, enforced on BOTH sides (the watchdog's
    /// monotonic deadline and the app's own lease expiry): the worst case of a crashed or
    /// hung remote action is a 120s over-fill of a kiosk that just shows the idle wallpaper,
    /// not an unbounded one requested by a skewed peer clock.</summary>
    public static readonly TimeSpan MaxTtl = TimeSpan.FromSeconds(120);

    /// <summary>Floor of the accepted request (a misread digit cannot park the kiosk for
    /// seconds).</summary>
    public static readonly TimeSpan MinTtl = TimeSpan.FromSeconds(10);

    /// <summary>A watchdog → app request. One line of UTF-8 JSON
    /// (<see cref="Serialize{T}"/> emits no line terminator;
    /// the pipe writer appends exactly one <c>\n</c>).</summary>
    public sealed record Request(
        [property: JsonPropertyName("op")] string Op,
        [property: JsonPropertyName("purpose")] string Purpose,
        [property: JsonPropertyName("command_id")] string CommandId,
        [property: JsonPropertyName("ttl_s")] int TtlSeconds);

    /// <summary>An app → watchdog reply. <see cref="Ok"/> means the web verb is in effect
    /// (<c>enter</c>: the listed Edge verb ran; <c>release</c>: restore verified). On
    /// <c>enter</c>ok the lease is owned by the held pipe connection — the watchdog tells the
    /// app to exit its hold (<c>{"op":"exit_hold"}\n</c>) at its verified restore, or the app
    /// self-expires at <see cref="TtlSeconds"/>, or the connection dropping (watchdog crash)
    /// releases it. <c>release</c> retires that same pipe lease and its DOM fullscreen grant
    /// in one authenticated step. <c>enter_no_web</c> means the A/V route failed and no slot
    /// was held. <see cref="TtlSeconds"/> on a grant is the app's authoritative maximum visual
    /// fill age, <c>MaxTtl - 5s</c>, so its fail-safe exit precedes the watchdog's monotonic
    /// command deadline. On a refusal it is 0 (retry later — no numeric retry policy is
    /// minted).</summary>
    public sealed record Reply(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("reason")] string Reason,
        [property: JsonPropertyName("lease")] string Lease,
        [property: JsonPropertyName("ttl_s")] int TtlSeconds);

    /// <summary>Serializes one newline-free JSON line. The caller writes
    /// <c>Serialize(reply) + "\n"</c> as UTF-8.</summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Parses and validates one signed command line AFTER the caller has verified its HMAC
    /// envelope. The purpose allow-list, the command id's presence, and the TTL clamp are this
    /// contract's half: an unknown purpose or op is NEVER coerced into a known one, and a
    /// requested TTL outside [<see cref="MinTtl"/>, <see cref="MaxTtl"/>] is clamped (a
    /// misread digit cannot park the kiosk for seconds, a skewed peer cannot request forever) —
    /// the clamp is THIS function's half of the TTL invariant, the other half being the
    /// watchdog's monotonic deadline.
    /// </summary>
    public static bool TryValidateEnter(
        string? line, out Request? request, out TimeSpan ttl, out string? reason)
    {
        // ttl stays zero on every false return. request stays null only until parsing succeeds, so
        // a refusal after that still carries the parsed record.
        request = null;
        ttl = default;
        // Length is checked before parsing, so an oversized line is refused without being
        // deserialized and an empty line never reaches the parser.
        if (line is null || line.Length == 0 || line.Length > MaxLine)
        {
            reason = "bad_request";
            return false;
        }

        // Malformed JSON throws JsonException and gets the same reason as a bad length, so the
        // reply does not tell the two apart.
        try
        {
            request = JsonSerializer.Deserialize<Request>(line);
        }
        catch (JsonException)
        {
            reason = "bad_request";
            return false;
        }

        // The JSON literal null deserializes to a null record and is refused here, as is any op
        // other than the exact, case-sensitive "enter".
        if (request is null || request.Op != "enter")
        {
            reason = "bad_op";
            return false;
        }

        // The allow-list, checked BEFORE any pipe state: this slot serves spooler restart and
        // nothing else — a recovery verb or print-finish posture asking for it is a foreign
        // peer and the request ends as a refusal reply, never a coerced success (§9.1).
        if (request.Purpose != PurposeSpoolerRestart)
        {
            // A missing purpose field leaves Purpose null, which also lands here.
            reason = "purpose_not_allowed";
            return false;
        }

        // IsNullOrWhiteSpace also covers a missing command_id. Ids over 80 characters are refused
        // rather than truncated.
        if (string.IsNullOrWhiteSpace(request.CommandId) || request.CommandId.Length > 80)
        {
            reason = "invalid_command";
            return false;
        }

        // A missing ttl_s deserializes to 0 and is lifted to the floor. So 0 becomes 10s, 45 stays
        // 45s and 600 becomes 120s. Negative values also land on the 10s floor.
        int clamped = Math.Clamp(
            request.TtlSeconds, (int)MinTtl.TotalSeconds, (int)MaxTtl.TotalSeconds);
        ttl = TimeSpan.FromSeconds(clamped);
        reason = null;
        return true;
    }

    /// <summary>
    /// The burn app's IMAGE IDENTITY rule for the window verbs (the image-swap threat the
    /// command-identity rule closes: a swapped <c>CydaTro.App.exe</c> would otherwise relay
    /// verified enter/release as its own acts): the process must be named
    /// <c>CydaTro.App.exe</c> AND run from a fixed machine install root —
    /// the watchdog's deploy dir or Program Files — matched at path-segment boundaries
    /// case-insensitively (a sibling folder naming the root as a prefix does not qualify). The
    /// caller (SendHandler) owns the path resolution and the verdict; this is the decision.
    /// </summary>
    public static bool IsTrustedAppPath(string? path, string watchdogDir, string programFiles)
    {
        // GetFileName returns null for a null path, so a null path fails here and the
        // null-forgiving use below only ever sees a non-null path.
        if (!string.Equals(
            Path.GetFileName(path), "CydaTro.App.exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Resolving to a full path folds ".." segments, so a path that climbs out of a root is
        // compared by where it actually points.
        string full = Path.GetFullPath(path!);
        static bool Under(string full, string root)
        {
            // A blank root is rejected before GetFullPath, so an unset deploy dir or Program Files
            // never qualifies anything.
            if (string.IsNullOrWhiteSpace(root))
            {
                return false;
            }

            // The root is trimmed and then given exactly one separator. For "C:\Kiosk" or
            // "C:\Kiosk\" the prefix is "C:\Kiosk\", so "C:\KioskOld\CydaTro.App.exe" does not
            // match. Case is ignored on both sides.
            return full.StartsWith(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }

        return Under(full, watchdogDir) || Under(full, programFiles);
    }

    /// <summary>
    /// The remote verbs' denial bank — same facts, stricter bar than the print posture's
    /// (<c>PrintMode.RestartReason</c>): those verbs MINIMIZE their way through payment
    /// and session to clear the print posture, while this verb must serialize AGAINST both
    /// (the two compactifications would fight over the one window and the one foreground key
    /// stream). Returns the first refusal reason, or null when the lease may be granted.
    /// </summary>
    public static string? AppBlockReason(AppFacts f)
    {
        // Checks run in order and the first hit is the reason, so a held lease reports
        // lease_already_held even while a guest session is also active.
        if (f.RemoteLeaseHeld) return "lease_already_held";
        if (f.GuestSessionActive) return "session_active";
        if (f.PaymentPending) return "payment_pending";
        // Any submission in flight blocks, and so does an active watcher with zero submissions.
        if (f.PrintSubmissionsInFlight > 0 || f.PrintWatcherActive) return "print_in_progress";
        if (f.NativeWorkBusy) return "native_work_busy";
        if (f.ToolMaintenance) return "maintenance_already_active";
        if (f.ServiceMenuOpen) return "service_menu_open";
        return null;
    }

    /// <summary>
    /// The burn app's polled view for the pipe handler and the spooler restart lease. Every
    /// bit is OBSERVED app state (the same guard facts the print posture reads), evaluated by
    /// <see cref="AppBlockReason"/>.
    /// </summary>
    public sealed record AppFacts(
        bool GuestSessionActive,
        bool PaymentPending,
        bool NativeWorkBusy,
        bool ToolMaintenance,
        bool ServiceMenuOpen,
        bool PrintWatcherActive,
        int PrintSubmissionsInFlight,
        bool RemoteLeaseHeld);
}
