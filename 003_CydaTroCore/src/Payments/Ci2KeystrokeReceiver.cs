namespace CydaTro.Core.Payments;

/// <summary>Keystroke-intake window identity and classification (spec §4.4/§4.5);
/// pure functions so the delicate rules are unit-testable off-machine.
/// The tablet-collision classification is the Kiosk's job —
/// this only decides whether a foreign known window NAME may ever count.</summary>
public static class Ci2KeystrokeReceiver
{
    /// <summary>Payment-state titles (set by the Kiosk on state transitions).
    /// "CydaTro" is the fallback name only — never a payment window.</summary>
    public const string Idle = "CydaTro";
    public const string Start = "CydaTro - START";
    public const string SharePrint = "CydaTro - SHARE + PRINT";

    /// <summary>The receiver window title for the state; the idle name for a
    /// state where the trigger must not be hijacked (the idle name only passes
    /// the identity check, carrying no authority).</summary>
    public static string Title(State s)
    {
        // Same gates in the same order as RejectReason, so a non-idle title appears exactly when
        // RejectReason returns null.
        if (!s.KeystrokeKeyMode || s.ServiceMenuOpen || !s.PaymentAllowed || s.PaymentPending)
        {
            return Idle;
        }
        // The trigger is compared ordinally; any value other than "print" is treated as the start
        // trigger.
        if (s.Trigger == "print")
        {
            // A print trigger ignores GuestSessionActive and depends only on the share screen.
            return s.ShareScreen ? SharePrint : Idle;
        }
        return s.GuestSessionActive ? Idle : Start;
    }

    /// <summary>First failing gate of a foreground key (checked after the
    /// process/identity/key matching); null passes. "not_share_screen" is a
    /// print trigger outside the share screen. The reasons travel the one
    /// file channel back.</summary>
    public static string? RejectReason(State s)
    {
        // Only the first failing gate is reported; e.g. an open service menu with a pending
        // payment reports "service_menu".
        if (!s.KeystrokeKeyMode)
        {
            return "keystroke_off";
        }
        if (s.ServiceMenuOpen)
        {
            return "service_menu";
        }
        if (!s.PaymentAllowed)
        {
            return "not_ready";
        }
        if (s.PaymentPending)
        {
            return "payment_busy";
        }
        if (s.Trigger == "print")
        {
            return s.ShareScreen ? null : "not_share_screen";
        }
        return s.GuestSessionActive ? "session_busy" : null;
    }

    /// <summary>Observed kiosk conditions; ServiceMenuOpen also covers the
    /// manual (per-keypress) test screen and a missing owner-cash count.
    /// PaymentAllowed is the effective pricing overlay.</summary>
    public sealed record State(
        bool KeystrokeKeyMode,
        string Trigger,
        bool ServiceMenuOpen,
        bool GuestSessionActive,
        bool PaymentPending,
        bool ShareScreen,
        bool PaymentAllowed);
}
