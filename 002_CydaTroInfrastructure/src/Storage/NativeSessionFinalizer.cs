/*
 * Turns a native capture session into a published media handoff. It first checks whether a
 * preparation was saved by an earlier attempt; if so, it re-checks the staged files and commits
 * that same preparation again. Otherwise it checks that AI work is settled and the guest's choices
 * are complete, then re-hashes the recorded captures. It stages each media item through the local
 * UploadAsync helper, builds the session payload and saves it as the preparation. Only then does
 * it commit to the handoff store, so a retry after a failed commit replays identical data.
 */
using System.Text;
using System.Text.Json;
using CydaTro.Core.Media;
using CydaTro.Core.Sessions;
using CydaTro.Core.Sync;

namespace CydaTro.Infrastructure.Storage;

/// Converts accepted native evidence, manifest and media role into the existing session handoff.
public sealed class NativeSessionFinalizer(NativeSessionStore sessions, MediaHandoffStore handoff)
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive JSON; the same options save and read the
    /// preparation, so the round trip matches.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<HandoffResult> CommitAsync(NativeSessionToken token, IReadOnlyList<string> originals,
        string stripPath, string templateId, string templateName, int retakes, CancellationToken ct = default,
        IReadOnlyList<CydaTro.Core.Templates.CaptureTime>? captureTimes = null,
        string? captureTimeZone = null,
        string? animationPath = null, string mode = "photo",
        IReadOnlyList<(int Index, string Path)>? derivatives = null,
        string? sessionGifPath = null)
    {
        // Retrying a prepared session re-verifies every staged item before replaying
        // exactly the same handoff.
        if (await sessions.PreparationAsync(token, ct) is { } preparedJson)
        {
            // A stored preparation that deserializes to null is an error rather than a reason to
            // rebuild the handoff.
            var prepared = JsonSerializer.Deserialize<NativePreparation>(preparedJson, Json) ??
                           throw new InvalidOperationException("native_preparation_invalid");
            foreach (var item in prepared.Items)
            {
                // Each staged file is read back from the path the handoff store derives from role,
                // index and content type, then compared by length and SHA-256 with what was
                // recorded.
                byte[] bytes = await File.ReadAllBytesAsync(
                    handoff.PathFor(token.SessionId, item.Role, item.Index, item.ContentType), ct);
                if (bytes.Length != item.Bytes || MediaHandoffRules.Sha256Hex(bytes) != item.Sha256)
                    throw new IOException("native_prepared_media_changed");
            }
            // The saved share code and payload are reused, so the caller's new arguments are
            // ignored on this path.
            return await handoff.CommitAsync(prepared.Session, prepared.Items, prepared.ShareCode, false, ct, token, null);
        }
        // AI work still in flight blocks finalizing unless the fallback was explicitly accepted.
        if (await sessions.AiRecordsAsync(token, ct, false) is var terminalAi &&
            terminalAi.Any(a => a.State is not ("succeeded" or "failed" or "uncertain")) &&
            (await sessions.AiFallbackAcceptedAsync(token, ct)) == false)
            throw new InvalidOperationException("native_ai_recovery_pending");
        // Bind the guest's answers and template choice to the finalized session.
        var finalized = await sessions.SessionGuestChoicesAsync(token, ct);
        var guestPlan = finalized.Plan;
        if (guestPlan is not null)
        {
            // When the catalog has post-capture questions, the guest must have finished them
            // before anything is staged.
            if (guestPlan.Catalog.Post is not null && !finalized.Complete)
                throw new InvalidOperationException("native_post_questions_pending");
            // The guest plan overrides the caller's template id and name; GetProperty throws if
            // the template JSON has no "name".
            templateId = guestPlan.Selection.TemplateId;
            var template = guestPlan.Template;
            templateName = template.GetProperty("name").GetString();
        }
        // Recompute and verify native per-capture bytes immediately before publishing.
        if (originals.Count == 0 || originals.Count > 10) throw new InvalidOperationException("native_originals_missing");
        var originalBytesRecords = await sessions.CapturesAsync(token, ct);
        var rejectedThrough = await sessions.RejectedThroughRoundAsync(token, ct);
        if (originalBytesRecords.Count > 0)
        {
            // Keeps the highest round per slot, sorted by slot; for example slot 0 with rounds 1
            // and 2 yields the round 2 record.
            var current = originalBytesRecords.GroupBy(c => c.Slot).Select(g => g.OrderByDescending(c => c.Round).First()).OrderBy(c => c.Slot).ToArray();
            // Position i in originals must match slot position i by path, and no kept capture may
            // belong to a rejected round or lack a hash or size.
            if (current.Length != originals.Count || current.Where((c, i) => c.Round <= rejectedThrough ||
                    c.Path != originals[i] || c.Sha256 is null || c.Bytes is null).Any())
                throw new IOException("native_capture_manifest_incomplete");
            for (int i = 0; i < current.Length; i++)
            {
                byte[] bytes = await File.ReadAllBytesAsync(current[i].Path, ct);
                if (bytes.Length != current[i].Bytes || MediaHandoffRules.Sha256Hex(bytes) != current[i].Sha256)
                    throw new IOException("native_original_changed");
            }
            // Publish the native capture clock together with the checksum.
            captureTimes = current.Select(c => new CydaTro.Core.Templates.CaptureTime(c.CaptureId, c.CapturedAt)).ToArray();
        }
        // Items are staged in a fixed order: originals, strip, optional session GIF, AI
        // derivatives, then the animation or video.
        var items = new List<HandoffItemRef>();

        for (int i = 0; i < originals.Count; i++)
            items.Add(await UploadAsync(originals[i], MediaRole.Original, i));
        items.Add(await UploadAsync(stripPath, MediaRole.Strip));
        if (sessionGifPath is not null && mode == "photo")
        {
            byte[] gifBytes = await File.ReadAllBytesAsync(sessionGifPath, ct);
            // The session GIF must be 6 bytes to 6 MiB and start with a GIF87a or GIF89a header.
            if (gifBytes.Length is < 6 or > 6 * 1024 * 1024 ||
                Encoding.ASCII.GetString(gifBytes, 0, 6) is not ("GIF89a" or "GIF87a"))
                throw new IOException("native_session_gif_invalid");
            items.Add(await UploadAsync(sessionGifPath, MediaRole.SessionGif));
        }
        var aiRecords = await sessions.AiRecordsAsync(token, ct, false);
        foreach (var (index, path) in derivatives ??
                 Array.Empty<(int Index, string Path)>())
        {
            var record = aiRecords.FirstOrDefault(a => a.CaptureIndex == index);
            var review = await sessions.AiReviewAsync(token, ct);
            // A derivative counts as unchanged input when its bytes hash the same as the AI review
            // input at that index. This check only applies when the record did not succeed, or
            // when the fallback was accepted.
            bool made = (record?.State != "succeeded" || await sessions.AiFallbackAcceptedAsync(token, ct)) &&
                review is not null && index >= 0 && index < review.Inputs.Length &&
                MediaHandoffRules.Sha256Hex(await File.ReadAllBytesAsync(review.Inputs[index], ct)) ==
                    MediaHandoffRules.Sha256Hex(await File.ReadAllBytesAsync(path, ct));
            if (made) items.Add(await UploadAsync(path, MediaRole.Ai, index));
            else
            {
                // A selected result must still match its recorded source and output hashes.
                if (record is not null && (record.State != "succeeded" || record.ResultPath != path || index < 0 ||
                    index >= originals.Count ||
                    record.SourceSha256 != MediaHandoffRules.Sha256Hex(
                        await File.ReadAllBytesAsync(originals[index], ct)) ||
                    record.ResultSha256 != MediaHandoffRules.Sha256Hex(await File.ReadAllBytesAsync(path, ct))))
                    throw new IOException("native_ai_selection_changed");
                // Without a selected record no AI row for this capture may exist at all.
                if (record is null && (await sessions.AiRecordsAsync(token, ct, true)).Any(a => a.CaptureIndex == index))
                    throw new IOException("native_ai_selection_changed");
                items.Add(await UploadAsync(path, MediaRole.Ai, index));
            }
        }
        // Animated and testimonial modes require an animation path, and the other modes forbid
        // one; photo mode with a path fails here.
        bool animated = mode is "gif" or "boomerang" or "slomo";
        bool testimonial = mode == "testimonial";
        if ((animated || testimonial) != (animationPath is not null))
            throw new InvalidOperationException("native_animation_mode_mismatch");
        if (testimonial)
        {
            string? refusal = Mp4Probe.TestimonialRefusal(
                Mp4Probe.Read(await File.ReadAllBytesAsync(animationPath!, ct)), 0.5);
            // The refusal reason from the MP4 probe is appended to the error code.
            if (refusal is not null) throw new IOException("native_video_invalid:" + refusal);
            items.Add(await UploadAsync(animationPath!, MediaRole.Video));
        }
        else if (animationPath is not null)
        {
            // Only the first six bytes are read; this check accepts GIF89a alone, unlike the
            // session GIF check.
            byte[] header = new byte[6];
            await using (var stream = File.OpenRead(animationPath))
            {
                if (await stream.ReadAsync(header, ct) != 6)
                    throw new IOException("native_animation_invalid");
            }
            if (Encoding.ASCII.GetString(header) != "GIF89a")
                throw new IOException("native_animation_invalid");
            // Boomerang gets its own role; gif and slomo are both staged as Gif.
            items.Add(await UploadAsync(animationPath, mode == "boomerang" ? MediaRole.Boomerang : MediaRole.Gif));
        }
        // Caller-supplied times must have one entry per original; this runs after staging, so a
        // mismatch leaves staged items behind.
        if (captureTimes is not null && captureTimes.Count != originals.Count)
            throw new InvalidOperationException("native_capture_time_count");
        // Template version is set only when the guest plan's template has an integer "version";
        // otherwise it is null.
        var payload = new SessionPayload(token.SessionId, token.StartedAt,
            DateTimeOffset.UtcNow.ToString("O"), originals.Count, retakes,
            templateId, templateName, (guestPlan?.Template.TryGetProperty("version", out var v) == true &&
                v.TryGetInt32(out int version)) ? version : null, null, null, null, mode)
        { CaptureTimes = captureTimes?.ToArray(), CaptureTimeZone = captureTimeZone,
            GuestPlan = guestPlan, PostAnswers = finalized.Answers };
        // Persist exactly the frozen handoff before the only irreversible publish step.
        var preparation = new NativePreparation(payload, items, null);
        // Saving before the commit makes a retry take the replay branch at the top instead of
        // staging again.
        await sessions.SavePreparationAsync(token, JsonSerializer.Serialize(preparation, Json), ct);
        return await handoff.CommitAsync(payload, items, null, false, ct, token, null);

        // Reads the file once and uses the same bytes for the hash, the size and staging. It
        // captures ct and the session token from CommitAsync.
        async Task<HandoffItemRef> UploadAsync(string path, MediaRole role, int? index = null)
        {
            byte[] bytes = await File.ReadAllBytesAsync(path, ct);
            string sha = MediaHandoffRules.Sha256Hex(bytes);
            string extension = Path.GetExtension(path);
            // Type comes from role first, then from the extension ignoring case: ".PNG" gives
            // image/png, and an unlisted extension such as ".webp" falls through to image/jpeg.
            string type = role == MediaRole.Video ? "video/mp4"
                : extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png"
                : extension.Equals(".gif", StringComparison.OrdinalIgnoreCase) ? "image/gif"
                : "image/jpeg";
            if (role == MediaRole.Video && !extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase))
                throw new IOException("native_video_extension");
            var result = await handoff.StageAsync(token.SessionId, role, index, type, bytes, sha, false, ct);
            // A failed stage throws with the store's error text, which aborts the commit before
            // any preparation is saved.
            if (!result.Ok) throw new IOException(result.Error);
            return new HandoffItemRef(role, index, type, bytes.LongLength, sha);
        }
    }
}
