/*
 * Immutable record pairing a media label with its paper dimensions.
 */
namespace CydaTro.Core.Printing;

/// <summary>
/// Sizes are hundredths of an inch: 600 means 6 inches.
/// </summary>
public sealed record DnpMediaSize(
    string Label,
    int WidthHundredthsInch,
    int HeightHundredthsInch);
