namespace CydaTro.Core.Runtime;

/// <summary>
/// Timeout budgets for the service menu's native-bridge round trips.
///
/// Pure and host-agnostic so the one invariant that actually matters - the WEBVIEW bridge
/// outliving the native result it is waiting for - can be pinned WITHOUT a WinForms host.
/// </summary>
public static class ServiceOpenTimeouts
{
    /// <summary>
    /// The NATIVE verify process's OWN wait. Widening the native value is what forces the
    /// bridge timeout below it, so this is the number the relationship is measured against.
    /// </summary>
    public static readonly TimeSpan NativeVerify = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Declared ABOVE <see cref="NativeVerify"/> + transport for ONE reason: the native
    /// result - its outcome and its error code - must ALWAYS reach the grid.
    ///
    /// WHY. If the bridge window closes first, a verify that SUCCEEDED shows as failed on
    /// first view.
    /// </summary>
    /// <remarks>
    /// WHY 25. 25 s clears NativeVerify (20 s) with a margin above
    /// <see cref="MinimumMargin"/>, while still bounding an unplugged lane.
    /// </remarks>
    public const int BridgeCallMs = 25000;

    /// <summary>Budget for refreshing the service menu's info.</summary>
    public static readonly TimeSpan InfoRefresh = TimeSpan.FromSeconds(10);

    /// <summary>True when the bridge round-trip strictly outlasts the native verify it times.</summary>
    public static bool BridgeOutlastsNative
        => TimeSpan.FromMilliseconds(BridgeCallMs) - NativeVerify >= MinimumMargin;

    /// <summary>Safety margin the bridge must keep over the native wait. Not zero, so a budget change cannot shave the relationship back down to a tie.</summary>
    public static readonly TimeSpan MinimumMargin = TimeSpan.FromSeconds(3);
}
