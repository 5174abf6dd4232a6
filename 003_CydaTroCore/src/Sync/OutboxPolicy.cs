/*
 * Decides when a queued outbox item may be sent and how its state changes after each attempt. Next
 * is consulted before sending and returns a decision without changing the item. AfterAttempt then
 * returns an updated copy with the attempt counted, the error stored and the next time set by
 * Backoff. Failed items retry with doubling delays until MaxAttempts is reached, after which they
 * are parked for manual action.
 */
namespace CydaTro.Core.Sync;

/// <summary>Herhalingslogica: geen UI-code; aanroepers supervisen.</summary>
public static class OutboxPolicy
{
    public const int MaxAttempts = 12;
    public const string MediaOwnerUnavailable = "media_owner_unavailable";
    public const string MediaOwnerChanged = "media_owner_changed";
    public static readonly TimeSpan AutoRetryParkedAfter = TimeSpan.FromMinutes(30);
    /// <summary>
    /// A null error means the item may be retried. The four listed codes, and any error text
    /// containing either media-owner code, are not retried automatically.
    /// </summary>
    public static bool IsAutoRetryable(string lastError) => lastError switch
    {
        "local_file_missing" or "local_file_changed" or "no_cloud_slot_for_role" or "not_an_upload_item" => false,
        null => true,
        _ => !lastError.Contains(MediaOwnerUnavailable, StringComparison.Ordinal) && !lastError.Contains(MediaOwnerChanged, StringComparison.Ordinal),
    };
    /// <summary>
    /// Starts at 5 s and doubles per attempt, capped at 15 minutes: 1 attempt gives 5 s, 3 give 20
    /// s, 8 give 640 s, and 9 or more give 900 s. Zero or negative counts also give 5 s.
    /// </summary>
    public static TimeSpan Backoff(int attempts) => TimeSpan.FromSeconds(Math.Min(900, 5 * Math.Pow(2, Math.Max(0, attempts - 1))));

    public static OutboxDecision Next(OutboxItem item, bool online, DateTimeOffset now)
    {
        // Sent and Parked are final and are checked before connectivity. An offline item stays
        // Pending without using up an attempt. The attempt cap is checked before any remaining
        // wait.
        if (item.State == OutboxState.Sent) return new OutboxDecision(false, TimeSpan.Zero, OutboxState.Sent, "Al bevestigd door de server.");
        if (item.State == OutboxState.Parked) return new OutboxDecision(false, TimeSpan.Zero, OutboxState.Parked, "Handmatige actie nodig in het servicemenu.");
        if (!online) return new OutboxDecision(false, TimeSpan.Zero, OutboxState.Pending, "Geen verbinding; blijft veilig in de wachtrij.");
        if (item.Attempts >= MaxAttempts) return new OutboxDecision(false, TimeSpan.Zero, OutboxState.Parked, $"Na {item.Attempts} pogingen apart gezet; de gegevens blijven bewaard.");
        if (item.NextAttemptAt is { } t && t > now) return new OutboxDecision(false, t - now, item.State, "Wacht op de volgende poging.");
        return new OutboxDecision(true, TimeSpan.Zero, OutboxState.Sending, "Versturen.");
    }

    public static OutboxItem AfterAttempt(OutboxItem item, bool success, string? error, DateTimeOffset now)
    {
        if (success) return item with { State = OutboxState.Sent, Attempts = item.Attempts + 1, LastError = null, NextAttemptAt = null };
        // A failure that brings the count to 12 parks the item with no next time. Otherwise, for
        // example 2 prior attempts become 3 and the next attempt comes 20 s after now.
        var attempts = item.Attempts + 1;
        if (attempts >= MaxAttempts) return item with { State = OutboxState.Parked, Attempts = attempts, LastError = error, NextAttemptAt = null };
        return item with { State = OutboxState.Pending, Attempts = attempts, LastError = error, NextAttemptAt = now + Backoff(attempts) };
    }
}
