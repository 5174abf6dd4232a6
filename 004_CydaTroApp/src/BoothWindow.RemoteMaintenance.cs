
namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>Lease id of the remote maintenance hold in effect, or null.</summary>
    private string? _remoteMaintenanceLease;

    /// <summary>
    /// Takes the booth's maintenance slot for a remote spooler restart. Returns the lease id, or
    /// null with the reason when a hold is active already or the booth is busy.
    /// </summary>
    private string? TryLockForRemoteMaintenance(TimeSpan ttl, out string? reason)
    {
        if (_remoteMaintenanceLease is not null || _toolMaintenanceLock)
        {
            reason = "maintenance_active";
            return null;
        }
        if (!_activity.TryEnterMaintenance(DateTimeOffset.UtcNow, out var busy))
        {
            reason = busy;
            return null;
        }
        _toolMaintenanceLock = true;
        _remoteMaintenanceLease = Guid.NewGuid().ToString("N");
        reason = null;
        AppendRuntimeLog($"Onderhoudspoort: booth vergrendeld (max {ttl.TotalSeconds:0}s)");
        WriteAppStatus();
        return _remoteMaintenanceLease;
    }

    /// <summary>Releases the hold taken by <see cref="TryLockForRemoteMaintenance"/>; another lease is left alone.</summary>
    private void UnlockAfterRemoteMaintenance(string lease)
    {
        if (!string.Equals(_remoteMaintenanceLease, lease, StringComparison.Ordinal)) return;
        _remoteMaintenanceLease = null;
        _activity.ExitMaintenance();
        _toolMaintenanceLock = false;
        AppendRuntimeLog("Onderhoudspoort: booth vrijgegeven");
        WriteAppStatus();
    }
}
