/*
 * Keeps one process-wide snapshot of offline preparation progress and readiness behind a lock,
 * replacing it whole with record copies. TryBegin claims a run and clears the per-attempt fields,
 * and Update applies progress changes. Finish ends the run, SetReadiness records offline
 * readiness, and Heartbeat turns one snapshot into a report dictionary.
 */
namespace CydaTro.Core.Offline;

public sealed record OfflinePrepareSnapshot
{
    public bool Running { get; init; }
    public string Trigger { get; init; } = "-";
    public string Stage { get; init; } = "idle";
    public DateTimeOffset? AttemptUtc { get; init; }
    public DateTimeOffset? LastSuccessUtc { get; init; }
    public string? LastResult { get; init; }
    public string? ErrorCode { get; init; }
    public int? HttpStatus { get; init; }
    public string? FailedAsset { get; init; }
    public string? FailedAssetKind { get; init; }
    public string? Version { get; init; }
    public int FilesTotal { get; init; }
    public int FilesDone { get; init; }
    public long BytesTotal { get; init; }
    public int Failures { get; init; }
    public bool OfflineReady { get; init; }
    public string? ReadyVersion { get; init; }
    public string? ReadyReason { get; init; }
}

public static class OfflinePrepareState
{
    private static readonly object Gate = new();
    /// <summary>
    /// Never changed in place: each change swaps in a new record. A snapshot already read from
    /// Current therefore stays as it was.
    /// </summary>
    private static OfflinePrepareSnapshot _current = new();

    public static OfflinePrepareSnapshot Current { get { lock (Gate) return _current; } }

    public static bool TryBegin(string trigger, DateTimeOffset now)
    {
        lock (Gate)
        {
            // Only one preparation runs at a time. A second TryBegin while Running returns false
            // and leaves the snapshot untouched, so callers must check the result before starting
            // work.
            if (_current.Running) return false;
            // Clears only the per-attempt fields. LastSuccessUtc, LastResult, Failures, Version
            // and readiness carry over from earlier runs.
            _current = _current with
            {
                Running = true,
                Trigger = trigger,
                Stage = "bundle",
                AttemptUtc = now,
                ErrorCode = null,
                HttpStatus = null,
                FailedAsset = null,
                FailedAssetKind = null,
                FilesDone = 0,
                FilesTotal = 0,
                BytesTotal = 0
            };
            return true;
        }
    }

    public static void Update(Func<OfflinePrepareSnapshot, OfflinePrepareSnapshot> change)
    {
        // The delegate runs while the lock is held, so a read-modify-write such as FilesDone + 1
        // is not lost between threads.
        lock (Gate) _current = change(_current);
    }

    /// <summary>
    /// On failure, Stage stays where the run stopped, and a null errorCode falls back to result.
    /// Failures counts consecutive failures: two failures then a success give 1, 2, 0.
    /// </summary>
    public static void Finish(bool success, string result, string? errorCode, DateTimeOffset now) => Update(v => v with
    {
        Running = false,
        Stage = success ? "done" : v.Stage,
        LastResult = result,
        ErrorCode = success ? null : errorCode ?? result,
        LastSuccessUtc = success ? now : v.LastSuccessUtc,
        Failures = success ? 0 : v.Failures + 1
    });

    /// <summary>
    /// Only one of version and reason survives a call, depending on ready.
    /// </summary>
    public static void SetReadiness(bool ready, string? version, string? reason) => Update(v => v with
    {
        OfflineReady = ready,
        ReadyVersion = ready ? version : null,
        ReadyReason = ready ? null : reason
    });

    /// <summary>
    /// Reads Current once, so every field comes from the same snapshot. When the bundle is not
    /// ready, ErrorCode takes precedence over ReadyReason for "reason".
    /// </summary>
    public static IReadOnlyDictionary<string, object?> Heartbeat()
    {
        var value = Current;
        return new Dictionary<string, object?>
        {
            ["ready"] = value.OfflineReady,
            ["version"] = value.ReadyVersion,
            ["reason"] = value.OfflineReady ? null : value.ErrorCode ?? value.ReadyReason,
            ["last_attempt"] = value.AttemptUtc,
            ["last_success"] = value.LastSuccessUtc,
            ["failed_asset"] = value.FailedAsset,
            ["running"] = value.Running,
            ["stage"] = value.Stage,
            ["error"] = value.ErrorCode,
            ["http_status"] = value.HttpStatus,
            ["files_done"] = value.FilesDone,
            ["files_total"] = value.FilesTotal,
        };
    }

    public static void ResetForTests() { lock (Gate) _current = new(); }
}
