namespace CydaTro.Core.Runtime;

/// The inputs the machine needs to decide whether a service action may run right now. Collected by
/// the named state machines (pairing, sessie, payment, preflight) rather than being decided in the
/// button handler, so paid/session work never starts from a service surface ("do not start first").
/// Backend-free: no I/O, no clock.
public sealed record ServiceActionInput(
    bool HasPinGrant,
    bool SameGrant,
    bool PanelVisible,
    bool GuestSessionActive,
    bool PaymentPending,
    bool NativeWorkBusy,
    bool MaintenanceActive);

/// Whether a service action is permitted: the fail-closed entry gate. Returns null when allowed, or
/// a short reason code when it is not.
public static class ServiceActionPolicy
{
    /// The block reason for a service action, or null when it may run. Applied on top of the
    /// per-action capability contract (a missing capability is its own permanent block), so a
    /// missing per-device capability surfaces as no-go rather than as a fake success.
    public static string? Block(ServiceActionInput i)
    {
        // Only the first failing check is reported. A missing grant hides every other reason, and
        // the grant checks come before the booth-state checks.
        if (!i.HasPinGrant) return "no_pin_grant"; // fail closed
        // A grant that is held but is not the same one still blocks.
        if (!i.SameGrant) return "grant_changed";
        if (!i.PanelVisible) return "panel_closed";
        if (i.GuestSessionActive) return "guest_session";
        if (i.PaymentPending) return "payment";
        if (i.NativeWorkBusy) return "native_work";
        if (i.MaintenanceActive) return "maintenance";
        return null;
    }
}
