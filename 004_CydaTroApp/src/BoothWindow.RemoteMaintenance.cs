using CydaTro.Core.Runtime;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// Takes the booth's maintenance slot for a remote spooler restart through the lease state
    /// (<see cref="_remoteMaintenance"/>). Returns the lease id, or null with the reason when a hold
    /// is active already or the booth is busy (<see cref="RemoteMaintenanceGate.AppBlockReason"/> over the observed facts).
    /// </summary>
    private string? TryLockForRemoteMaintenance(TimeSpan ttl, out string? reason)
    {
        var gate = CurrentConfigGate();
        reason = RemoteMaintenanceGate.AppBlockReason(new(gate.GuestSessionActive, gate.PaymentPending, gate.NativeWorkBusy,
            _toolMaintenanceLock || _activity.MaintenanceActive, ServiceMenuOpenAnywhere, _printWatcher?.HasActiveJobs ?? false,
            ActivitySnapshot().PendingPrint, _remoteMaintenance.Held));
        if (reason is not null) return null;
        string? busy = null;
        var lease = _remoteMaintenance.TryGrant(DateTimeOffset.UtcNow, ttl,
            () => !_toolMaintenanceLock && _activity.TryEnterMaintenance(DateTimeOffset.UtcNow, out busy));
        if (lease is null)
        {
            reason = busy ?? "maintenance_active";
            return null;
        }
        _toolMaintenanceLock = true;
        reason = null;
        AppendRuntimeLog($"Onderhoudspoort: booth vergrendeld (max {ttl.TotalSeconds:0}s)");
        WriteAppStatus();
        return lease;
    }

    /// <summary>Releases the hold taken by <see cref="TryLockForRemoteMaintenance"/>; another lease is left alone.</summary>
    private void UnlockAfterRemoteMaintenance(string lease)
    {
        if (!_remoteMaintenance.Release(lease, () =>
            {
                _activity.ExitMaintenance();
                _toolMaintenanceLock = false;
            }))
            return;
        AppendRuntimeLog("Onderhoudspoort: booth vrijgegeven");
        WriteAppStatus();
    }
}
