using System.Runtime.InteropServices;
using System.Windows;

namespace CydaTro.App;

/// <summary>Helper → kiosk request on a maintenance ticket pipe: the ticket id and the action verb.</summary>
internal sealed record TicketRequest(string Ticket, string Action);

/// <summary>
/// Kiosk → helper reply on a maintenance ticket pipe: whether the ticket was redeemed, the refusal
/// reason, and the booth activity the helper must weigh before it acts.
/// </summary>
internal sealed record TicketReply(
    bool Ok,
    string? Reason,
    bool SessionActive,
    int PendingCapture,
    int PendingPrint,
    int PendingPayment,
    bool Allowed);

/// <summary>Win32 named-pipe peer lookups, used to tie a pipe to the process on its other end.</summary>
internal static class PipeNative
{
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint serverProcessId);
}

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
