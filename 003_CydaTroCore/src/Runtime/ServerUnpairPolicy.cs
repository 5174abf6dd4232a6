/*
 * Classifies a server refusal of this device from the HTTP status and the JSON body's "error"
 * string, and decides whether it should begin a server-initiated unpair and re-enrollment.
 * Classify feeds IsReEnrollable, which ShouldBeginServerUnpair wraps. MayStartLocalFirst and
 * MayLeaveBinding gate the local side on the enrolled status and booth activity, and ReEnrollDelay
 * spaces retries.
 */
using System.Text.Json;

namespace CydaTro.Core.Runtime;

/// Local-first ordering for a server-initiated unpair: refuse when the booth is busy, and only when
/// the server definitively refused the device.
public static class ServerUnpairPolicy
{
    private static readonly HashSet<string> SecurityErrors = new(StringComparer.Ordinal)
    {
        "bad_signature", "replay", "invalid_nonce", "stale_timestamp", "signature_headers_missing",
        "device_key_mismatch", "key_conflict", "tenant_mismatch", "device_mismatch", "installation_role_conflict",
    };

    public static DeviceRefusalKind Classify(int status, string? body)
    {
        var code = ErrorCode(body);
        // Security codes are checked before any status match, so a body with "replay" on a 410 is
        // Security, never AdminUnpaired.
        if (code is not null && SecurityErrors.Contains(code)) return DeviceRefusalKind.Security;
        if (status == 410 && code == "revoked_by_admin") return DeviceRefusalKind.AdminUnpaired;
        if (status == 401 && code == "unknown_device") return DeviceRefusalKind.AdminUnpaired;
        if (status == 403 && code == "rejected") return DeviceRefusalKind.EnrollmentRejected;
        return DeviceRefusalKind.Other;
    }

    public static string? ErrorCode(string? body)
    {
        // Null, blank or over-4096-character bodies return null unparsed; a non-object root or a
        // missing or non-string "error" also gives null.
        if (string.IsNullOrWhiteSpace(body) || body.Length > 4096) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static bool IsReEnrollable(int status, string? body)
    {
        var kind = Classify(status, body);
        if (kind is DeviceRefusalKind.AdminUnpaired or DeviceRefusalKind.EnrollmentRejected) return true;
        if (kind == DeviceRefusalKind.Security) return false;
        // A 403 "not_enrolled" counts only when the body's "status" field is "revoked" or
        // "rejected", ignoring case.
        return status == 403 && ErrorCode(body) == "not_enrolled" && IsReEnrollableStatus(StatusField(body));
    }

    public static bool ShouldBeginServerUnpair(int status, string? body) =>
        ErrorCode(body) != "blocked" && IsReEnrollable(status, body);

    public static bool MayStartLocalFirst(string? localStatus) =>
        string.Equals(localStatus, "enrolled", StringComparison.OrdinalIgnoreCase);

    public static bool IsReEnrollableStatus(string? status) =>
        string.Equals(status, "revoked", StringComparison.OrdinalIgnoreCase)
        || string.Equals(status, "rejected", StringComparison.OrdinalIgnoreCase);

    public static TimeSpan ReEnrollDelay(int attempt) =>
        TimeSpan.FromSeconds(Math.Min(60d, 2d * Math.Pow(2d, Math.Clamp(attempt, 0, 6))));

    private static string? StatusField(string? body)
    {
        if (string.IsNullOrWhiteSpace(body) || body.Length > 4096) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String
                ? status.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Binding may be left only while the activity snapshot reports the booth not busy.
    /// </summary>
    public static bool MayLeaveBinding(BoothActivitySnapshot activity) => !activity.Busy;
}
