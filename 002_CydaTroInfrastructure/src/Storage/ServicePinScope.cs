/*
 * Holds the device, tenant and Windows user under which a stored service verification applies.
 */
namespace CydaTro.Infrastructure.Storage;

/// <summary>Scope waarbinnen een op het apparaat opgeslagen serviceverificatie geldig is.</summary>
public sealed record ServicePinScope(string DeviceId, string TenantId, string WindowsUser)
{
    /// <summary>
    /// Returns null if any part is null or whitespace; the user is uppercased invariantly, so
    /// "Booth" and "BOOTH" give equal records.
    /// </summary>
    public static ServicePinScope? Create(string? deviceId, string? tenantId, string? windowsUser)
        => !string.IsNullOrWhiteSpace(deviceId) && !string.IsNullOrWhiteSpace(tenantId) && !string.IsNullOrWhiteSpace(windowsUser)
            ? new ServicePinScope(deviceId, tenantId, windowsUser.ToUpperInvariant())
            : null;
}
