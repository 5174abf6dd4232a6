using CydaTro.Core.Hardware;

namespace CydaTro.Core.Cameras;

/// <summary>
/// Provider-neutral identity of a live webcam source. A preview for the same
/// identity may survive a route update without closing/reopening. A fresh
/// process, device change, enrollment change, WebView ownership transition,
/// or source-setting replacement forms a new route and tears down before the
/// next source is admitted.
/// </summary>
public sealed record WebcamRoute(
    string Tenant,
    string Device,
    string Enrollment,
    long Epoch,
    bool WebViewOwnsCamera,
    CameraSettings Settings)
{
    /// <summary>
    /// Record equality compares every member, so a change in tenant, device, enrollment, epoch,
    /// ownership or settings forces teardown. A null selection accepts any active index.
    /// </summary>
    public bool CanRetain(WebcamRoute? current, int? activeIndex, int? selectedIndex, bool fresh)
        => this == current && !WebViewOwnsCamera && fresh && activeIndex is not null &&
           (selectedIndex is null || activeIndex == selectedIndex);
}
