namespace CydaTro.Core.Runtime;

/// <summary>The administrator's block of new sessions as the booth last saw it; Scope only while blocked.</summary>
public sealed record BoothBlockState(bool Blocked, string? Scope, DateTimeOffset? CheckedAtUtc)
{
    public static readonly BoothBlockState Unblocked = new(false, null, null);
}

/// <summary>The block status one heartbeat reported; Blocked is null when the server did not say.</summary>
public sealed record BoothBlockObservation(bool? Blocked, string? Scope, DateTimeOffset? CheckedAt);

/// <summary>Folds heartbeat observations into the stored block state.</summary>
public static class BoothBlockPolicy
{
    /// <summary>
    /// Returns <paramref name="current"/> itself when the observation changes nothing: no verdict,
    /// a verdict older than the stored one, or the same block and scope.
    /// </summary>
    public static BoothBlockState Apply(BoothBlockState current, BoothBlockObservation observation)
    {
        if (observation.Blocked is not { } blocked) return current;
        if (observation.CheckedAt is { } at && current.CheckedAtUtc is { } seen && at < seen) return current;
        var scope = blocked ? observation.Scope : null;
        if (blocked == current.Blocked && scope == current.Scope) return current;
        return new BoothBlockState(blocked, scope, observation.CheckedAt ?? DateTimeOffset.UtcNow);
    }
}
