/*
 * Binds a tenant and public device ID to a terminal serial and HID device path.
 */
namespace CydaTro.Core.Payments;

public sealed record HidPaymentBinding(
    string TenantId,
    string PublicDeviceId,
    string TerminalSerial,
    string DevicePath)
{
    /// <summary>
    /// Null or whitespace-only in any field makes it false.
    /// </summary>
    public bool Complete =>
        !string.IsNullOrWhiteSpace(TenantId)
        && !string.IsNullOrWhiteSpace(PublicDeviceId)
        && !string.IsNullOrWhiteSpace(TerminalSerial)
        && !string.IsNullOrWhiteSpace(DevicePath);
}
