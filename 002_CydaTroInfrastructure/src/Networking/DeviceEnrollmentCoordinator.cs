/*
 * Enrolls the device with the server and keeps the outcome in local storage, falling back to the
 * stored state when the HTTP call fails. SynchronizeAsync calls the API, rejects incomplete
 * responses, saves the response together with an unpair epoch read before the call, then reloads
 * it from the store. Only HttpRequestException triggers the fallback; validation errors and a
 * missing local state propagate to the caller.
 */
namespace CydaTro.Infrastructure.Networking;

public sealed class DeviceEnrollmentCoordinator
{
    private readonly IDeviceEnrollmentApi _api;
    private readonly EnrollmentStateStore _store;

    public DeviceEnrollmentCoordinator(IDeviceEnrollmentApi api, EnrollmentStateStore store) { _api=api; _store=store; }

    public async Task<DeviceEnrollmentResult> SynchronizeAsync(
        string platform,
        string installationRole,
        string appVersion,
        IReadOnlyDictionary<string, object?> hardware,
        CancellationToken cancellationToken = default)
    {
        // Captured before the await so the save receives the epoch as it stood when the request
        // started, not one changed while the call was in flight.
        var requestEpoch = EnrollmentStateStore.CurrentUnpairEpoch;
        try
        {
            var response = await _api.EnrollAsync(platform, installationRole, appVersion, hardware, cancellationToken);
            ValidateResponse(response);
            await _store.SaveResponseAsync(response, cancellationToken, requestEpoch);
            // The result is reloaded rather than built from the response, so callers get exactly
            // what the store holds; a null here means the save did not persist.
            var state = await _store.LoadAsync(cancellationToken)
                ?? throw new InvalidOperationException("Enrollmentstatus kon lokaal niet worden opgeslagen.");
            return new DeviceEnrollmentResult(state, FromServer: true);
        }
        catch (HttpRequestException)
        {
            var local = await _store.LoadAsync(cancellationToken);
            if (local is null) throw;
            return new DeviceEnrollmentResult(local, FromServer: false);
        }
    }

    public Task<LocalEnrollmentState?> LoadLocalAsync(CancellationToken cancellationToken = default)
        => _store.LoadAsync(cancellationToken);

    /// <summary>
    /// "pending" needs enrollment id, pairing code and expiry; "enrolled" needs device and tenant
    /// ids. Status matching is exact and case-sensitive, and any other status passes unchecked.
    /// </summary>
    private static void ValidateResponse(DeviceEnrollResponse response)
    {
        if (response.Status == "pending")
        {
            if (string.IsNullOrWhiteSpace(response.EnrollmentId)) throw new InvalidOperationException("Pending enrollment mist enrollment_id.");
            if (string.IsNullOrWhiteSpace(response.PairingCode)) throw new InvalidOperationException("Pending enrollment mist pairing_code.");
            if (response.PairingExpiresAt is null) throw new InvalidOperationException("Pending enrollment mist pairing_expires_at.");
            return;
        }
        if (response.Status == "enrolled")
        {
            if (string.IsNullOrWhiteSpace(response.DeviceId)) throw new InvalidOperationException("Enrolled device mist device_id.");
            if (string.IsNullOrWhiteSpace(response.TenantId)) throw new InvalidOperationException("Enrolled device mist tenant_id.");
        }
    }
}
