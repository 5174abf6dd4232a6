using System;

namespace CydaTro.Core.Runtime;

/// <summary>
/// One remote maintenance verb. Kinds match contract §6 (plus reload/remote_restart/
/// remote_shutdown tracked but held for v1.1.3+).
/// </summary>
public enum RemoteCommandKind
{
    /// <summary>
    /// Numeric values follow declaration order, so inserting or reordering members changes the
    /// number of any kind already stored as an integer.
    /// </summary>
    Lock,
    Reset,
    Pause,
    Resume,
    Reload,
    RemoteRestart,
    RemoteShutdown,
    Help,
    Wake,
    Force,
    SessionContinue,
    SessionReset,
    RestartApp,
    RestartWindows,
    Reboot,
    ShutdownPc
}

/// <summary>
/// v1.4.1 remote-command envelope (contract v0.6 §6) — the anti-replay/scope
/// fields every inbound verb carries from the remote client.
/// </summary>
public sealed record RemoteCommand
{
    public required RemoteCommandKind Kind { get; init; }
    public required string CommandId { get; init; }
    public required string Nonce { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }

    // Scope — a command applies only when every present field matches this
    // booth's machine id.json. venueId is optional (single-location).
    public required string TenantId { get; init; }
    public string? VenueId { get; init; }
    public required string BoothId { get; init; }
    public required string PublicDeviceId { get; init; }

    public required string RequestedBy { get; init; }
    public required string Role { get; init; }
    /// <summary>
    /// Reason is the only string here with a default. Every other string, together with Kind and
    /// ExpiresAtUtc, must be set at construction.
    /// </summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// An emergency force_reset: requires operator role, audited upstream, and
    /// bypasses the status gate (recovery chains bypass service holds) but NOT
    /// the Promote-AppUpdate operator_hold.json marker.
    /// </summary>
    public bool Emergency { get; init; }
}
