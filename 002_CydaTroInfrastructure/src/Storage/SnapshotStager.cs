using CydaTro.Infrastructure.Networking;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// Outcomes of staging a snapshot. A full disk is reported separately from other failures.
/// Staged and Downloaded are the App's names for Activated, Unchanged for AlreadyCurrent.
/// </summary>
public enum SnapshotStageOutcome
{
    Activated,
    Staged = Activated,
    Downloaded = Activated,
    AlreadyCurrent,
    Unchanged = AlreadyCurrent,
    Invalid,
    Corrupt,
    DiskFull,
    Failed
}

/// <summary>
/// Business-plane session API client.
/// </summary>
public interface INativeSessionApi
{
    /// <summary>Claims the session for the given token.</summary>
    Task<NativeClaimReply> ClaimAsync(NativeSessionToken token, CancellationToken ct);

    /// <summary>Reserves the session for the given token.</summary>
    Task<NativeShareReply> ReserveAsync(NativeSessionToken token, CancellationToken ct);
}
