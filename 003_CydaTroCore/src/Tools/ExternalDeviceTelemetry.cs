namespace CydaTro.Core.Tools;

/// <summary>
/// Statische, alleen-lezen telemetriepool voor externe apparaten. Zolang de poel nergens
/// gevuld is, is het integratiebewijs <c>not_performed</c> en wordt er geen kunstmatig TORRINIA-bewijs
/// geproduceerd.
/// </summary>
public static class ExternalDeviceTelemetry
{
    /// <summary>
    /// Volatile means a reader sees the latest reference a writer published, without a lock. Null
    /// means nothing has been reported for that device.
    /// </summary>
    public static volatile object? Lighting;
    public static volatile object? UsbPower;
    public static volatile object? CashInterface2;
    public static volatile object? PayterPsp;
    public static volatile object? WindowsDiagnostics;
    public static volatile object? PrintSpooler;
    public static volatile object? NativeGuest;
    public static volatile object? VirtualBackground;
    public static volatile object? WindowsTuning;

    /// <summary>Bundelt alle apparaatvelden en de pakketmatrix tot één snapshotobject.</summary>
    public static object ToTelemetry() => new
    {
        lighting = Lighting,
        usb_power = UsbPower,
        cash_interface2 = CashInterface2,
        payter_psp = PayterPsp,
        windows_diagnostics = WindowsDiagnostics,
        print_spooler = PrintSpooler,
        native_guest = NativeGuest,
        virtual_background = VirtualBackground,
        windows_tuning = WindowsTuning,
        packaging = ExternalPackages.Matrix,
    };
}
