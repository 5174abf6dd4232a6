/*
 * Holds the settings for the bridge access check; only Token and SigningKey must be set, and every
 * other limit has a default that an initializer can override.
 */
namespace CydaTro.Core.Bridge;

/// <summary>
/// Configuratie van de toegangstoets.
/// </summary>
public sealed record LocalBridgeOptions
{
    public required string Token { get; init; }
    public required byte[] SigningKey { get; init; }
    public IReadOnlyCollection<string> AllowedOrigins { get; init; } = ["https://app.cydatro.nl"];
    /// <summary>
    /// When passed to BridgeRouting.Decide, entries match ordinally and exactly, so case or a
    /// trailing slash makes a path miss.
    /// </summary>
    public IReadOnlyCollection<string> AllowedPaths { get; init; } =
    [
        "/bridge/status", "/bridge/devices", "/bridge/camera/capture", "/bridge/print",
        "/bridge/print/status", "/bridge/printer/discover", "/bridge/printer/install",
        // Event-push van booth-events.
        "/bridge/events",
        // Betaal-terminal.
        "/bridge/payment/status", "/bridge/payment/devices", "/bridge/payment/audit",
    ];
    public IReadOnlyCollection<string> AllowedMethods { get; init; } = ["GET", "POST"];
    public TimeSpan ClockSkew { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>Harde plafond vóór enige JSON-verwerking.</summary>
    public int MaxBodyBytes { get; init; } = 256 * 1024;

    /// <summary>
    /// 240 per minute averages four requests per second.
    /// </summary>
    public int MaxRequestsPerMinute { get; init; } = 240;
}
