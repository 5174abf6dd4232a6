namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Outcome of an enrollment config apply: Applied went durable; Deferred means the apply
/// could not be completed yet.
/// </summary>
public enum ConfigApplyTxResult
{
    Applied,
    /// <summary>
    /// Not an error: the apply is simply not completed yet.
    /// </summary>
    Deferred
}
