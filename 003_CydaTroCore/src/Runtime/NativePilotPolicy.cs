namespace CydaTro.Core.Runtime;

/// Pure decision rules for the native guest owner. Platform process I/O lives
/// in the client, whose proof markers verify the exact pinned native artifact
/// on a booth; these rules are proven without a GUI or a display session.
public sealed record NativePilotStatus(NativePilotState State, string Reason)
{
    /// <summary>
    /// Every state except the enum's zero value owns the guest, including Blocked.
    /// </summary>
    public bool OwnsGuest => State != default;
    public bool BlocksAdmission => State == NativePilotState.Blocked;
}

public static class NativePilotPolicy
{
    /// paid=false is the venue-free loop; true admits through the native online
    /// machines. Cash2 keyboard payment and Wi-Fi/VPN QR payment are native;
    /// every remaining route keeps web.
    public static NativePilotStatus Evaluate(
        bool installOptIn, bool paid, bool cash2KeystrokeNative,
        bool qrNative = false, bool terminalNative = false)
    {
        // Opt-in outranks everything, and free sessions are ready whatever the payment routes.
        // When several native routes are true, Cash2 wins over QR and QR over terminal, and only
        // the Dutch reason text differs.
        if (!installOptIn)
            return new NativePilotStatus(NativePilotState.Off, "Niet ingeschakeld bij installatie");
        if (!paid)
            return new NativePilotStatus(
                NativePilotState.Ready, "Gratis sessies, eigen Windows-gastscherm");
        if (cash2KeystrokeNative)
            return new NativePilotStatus(
                NativePilotState.Ready, "Cash2-uitgifte, eigen Windows-gastscherm");
        if (qrNative)
            return new NativePilotStatus(
                NativePilotState.Ready, "QR-betaling, eigen Windows-gastscherm");
        if (terminalNative)
            return new NativePilotStatus(
                NativePilotState.Ready, "Terminalroute aangesloten; gereedheid en servertegoed blijven vereist");
        // A paid booth with no native route ends here as Blocked, which BlocksAdmission reports.
        return new NativePilotStatus(
            NativePilotState.Blocked,
            "Deze betaalvorm is in de zelfstandige pilot niet aangesloten; er wordt niet afgerekend");
    }
}
