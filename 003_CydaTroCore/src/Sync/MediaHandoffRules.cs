/*
 * Checks and names media items for the optional cloud handoff. ValidateSessionId and ValidateItem
 * return an error code string, or null when the input is accepted. ParseRole and
 * NormalizeShareCode return null for input they reject. Once an item passes, ItemKey, FileName,
 * UploadIndex, CloudRole and IsPrimary derive its storage key, file name and pairing labels from
 * the same role and index. All members are static and share no mutable state.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace CydaTro.Core.Sync;

// Pure decisions for the optional Cloud media handoff. It stays a leaf
// with no I/O, Windows APIs, or UI types; adapters elsewhere own reading
// the finished files.
public static class MediaHandoffRules
{
    /// <summary>
    /// Bounds the photo index in ValidateItem, so valid indexes run from 0 to 15.
    /// </summary>
    public const int MaxItemsPerSession = 16;
    public const long MaxItemBytes = 48L * 1024 * 1024;
    public const long MaxSessionBytes = 96L * 1024 * 1024;

    /// <summary>
    /// Keys match case-insensitively, so "IMAGE/PNG" passes ValidateItem. FileName indexes this map
    /// directly and throws KeyNotFoundException for an unlisted type, so it expects an item that
    /// ValidateItem has already accepted.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Extensions =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["image/jpeg"] = "jpg",
            ["image/png"] = "png",
            ["image/gif"] = "gif",
            ["video/mp4"] = "mp4",
            ["video/webm"] = "webm",
        };

    // Colon-free so session ids are safe in keys and file names.
    private static readonly Regex SessionIdPattern = new("^[A-Za-z0-9-]{8,80}$", RegexOptions.Compiled);
    /// <summary>
    /// Codes are tested only after NormalizeShareCode upper-cases them, so only uppercase letters
    /// and digits are allowed here.
    /// </summary>
    private static readonly Regex ShareCodePattern = new("^[A-Z0-9]{3,12}$", RegexOptions.Compiled);

    public const string TestIdPrefix = "7e57e57e-";

    public static bool IsTestSession(string sessionId)
    {
        // A null id returns false instead of throwing, and prefixes ignore case, so "TEST-abc"
        // counts as a test session.
        return sessionId is not null
            && (sessionId.StartsWith(TestIdPrefix, StringComparison.OrdinalIgnoreCase)
                || sessionId.StartsWith("test-", StringComparison.OrdinalIgnoreCase));
    }

    public static string? ValidateSessionId(string? sessionId)
    {
        // The pattern check comes first, so a malformed test id reports invalid_session. For
        // example, "test-1" has only 6 characters and fails the 8-character minimum.
        if (string.IsNullOrWhiteSpace(sessionId) || !SessionIdPattern.IsMatch(sessionId))
        {
            return "invalid_session";
        }

        return IsTestSession(sessionId) ? "test_session_refused" : null;
    }

    /// <summary>
    /// Input is trimmed and lower-cased before matching, so " GIF " parses as Gif. Null or unknown
    /// text gives null.
    /// </summary>
    public static MediaRole? ParseRole(string? role) => role?.Trim().ToLowerInvariant() switch
    {
        "original" => MediaRole.Original,
        "strip" => MediaRole.Strip,
        "gif" => MediaRole.Gif,
        "boomerang" => MediaRole.Boomerang,
        "session_gif" => MediaRole.SessionGif,
        "filtered" => MediaRole.Filtered,
        "video" => MediaRole.Video,
        _ => null,
    };

    // Rehearsal sessions never upload. Filtered follows the same index
    // domain and JPEG/PNG contract as original.
    public static string? ValidateItem(MediaRole role, int? index, string contentType, long bytes, bool rehearsal)
    {
        // Rehearsal is checked before anything else, so a rehearsal item reports this code even
        // when its other fields are also invalid.
        if (rehearsal)
        {
            return "rehearsal_never_uploads";
        }

        if (contentType is null || !Extensions.ContainsKey(contentType))
        {
            return "invalid_content_type";
        }

        if (bytes <= 0)
        {
            return "empty_file";
        }

        if (bytes > MaxItemBytes)
        {
            return "file_too_large";
        }

        // Photo roles carry a per-session index (0-15); other roles carry
        // none.
        if (role is MediaRole.Original or MediaRole.Filtered)
        {
            // An index of 15 passes and 16 is rejected. A null index fails for photo roles.
            if (index is null or < 0 or >= MaxItemsPerSession)
            {
                return "invalid_index";
            }

            if (!string.Equals(contentType, "image/jpeg", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(contentType, "image/png", StringComparison.OrdinalIgnoreCase))
            {
                return "invalid_content_type";
            }
        }
        else if (index is not null)
        {
            return "invalid_index";
        }

        // Since the type is already known to be in Extensions, a strip may be jpeg, png or gif.
        // Gif and Boomerang roles get no narrower check, so any listed type, including video/webm,
        // passes for them.
        if (role == MediaRole.Strip && !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return "invalid_content_type";
        }

        if (role == MediaRole.SessionGif && !string.Equals(contentType, "image/gif", StringComparison.OrdinalIgnoreCase))
        {
            return "invalid_content_type";
        }

        if (role == MediaRole.Video && !string.Equals(contentType, "video/mp4", StringComparison.OrdinalIgnoreCase))
        {
            return "invalid_content_type";
        }

        return null;
    }

    public static string? NormalizeShareCode(string? code)
    {
        // Trimming happens before upper-casing, so " ab12 " becomes "AB12".
        var value = code?.Trim().ToUpperInvariant();
        return value is not null && ShareCodePattern.IsMatch(value) ? value : null;
    }

    public static string ItemKey(string sessionId, MediaRole role, int? index)
        => $"media:{sessionId}:{RoleWire(role)}{(index is null ? "" : $":{index.Value}")}";

    public static string RoleWire(MediaRole role)
        => role == MediaRole.SessionGif ? "session_gif" : role.ToString().ToLowerInvariant();

    public static string SessionKey(string sessionId) => $"session:{sessionId}";

    public static string FileName(MediaRole role, int? index, string contentType)
        => $"{RoleWire(role)}{(index is null ? "" : $"-{index.Value + 1}")}.{Extensions[contentType]}";

    // The photo-centred pairing index: index = N (0-based photo N),
    // collage = the montage, animation for gif/boomerang/video, and
    // session_gif for the session animation.
    public static string? UploadIndex(MediaRole role, int? index, bool sessionHasStrip) => role switch
    {
        // Filtered indexes exactly like original.
        MediaRole.Original or MediaRole.Filtered => index?.ToString(CultureInfo.InvariantCulture),
        MediaRole.Strip => "collage",
        MediaRole.Gif or MediaRole.Boomerang or MediaRole.Video => "animation",
        MediaRole.SessionGif => "session_gif",
        _ => null,
    };

    // Filtered keeps its own cloud role.
    public static string CloudRole(MediaRole role) => role switch
    {
        MediaRole.Original => "photo",
        MediaRole.Strip => "strip",
        MediaRole.SessionGif => "session_gif",
        MediaRole.Filtered => "filtered",
        _ => "animation",
    };

    /// <summary>
    /// A strip is always primary. Gif, boomerang and video are primary only when the session has no
    /// strip. Photo, filtered and session_gif roles never are.
    /// </summary>
    public static bool IsPrimary(MediaRole role, bool sessionHasStrip)
        => role == MediaRole.Strip
            || (role is MediaRole.Gif or MediaRole.Boomerang or MediaRole.Video
                && !sessionHasStrip);

    /// <summary>
    /// Gives 64 lowercase hex characters.
    /// </summary>
    public static string Sha256Hex(ReadOnlySpan<byte> bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
