/*
 * Decides whether a remote command may run on the bound booth and records the decision for audit.
 * Authorize asks Check for a deny reason, builds an audit record from it and returns both in a
 * verdict. Check tests the command in a fixed order and returns the first reason that fails, or
 * None. The guard instance holds the set of used nonces, so replay detection only spans commands
 * checked by that same instance.
 */
namespace CydaTro.Core.Runtime;

/// <summary>Which booth (and which device) this CydaTro instance is driving.</summary>
public sealed record BoothBinding(
    string TenantId,
    string VenueId,
    string BoothId,
    string PublicDeviceId);

/// <summary>One remote-command decision, kept for audit.</summary>
public sealed record RemoteCommandAudit(
    string CommandId,
    RemoteCommandKind Kind,
    string RequestedBy,
    string Role,
    string Reason,
    DateTimeOffset AtUtc,
    bool Allowed,
    RemoteDenyReason Deny);

public sealed record RemoteCommandVerdict(
    bool Allowed,
    RemoteDenyReason Deny,
    RemoteCommandAudit Audit);

/// <summary>
/// Check order is TENANT → VENUE → BOOTH → DEVICE → ROLE → EXPIRY → REPLAY → RESTART STATE.
/// <para>
/// The order is a security property, not a style choice: a replayed command must not be able
/// to consume its nonce before the real command arrives.
/// </para>
/// </summary>
public sealed class RemoteCommandGuard
{
    /// <summary>
    /// Role matching ignores case, so "Admin" or "OWNER" also pass.
    /// </summary>
    private static readonly HashSet<string> AuthorizedRoles =
        new(StringComparer.OrdinalIgnoreCase) { "supervisor", "owner", "admin" };

    /// <summary>
    /// Grows by one entry for each allowed command and is never pruned. Nonces are compared by
    /// exact characters.
    /// </summary>
    private readonly HashSet<string> _usedNonces = new(StringComparer.Ordinal);

    public RemoteCommandVerdict Authorize(
        RemoteCommand command, BoothBinding binding, ShutdownState state, DateTimeOffset nowUtc)
    {
        // The audit record is built for denied commands as well as allowed ones.
        RemoteDenyReason deny = Check(command, binding, state, nowUtc);
        var audit = new RemoteCommandAudit(
            command.CommandId, command.Kind, command.RequestedBy, command.Role,
            command.Reason, nowUtc, Allowed: deny == RemoteDenyReason.None, deny);

        // Only an allowed command consumes its nonce.
        if (deny == RemoteDenyReason.None)
        {
            _usedNonces.Add(command.Nonce);
        }

        return new RemoteCommandVerdict(deny == RemoteDenyReason.None, deny, audit);
    }

    private RemoteDenyReason Check(
        RemoteCommand command, BoothBinding binding, ShutdownState state, DateTimeOffset nowUtc)
    {
        if (!string.Equals(command.TenantId, binding.TenantId, StringComparison.Ordinal))
        {
            return RemoteDenyReason.WrongTenant;
        }
        // The venue step is skipped when either side's venue is null. For example, a command with
        // no VenueId passes this step for any booth.
        if (binding.VenueId is not null && command.VenueId is not null &&
            !string.Equals(command.VenueId, binding.VenueId, StringComparison.Ordinal))
        {
            return RemoteDenyReason.WrongVenue;
        }
        if (!string.Equals(command.BoothId, binding.BoothId, StringComparison.Ordinal))
        {
            return RemoteDenyReason.WrongBooth;
        }
        if (!string.Equals(command.PublicDeviceId, binding.PublicDeviceId, StringComparison.Ordinal))
        {
            return RemoteDenyReason.WrongDevice;
        }
        if (!AuthorizedRoles.Contains(command.Role))
        {
            return RemoteDenyReason.NotAuthorized;
        }
        // A command whose expiry equals nowUtc counts as already expired.
        if (command.ExpiresAtUtc <= nowUtc)
        {
            return RemoteDenyReason.Expired;
        }
        if (_usedNonces.Contains(command.Nonce))
        {
            return RemoteDenyReason.ReplayedNonce;
        }
        // Emergency commands skip the session and print checks. A paid session is tested first, so
        // ActiveSession is reported when both are active.
        if (IsRestart(command.Kind) && !command.Emergency)
        {
            if (state.ActivePaidSession)
            {
                return RemoteDenyReason.ActiveSession;
            }
            if (state.ActivePrintJob)
            {
                return RemoteDenyReason.ActivePrintJob;
            }
        }
        return RemoteDenyReason.None;
    }

    /// <summary>
    /// Only these four kinds are treated as restarts. All other kinds skip the state checks.
    /// </summary>
    private static bool IsRestart(RemoteCommandKind kind) => kind is
        RemoteCommandKind.RestartApp or RemoteCommandKind.RestartWindows or RemoteCommandKind.Reboot or RemoteCommandKind.ShutdownPc;
}
