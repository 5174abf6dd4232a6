namespace CydaTro.Core.Bridge;

/// <summary>Why the bridge refused a request; None when allowed.</summary>
public enum BridgeDenyReason
{
    None, NotLoopback, MethodNotAllowed, PathNotAllowed, OriginNotAllowed, BodyTooLarge, RateLimited,
    MissingHeaders, BadToken, StaleTimestamp, ReplayedNonce, BadSignature
}

/// <summary>Where the bridge sends a request path.</summary>
public enum BridgeRoute { Reject, LocalPublic, ForwardToApp }
