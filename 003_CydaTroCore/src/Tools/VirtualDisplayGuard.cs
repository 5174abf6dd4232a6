/*
 * Decides whether a virtual display driver action may run, by turning a snapshot of platform,
 * role, authorization and activity facts into a list of block reason codes.
 */
namespace CydaTro.Core.Tools;

public sealed record VirtualDisplayGuardFacts
{
    public bool IsWindows { get; init; }
    public bool IsX64 { get; init; }
    public string Role { get; init; }
    public bool PinAuthorized { get; init; }
    public bool ExplicitConsent { get; init; }
    public bool MaintenanceLock { get; init; }
    public bool SessionActive { get; init; }
    public int PendingCapture { get; init; }
    public int PendingPrint { get; init; }
    public int PendingPayment { get; init; }
    public bool AllowedByAdmin { get; init; }
}

public static class VirtualDisplayGuard
{
    /// <summary>
    /// Every check runs on its own, so all failing conditions are reported together, and an empty
    /// list means the action may go ahead. Example: a non-booth role with one pending print gives
    /// no_capability and print_active.
    /// </summary>
    public static IReadOnlyList<string> Blocks(VirtualDisplayAction action, VirtualDisplayGuardFacts f)
    {
        var blocks = new List<string>();
        // The platform and architecture checks exclude each other: off Windows, only
        // unsupported_platform is added, never both.
        if (!f.IsWindows) blocks.Add("unsupported_platform");
        else if (!f.IsX64) blocks.Add("unsupported_architecture");
        if (f.Role is not ("booth" or "display" or "share_station")) blocks.Add("no_capability");
        if (!f.PinAuthorized) blocks.Add("unauthorized");
        if (!f.ExplicitConsent) blocks.Add("consent_required");
        if (!f.MaintenanceLock) blocks.Add("maintenance_lock_required");
        if (f.SessionActive) blocks.Add("session_active");
        if (f.PendingCapture > 0) blocks.Add("capture_active");
        if (f.PendingPrint > 0) blocks.Add("print_active");
        if (f.PendingPayment > 0) blocks.Add("payment_active");
        // Remove is the only action exempt from AllowedByAdmin, so a driver can still be taken out
        // after it has been disabled.
        if (action != VirtualDisplayAction.Remove && !f.AllowedByAdmin) blocks.Add("not_enabled_in_beheer");
        return blocks;
    }
}
