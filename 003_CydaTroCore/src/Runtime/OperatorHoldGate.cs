namespace CydaTro.Core.Runtime;

/// <summary>
/// Pure decision: which holds block app restart. Any present hold is blocking here
/// (Cockpit/recovery), while the tray's desktop-stop path relies on app-process presence.
/// </summary>
public static class OperatorHoldGate
{
    /// <summary>
    /// Ignores the kind: desktop_pause blocks here even with no app process running, unlike the
    /// two-argument overload. Only a null hold allows a restart.
    /// </summary>
    public static bool BlocksAppRestart(OperatorHold? hold)
        => hold is not null;

    /// <summary>
    /// Tray reconcile: <c>stopped</c> always blocks; <c>desktop_pause</c> blocks only while
    /// the desktop-owned app process is still running. After native desktop stop exits on a
    /// self-consumed boundary, the marker has no durable owner — the tray's launch path
    /// consumes it once, then normal crash-restart applies. The Cockpit Stop/Start control
    /// is the ongoing guard when the operator keeps the app closed.
    /// </summary>
    public static bool BlocksAppRestart(OperatorHold? hold, bool appProcessRunning)
        => hold is { } h && (h.Kind != "desktop_pause" || appProcessRunning);
}
