namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Outcome of a screenshot delivery attempt.
/// </summary>
public sealed record ScreenshotDeliveryResult(bool Delivered, int Status, string Code);
