namespace CydaTro.Core.Offline;

/// <summary>The notice on the guest screen while the guest view is not shown; None shows no text.</summary>
public enum GuestNotice
{
    None, Loading, Starting, Verifying, KioskBooting, LocalStarting, LocalBooting, LocalFailed, LocalRecovery,
    NeedsRecovery, NotPrepared, NoConnection, OnlineRetrying, OnlineStalled, Unreachable, SystemNotReady,
    RendererLost, LocalRendererLost, GuestUnavailable, Error
}
