/*
 * Holds cash-book sync queue items, a status snapshot flattened to telemetry with round-trip "O"
 * timestamps, and the retry delay rule.
 */
using System;
using System.Collections.Generic;

namespace CydaTro.Core.CashBook;

public sealed record CashSyncItem(long Seq, CashEntry Entry);

public sealed record CashSyncStatus(
    int Pending,
    int Synced,
    DateTimeOffset? OldestPendingUtc,
    string? LastError,
    DateTimeOffset? LastErrorUtc,
    DateTimeOffset? LastAckUtc)
{
    public static CashSyncStatus Current { get; set; }

    public Dictionary<string, object?> ToTelemetry() => new()
    {
        ["pending"] = Pending,
        ["synced"] = Synced,
        ["oldest_pending_utc"] = OldestPendingUtc?.ToString("O"),
        ["last_error"] = LastError,
        ["last_error_utc"] = LastErrorUtc?.ToString("O"),
        ["last_ack_utc"] = LastAckUtc?.ToString("O")
    };
}

public static class CashSyncBackoff
{
    public static TimeSpan Next(int attempts, bool permanent)
    {
        if (permanent) return TimeSpan.FromHours(6);
        // The delay doubles from 30 s, with the exponent clamped to 0..10 and a 1800 s cap: 1
        // attempt gives 30 s, 3 give 120 s, and 7 or more give 1800 s.
        var seconds = Math.Min(1800.0, 30.0 * Math.Pow(2, Math.Max(0, Math.Min(10, attempts - 1))));
        return TimeSpan.FromSeconds(seconds);
    }
}
