/*
 * Tries candidate video modes until one is verified to deliver at least 50 fps of distinct decoded
 * frames, and can later put the camera back into a photo mode. NegotiateAsync applies each
 * candidate through the backend and passes it to MeasureAsync, which reads frames, skips a
 * warm-up, then times frames with unseen content hashes over two seconds. The ownerCurrent
 * callback is re-checked around every await, and a change of owner throws or returns false.
 */
namespace CydaTro.Core.Cameras;

public sealed record SlomoModeEvidence(
    bool Available,
    string Reason,
    VideoModeRequest? Mode,
    double? MeasuredFps,
    double MeasurementSeconds,
    int FreshFrames,
    DateTimeOffset CheckedAt);

public static class SlomoModeNegotiator
{
    /// <summary>
    /// Warmup and a 16-read minimum must both pass before frames count; AttemptLimit bounds one
    /// candidate's apply and measurement, TotalLimit the whole run.
    /// </summary>
    public static readonly TimeSpan Warmup = TimeSpan.FromMilliseconds(750);
    public static readonly TimeSpan Measurement = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan AttemptLimit = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan TotalLimit = TimeSpan.FromSeconds(40);

    public static async Task<SlomoModeEvidence> NegotiateAsync(
        ISlomoModeBackend backend,
        IReadOnlyList<VideoModeRequest> candidates,
        Func<bool> ownerCurrent,
        CancellationToken ct)
    {
        using var total = CancellationTokenSource.CreateLinkedTokenSource(ct);
        total.CancelAfter(TotalLimit);
        // Returned as-is when there are no candidates; otherwise it is replaced by the outcome of
        // later attempts.
        SlomoModeEvidence result = new(false, "no_verified_fast_mode", null, null, 0, 0, DateTimeOffset.UtcNow);
        foreach (var mode in candidates.Take(16))
        {
            ct.ThrowIfCancellationRequested();
            if (!ownerCurrent())
                throw new InvalidOperationException("camera_owner_changed");
            // Linked to total, so an attempt ends at 5 s or when the 40 s budget or the caller's
            // token fires, whichever comes first.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(total.Token);
            attempt.CancelAfter(AttemptLimit);
            try
            {
                if (!await backend.ApplyAsync(mode, attempt.Token))
                {
                    result = result with { Reason = "driver_declined_mode" };
                    continue;
                }
                // A failed measurement overwrites result, so the evidence returned describes the
                // last candidate measured.
                result = await MeasureAsync(backend, mode, ownerCurrent, attempt.Token);
                if (result.Available) return result;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only timeouts land here, because caller cancellation propagates; once the 40 s
                // budget is spent, no further candidate is tried.
                result = result with { Available = false, Reason = "mode_measurement_timeout" };
                if (total.IsCancellationRequested) break;
            }
        }
        ct.ThrowIfCancellationRequested();
        if (!ownerCurrent())
            throw new InvalidOperationException("camera_owner_changed");
        return result;
    }

    private static async Task<SlomoModeEvidence> MeasureAsync(ISlomoModeBackend backend, VideoModeRequest mode,
        Func<bool> ownerCurrent, CancellationToken ct)
    {
        TimeSpan? first = null, start = null;
        long previousSequence = -1;
        var hashes = new HashSet<string>(StringComparer.Ordinal);
        var arrivals = new List<TimeSpan>();
        var reads = 0;
        TimeSpan elapsed;
        DecodedModeFrame? frame;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (!ownerCurrent()) throw new InvalidOperationException("camera_owner_changed");
            frame = await backend.ReadAsync(ct);
            if (!ownerCurrent()) throw new InvalidOperationException("camera_owner_changed");
            if (frame is null) return Result(false, "camera_read_failed");
            first ??= frame.Arrival;
            // Arrival times must not go backwards and sequence numbers must strictly increase;
            // otherwise the mode is rejected.
            if (frame.Arrival < first.Value || frame.Sequence <= previousSequence) return Result(false, "stale_frame_sequence");
            previousSequence = frame.Sequence;
            // Nothing is checked or timed until 16 frames have been read and 750 ms have passed
            // since the first.
            if (++reads < 16 || frame.Arrival - first < Warmup) continue;
            if (frame.Width != mode.Width || frame.Height != mode.Height) return Result(false, "decoded_mode_mismatch");
            if (string.IsNullOrEmpty(frame.ContentHash)) return Result(false, "frame_identity_missing");
            start ??= frame.Arrival;
            // Repeated images are not timed, so a driver duplicating frames cannot inflate the
            // rate.
            if (hashes.Add(frame.ContentHash)) arrivals.Add(frame.Arrival);
            elapsed = frame.Arrival - start.Value;
            if (elapsed >= Measurement) break;
        }
        // Example: 121 distinct frames over 2.0 s give 120 / 2.0 = 60 fps.
        var measured = arrivals.Count < 2 ? 0.0 : (arrivals.Count - 1) / elapsed.TotalSeconds;
        const int Windows = 4;
        // Each of four half-second windows needs 25 or more distinct frames, i.e. 50 fps held
        // throughout; arrivals at 2.0 s or later fall in no window.
        var stable = Enumerable.Range(0, Windows).All(window => arrivals
            .Count(t => t - start!.Value >= TimeSpan.FromSeconds(window * 0.5)
                     && t - start.Value < TimeSpan.FromSeconds((window + 1) * 0.5)) >= 25);
        return Result(measured >= 50 && stable, measured < 50 ? "measured_fps_below_50" : stable ? "fresh_stable_decoded_frames" : "unstable_frame_rate");

        SlomoModeEvidence Result(bool available, string reason)
        {
            // This rate spans start to the last distinct arrival rather than to the frame that
            // ended the loop; it is null with fewer than two arrivals or zero span.
            double? fps = arrivals.Count >= 2 && start.HasValue && arrivals[^1] > start.Value
                ? (arrivals.Count - 1) / (arrivals[^1] - start.Value).TotalSeconds : null;
            var seconds = start.HasValue && arrivals.Count > 0 ? (arrivals[^1] - start.Value).TotalSeconds : 0;
            return new(available, reason, mode, fps, seconds, arrivals.Count, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Confirms the photo mode by the same warm-up rule, then checks only frame size; lost
    /// ownership, a failed read or a non-increasing sequence returns false, while cancellation
    /// throws.
    /// </summary>
    public static async Task<bool> RestorePhotoAsync(ISlomoModeBackend backend, VideoModeRequest photo, Func<bool> ownerCurrent, CancellationToken ct)
    {
        if (!ownerCurrent()) return false;
        if (!await backend.ApplyAsync(photo, ct)) return false;
        TimeSpan? first = null;
        long sequence = -1;
        var reads = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (!ownerCurrent()) return false;
            var frame = await backend.ReadAsync(ct);
            if (!ownerCurrent() || frame is null || frame.Sequence <= sequence) return false;
            sequence = frame.Sequence;
            first ??= frame.Arrival;
            if (++reads >= 16 && frame.Arrival - first >= Warmup)
                return frame.Width == photo.Width && frame.Height == photo.Height;
        }
    }
}
