using System.Text.RegularExpressions;

namespace CydaTro.Core.Screenshots;

/// <summary>
/// What the booth screen shows at the moment a remote screenshot is asked for. TargetVisible is
/// true when the capture surface is visible with a nonzero size.
/// </summary>
public sealed record ScreenCaptureState(
    bool Ready,
    bool ServiceOpen,
    bool PinPrompt,
    bool ServiceMenuOpen,
    bool TargetVisible,
    bool Minimized = false,
    bool Error = false);

/// <summary>
/// Privacy rules for remote screenshots: which request ids are accepted and which screen states
/// refuse a capture.
/// </summary>
public static partial class ScreenCapturePolicy
{
    /// <summary>The request owner is verified with the active-config check before any upload.</summary>
    public const bool RequiresTerminalSafeProbe = true;

    /// <summary>1 to 64 characters of letters, digits, '-' and '_'.</summary>
    public static bool IsValidRequestId(string? requestId) =>
        requestId is not null && RequestId().IsMatch(requestId);

    /// <summary>
    /// Null when a capture may be taken; otherwise the refusal code. Service views and the PIN
    /// prompt are never captured.
    /// </summary>
    public static string? Refusal(ScreenCaptureState state)
    {
        if (!state.Ready) return "target_not_ready";
        if (state.ServiceOpen || state.PinPrompt || state.ServiceMenuOpen) return "native_service_view_open";
        if (!state.TargetVisible) return "target_hidden";
        if (state.Minimized) return "window_minimized";
        if (state.Error) return "target_error";
        return null;
    }

    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$")]
    private static partial Regex RequestId();
}
