using CydaTro.Infrastructure.Networking;

namespace CydaTro.App;

/// <summary>Hooks the smoke runners set to replace cloud or guest input; all are null in normal use.</summary>
public partial class BoothWindow
{
    /// <summary>The capture mode id of the video message (testimonial).</summary>
    private const string TestimonialPolicyMode = "testimonial";

    /// <summary>The managed start-video media the WebView hands to the local start-video index.</summary>
    private const string StartVideoFilter = "https://app.kiosk-vendor.example/api/public/booth/screen-asset/*";

    /// <summary>A scripted AI job API; when set it replaces the cloud client and is never cached.</summary>
    private INativeAiJobApi? AiSmokeApi { get; set; }

    /// <summary>Picks the AI style in place of a guest tap.</summary>
    private Func<IReadOnlyList<DeviceExperienceNativeAiStyle>, string?>? AiSmokeGuestPick { get; set; }

    /// <summary>Resolves design assets from a fixture instead of the prepared guest set.</summary>
    private Func<string, CancellationToken, Task<string>>? DesignAssetResolverForSmoke { get; set; }
}
