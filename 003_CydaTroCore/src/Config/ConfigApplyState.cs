namespace CydaTro.Core.Config;

// Exact-application marker for a booth configuration.
// `Version` alone is not an identity, so also compare the payload hash.
public sealed record ConfigIdentity(string Version, string PayloadSha256)
{
    /// <summary>
    /// Version must match exactly, but the hash ignores case, so upper- and lower-case hex digests
    /// compare equal. A null other never matches.
    /// </summary>
    public bool SameAs(ConfigIdentity? other)
        => other is not null
           && string.Equals(Version, other.Version, StringComparison.Ordinal)
           && PayloadSha256 is not null
           && string.Equals(PayloadSha256, other.PayloadSha256, StringComparison.OrdinalIgnoreCase);
}

// Per-device local configuration-apply state.
// `Applied` is what the device applied; `Acked` is what Beheer has been told, so
// a transient status failure retries without re-applying.
public sealed record ConfigApplyState
{
    public static readonly ConfigApplyState Empty = new();

    public string? OwnerBinding { get; init; }

    // Last version the device actually applied.
    public ConfigIdentity? Applied { get; init; }
    public DateTimeOffset? AppliedAtUtc { get; init; }

    // Last applied version Beheer has been successfully informed about.
    public ConfigIdentity? Acked { get; init; }

    // A version the device has fetched but not yet applied (deferred or
    // interrupted). Independent of `Applied`.
    public ConfigIdentity? Pending { get; init; }
    public string? PendingReason { get; init; }
    public string? LastError { get; init; }

    // One human line for the operator: what is running, whether a new
    // configuration is queued, and whether Beheer has been told. Computed, never
    // stored, so it cannot drift from the state it describes.
    public string Describe(bool online)
    {
        // "geen" is shown when nothing has been applied yet.
        var current = Applied?.Version ?? "geen";
        // A queued version outranks the acknowledgement status, so an unacknowledged apply is not
        // reported while something waits.
        if (Pending is { } pending)
        {
            // Known payment reasons get a Dutch line. Any other reason is shown as stored, and a
            // missing one as "bezig".
            var reason = PendingReason switch
            {
                "payment_checkout_retained" => "de vorige betaalpoging wordt gecontroleerd",
                "payment_qr_retained" => "de vorige QR-betaling wordt gecontroleerd",
                var other => other ?? "bezig",
            };
            return $"Toegepast: {current}. Nieuwe versie {pending.Version} wacht ({reason}).";
        }

        // A null Acked also counts as not yet told.
        if (Applied is not null && !Applied.SameAs(Acked))
        {
            return online
                ? $"Toegepast: {current}. Bevestiging naar Beheer wordt verstuurd."
                : $"Toegepast: {current}. Offline: bevestiging naar Beheer wacht.";
        }

        return $"Toegepast en bevestigd: {current}.";
    }
}
