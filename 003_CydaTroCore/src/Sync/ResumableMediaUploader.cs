/*
 * Sends one media file to an IMediaUploadTransport in chunks, starting from the byte position the
 * transport's status reports, so an interrupted upload resumes instead of restarting. UploadAsync
 * checks the local size against the item and asks for status. It then loops: read one chunk at the
 * current offset, post it, and advance to the Received value the transport returns. A finished
 * upload counts as done only if UploadReceiptRules.Mismatch returns null for its receipt. Every
 * outcome marks whether a failure is Permanent or may be retried later.
 */
using CydaTro.Core.Sessions;
using System.Security.Cryptography;

namespace CydaTro.Core.Sync;

/// <summary>Eén chunk van een mediabestand, zoals die naar de upload-seam gaat.</summary>
public sealed record MediaChunk(string Key, string SessionId, string Index, long Offset, long Total,
    string Sha256, string ContentType, string? ShareCode, ReadOnlyMemory<byte> Bytes,
    string Role = "photo", bool Primary = false);

/// <summary>Resultaat van de overdracht van één mediabestand.</summary>
/// <param name="Complete">De seam bevestigt het bestand als compleet met geldige kwitantie.</param>
/// <param name="Permanent">Niet meer herhalen (afgekeurd, gebroken bron); anders later opnieuw proberen.</param>
/// <param name="Received">Alvast door de seam bevestigde byte-stand (permanente voortgang voor opnieuw proberen).</param>
public sealed record UploadOutcome(bool Complete, bool Permanent, string? Error, long Received)
{
    /// <summary>
    /// Received is set to the full file length on success.
    /// </summary>
    public static UploadOutcome Done(long total) => new(true, false, null, total);
}

/// <summary>Hervatbare upload van één mediabestand in chunks. De uploader vraagt eerst de
/// stand bij de seam op en gaat vanaf die byte-stand verder; het bestand wordt direct
/// vanaf schijf gelezen (één chunk in het geheugen).</summary>
public static class ResumableMediaUploader
{
    /// <summary>
    /// 512 KiB, or 524,288 bytes per chunk; only one buffer of this size is allocated per call.
    /// </summary>
    public const int DefaultChunkBytes = 512 * 1024;
    /// <summary>
    /// Caps both 409 resyncs and re-sends of the final chunk; the two share one counter.
    /// </summary>
    private const int MaxConflicts = 3;

    public static async Task<UploadOutcome> UploadAsync(MediaItemPayload item, string uploadIndex,
        bool primary, Func<string, Stream> openRead,
        IMediaUploadTransport transport, CancellationToken cancellationToken,
        int chunkBytes = DefaultChunkBytes)
    {
        await using var stream = openRead(item.Path);
        var total = stream.Length;

        // A file whose length differs from the recorded size is rejected permanently before any
        // network call.
        if (total != item.Bytes)
        {
            return new(false, true, "local_size_changed", 0);
        }

        if (total <= 0)
        {
            return new(false, true, "empty_file", 0);
        }

        var key = MediaHandoffRules.ItemKey(item.SessionId, item.Role, item.Index);
        var status = await transport.StatusAsync(key, cancellationToken).ConfigureAwait(false);
        var role = MediaHandoffRules.CloudRole(item.Role);

        // An upload already marked complete is not sent again; only its stored receipt is checked.
        if (status?.Complete == true)
        {
            var mismatch = UploadReceiptRules.Mismatch(status.Receipt, key, item, role, primary);
            return mismatch is null
                ? UploadOutcome.Done(total)
                : new(false, true, mismatch, status.Received);
        }

        // Math.Max turns a zero or negative chunkBytes into a buffer of at least one byte.
        var buffer = new byte[Math.Max(1, chunkBytes)];
        var offset = status?.Received ?? 0;
        // If the transport counts every byte but is not complete, the last chunk is sent again:
        // for a total of 1,200,000 with 524,288-byte chunks, sending restarts at 675,712.
        if (offset >= total)
        {
            // Half-af of fout: opnieuw aansturen vanaf het laatste voltooide deel.
            offset = Math.Max(0, total - buffer.Length);
        }

        var conflicts = 0;
        while (offset < total)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var size = (int)Math.Min(buffer.Length, total - offset);
            // Seeking on every pass lets the offset move backwards after a 409 or a rewind.
            stream.Seek(offset, SeekOrigin.Begin);
            var read = 0;
            // ReadAsync may return fewer bytes than asked for, so this loops until the chunk is
            // full; a read of zero means the file ended early, and that outcome is permanent.
            while (read < size)
            {
                var n = await stream.ReadAsync(buffer.AsMemory(read, size - read), cancellationToken)
                    .ConfigureAwait(false);
                if (n == 0)
                {
                    return new(false, true, "local_read_short", offset);
                }
                read += n;
            }

            // The share code travels only with the primary item's chunks.
            var response = await transport.PostChunkAsync(
                    new MediaChunk(key, item.SessionId, uploadIndex, offset, total, item.Sha256,
                        item.ContentType, primary ? item.ShareCode : null, buffer.AsMemory(0, size),
                        role, primary),
                    cancellationToken)
                .ConfigureAwait(false);

            if (response.Status is 409)
            {
                // A 409 moves the offset to the server's Received and tries again. It gives up, as
                // retryable, after more than three conflicts or when the server position equals
                // the offset just sent, because that would repeat the same chunk.
                if (++conflicts > MaxConflicts || response.Received == offset)
                {
                    return new(false, false, response.Error ?? "conflict", response.Received);
                }

                offset = Math.Max(0, response.Received);
                continue;
            }

            // For other non-2xx codes, 4xx is permanent except 408 and 429; everything else stays
            // retryable and reports the offset that was not advanced.
            if (response.Status is < 200 or >= 300)
            {
                return new(false, response.Status is >= 400 and < 500
                    && response.Status is not 408 and not 429,
                    response.Error ?? $"status_{response.Status}", offset);
            }

            if (response.Complete)
            {
                var mismatch = UploadReceiptRules.Mismatch(response.Receipt, key, item, role, primary);
                return mismatch is null
                    ? UploadOutcome.Done(total)
                    : new(false, true, mismatch, response.Received);
            }

            // All bytes were acknowledged but the upload is not complete, so the loop rewinds to
            // the last chunk and sends it again, counting toward MaxConflicts.
            if (response.Received >= total)
            {
                offset = Math.Max(0, total - buffer.Length);
                if (++conflicts <= MaxConflicts)
                {
                    continue;
                }
                return new(false, false, "not_confirmed", total);
            }

            // A Received that does not move past the offset would loop forever, so it ends as a
            // retryable no_progress.
            if (response.Received <= offset)
            {
                return new(false, false, "no_progress", offset);
            }

            offset = response.Received;
        }

        // Reached when a 409 sets the offset at or past the end of the file; treated as retryable.
        return new(false, false, "not_confirmed", offset);
    }
}
