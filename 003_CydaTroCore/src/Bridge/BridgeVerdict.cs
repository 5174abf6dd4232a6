namespace CydaTro.Core.Bridge;

/// <summary>
/// Uitkomst van de toegangstoets: toegestaan, of geweigerd met één reden.
/// </summary>
public sealed record BridgeVerdict(bool Allowed, BridgeDenyReason Reason)
{
    /// <summary>
    /// One shared instance, and an allowed verdict always carries reason None.
    /// </summary>
    public static readonly BridgeVerdict Ok = new(true, BridgeDenyReason.None);

    public static BridgeVerdict Deny(BridgeDenyReason reason) => new(false, reason);
}
