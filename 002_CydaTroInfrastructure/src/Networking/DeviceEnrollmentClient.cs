/*
 * Declares the device enrollment call as an interface so callers can use a substitute. It sends
 * the platform, role, app version and hardware details.
 */
using System.Net.Http.Json;
using CydaTro.Core.Runtime;
using CydaTro.Core.Serial;

namespace CydaTro.Infrastructure.Networking;

/// <summary>Mockable seam for device enrollment.</summary>
public interface IDeviceEnrollmentApi
{
    Task<DeviceEnrollResponse> EnrollAsync(
        string platform, string installationRole, string appVersion,
        IReadOnlyDictionary<string, object?> hardware, CancellationToken cancellationToken = default);
}
