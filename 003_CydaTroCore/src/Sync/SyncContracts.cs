/*
 * Defines the records exchanged with the upload server, plus rules that compare the server's
 * answers with local session and media data.
 */
namespace CydaTro.Core.Sync;

public sealed record MediaUploadOwner(string TenantId, string DeviceId, string EnrollmentId);
public sealed record ChunkResponse(int Status, long Received, bool Complete, string? Error, UploadReceipt? Receipt = null);
public sealed record RemoteUploadStatus(long Received, bool Complete, UploadReceipt? Receipt = null);
public sealed record UploadReceipt(string Key, string SessionId, string Role, int? Index, string Sha256, long Total, bool SharePublished, string? Guard);
public sealed record RemoteSessionStatus(string SessionId, bool Found, string ImmutableFacts)
{
    /// <summary>
    /// True only if the server found the session and both its id and its immutable-facts string
    /// equal the locally computed ones, compared ordinally.
    /// </summary>
    public bool Matches(SessionPayload session) => Found && string.Equals(SessionId, session.SessionId, StringComparison.Ordinal) && string.Equals(ImmutableFacts, SessionReceiptRules.ImmutableFacts(session), StringComparison.Ordinal);
}
public static class SessionReceiptRules
{
    /// <summary>
    /// Serializes fixed session fields, a literal 1 and the guest-plan fields (or null) as a JSON
    /// array with web defaults. Field order and spelling must stay stable, because the server's
    /// string is compared character by character.
    /// </summary>
    public static string ImmutableFacts(SessionPayload session) => System.Text.Json.JsonSerializer.Serialize(new object?[] { session.PhotoCount, 1, session.TemplateId, session.TemplateVersion, session.Kind, session.StyleId, session.StyleVersion, session.GuestPlan is { } g ? new { g.DescriptorId, g.ServerHash, g.Selection } : null }, Json);
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);
}
public static class UploadReceiptRules
{
    /// <summary>
    /// Returns the first failing check as an error code, or null when the receipt agrees with the
    /// local item.
    /// </summary>
    public static string? Mismatch(UploadReceipt? r, string key, MediaItemPayload item, string cloudRole, bool primary)
    {
        if (r is null) return "receipt_missing";
        if (!string.Equals(r.Key, key, StringComparison.Ordinal)) return "receipt_key_mismatch";
        if (!string.Equals(r.SessionId, item.SessionId, StringComparison.Ordinal)) return "receipt_session_mismatch";
        if (!string.Equals(r.Role, cloudRole, StringComparison.Ordinal)) return "receipt_role_mismatch";
        // Only the photo and filtered roles carry an index. For every other role, the receipt's
        // index must be null.
        if ((cloudRole is "photo" or "filtered" ? item.Index : null) != r.Index) return "receipt_index_mismatch";
        // The hash comparison ignores letter case.
        if (!string.Equals(r.Sha256, item.Sha256, StringComparison.OrdinalIgnoreCase)) return "receipt_sha256_mismatch";
        if (r.Total != item.Bytes) return "receipt_total_mismatch";
        if (primary && !r.SharePublished) return "share_not_published";
        return null;
    }
}
