using System.Text.Json;

namespace CydaTro.Core.Screens;

/// <summary>
/// Typed model of a showroom "welcome" screen.
/// </summary>
public sealed record WelcomeDesign(
    string ScreenId,
    string Role,
    string Layout,
    string FontStack,
    string TextColor,
    string BackgroundColor,
    string BackgroundImage,
    string BackgroundFit,
    IReadOnlyList<string> Videos,
    bool ShowOverlay,
    double OverlayOpacity,
    string StartControl,
    string AccentColor,
    string ButtonBackground,
    string ButtonForeground,
    bool FloatingStart,
    string Headline,
    string Subline,
    string EventLabel,
    string BrandLogo,
    IReadOnlyList<WelcomeBlock> Blocks,
    IReadOnlyList<WelcomeStep> Steps,
    IReadOnlyList<WelcomeExperience> Experiences,
    WelcomeChooser Chooser,
    WelcomeFilmstrip Filmstrip,
    IReadOnlyList<string> UnsupportedTypes)
{
    /// <summary>
    /// Placement of the retailer payment dock; always present, defaulting to <see cref="WelcomePaymentDock.Default"/>.
    /// </summary>
    public WelcomePaymentDock PaymentDock { get; init; } = WelcomePaymentDock.Default;

    /// <summary>
    /// Whether a welcome design allows touch start — true when the effective start control is
    /// <c>touch</c> or <c>both</c>.
    /// </summary>
    public bool TouchStartAllowed => StartControl is "touch" or "both";

    /// <summary>
    /// Whether this design lays out a product card grid rather than the standard single-column welcome.
    /// </summary>
    public bool IsExperienceGrid => Layout == "experience-grid";

    /// <summary>Every non-empty artwork reference for <c>image</c> / <c>logo</c> blocks plus the screen background.</summary>
    public IEnumerable<string> RequiredArtwork =>
        new[] { BackgroundImage }
            .Concat(Blocks.Where(b => b.Type is "image" or "logo")
                .Select(b => b.Src.Length > 0 ? b.Src : (b.Type == "logo" ? BrandLogo : null)))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!)
            .Distinct(StringComparer.Ordinal);

    /// <summary>
    /// Every reference that must resolve before the frame commits: artwork first, then videos.
    /// </summary>
    public IEnumerable<string> RequiredAssets => RequiredArtwork.Concat(Videos).Distinct(StringComparer.Ordinal);
}
