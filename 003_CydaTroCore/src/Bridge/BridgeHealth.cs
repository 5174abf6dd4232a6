using System.Text.Json.Serialization;
using CydaTro.Core.Hardware;

namespace CydaTro.Core.Bridge;

/// <summary>Why the paid flow may or may not route through the bridge. Each
/// refusal is a distinct user problem, so each gets its own recovery — never a
/// single "bridge unavailable".</summary>
public enum BridgeGateRefusal
{
    None,
    BridgeNotRequired,        // no bridge needed, paid session allowed
    BridgeMissing,            // not installed
    BridgeStale,              // installed but heartbeat missing or too old
    BridgeVersionUnsupported,
    WrongBooth,               // enrolled as a different device
    InputNoGo,                // local input contract says no-go
    HardwareTestMissing,
}

public readonly record struct BridgeGateVerdict(bool AllowPaidSession, BridgeGateRefusal Reason)
{
    public bool NoGo => !AllowPaidSession;
}

/// <summary>Bridge-presence contract: decides whether the App's paid session
/// may route through the bridge.</summary>
public static class BridgeAvailability
{
    public static readonly TimeSpan HeartbeatMaxAge = TimeSpan.FromSeconds(45);
    public const string MinimumAgentVersion = "1.0.0";

    /// <summary>The complete gate.</summary>
    public static BridgeGateVerdict Evaluate(
        bool bridgeRequired, BridgePresence presence, string expectedPublicDeviceId,
        LocalInputConfig input, long nowMs)
    {
        // Checks run in order and the first failure is the reported reason, so a bridge that is
        // both stale and wrongly enrolled reports BridgeStale.
        if (!bridgeRequired) return new BridgeGateVerdict(true, BridgeGateRefusal.BridgeNotRequired);
        if (presence is null || !presence.Installed)
            return new BridgeGateVerdict(false, BridgeGateRefusal.BridgeMissing);
        // An age equal to the limit still passes: now 100000 and beat 55000 give 45000, not stale.
        if (presence.LastHeartbeatAtMs is not { } beat || nowMs - beat > (long)HeartbeatMaxAge.TotalMilliseconds)
            return new BridgeGateVerdict(false, BridgeGateRefusal.BridgeStale);
        if (!SupportsVersion(presence.AgentVersion))
            return new BridgeGateVerdict(false, BridgeGateRefusal.BridgeVersionUnsupported);
        // Match is ordinal and case-sensitive. A blank expected id refuses even when the bridge
        // reports the same id.
        if (!string.Equals(presence.PublicDeviceId, expectedPublicDeviceId, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(expectedPublicDeviceId))
            return new BridgeGateVerdict(false, BridgeGateRefusal.WrongBooth);
        if (LocalInputContract.State(input, devicePresent: true, presence.HardwareTestPassed)
            == LocalInputState.NoGo)
            return new BridgeGateVerdict(false, BridgeGateRefusal.InputNoGo);
        if (input.Type != default && !presence.HardwareTestPassed)
            return new BridgeGateVerdict(false, BridgeGateRefusal.HardwareTestMissing);
        return new BridgeGateVerdict(true, BridgeGateRefusal.None);
    }

    /// <summary>
    /// TryParse needs at least major.minor, so null, "1" and "v1.2" are refused, and "1.0" ranks
    /// below "1.0.0".
    /// </summary>
    public static bool SupportsVersion(string? version)
        => Version.TryParse((version ?? string.Empty).Trim(), out var parsed)
           && parsed >= Version.Parse(MinimumAgentVersion);
}

/// <summary>Local App port: 17812 only when the bridge service is known to be
/// absent, otherwise 17813.</summary>
public static class BridgePortPolicy
{
    /// <summary>
    /// An unknown (null) installation state takes 17813, the same as installed.
    /// </summary>
    public static int AppPort(bool? serviceInstalled) => serviceInstalled == false ? 17812 : 17813;
}
