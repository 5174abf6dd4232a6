/*
 * Fixed source identifiers; IsProtocolSource matches exactly and case-sensitively, returning false
 * for null or any other string.
 */
namespace CydaTro.Core.Payments;

public static class PaymentInputSources
{
    public const string Ci2 = "ci2";
    public const string PayterPsp = "payter_psp";
    public const string UsbTerminalKey = "usb-terminal-key";

    public static bool IsProtocolSource(string? s)
        => s == Ci2 || s == PayterPsp || s == UsbTerminalKey;
}
