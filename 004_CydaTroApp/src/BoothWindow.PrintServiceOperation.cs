/*
 * Ties one elevated spooler-restart helper run to the service operation fence that started it.
 * RunHelperAsync checks the fence on the UI thread and starts the app's own executable elevated,
 * passing the ticket id, the pipe name and this process id. It then binds the ticket to the
 * helper's process id and waits for the helper to exit. WaitForExitAndEndMaintenanceAsync disposes
 * a pending helper and then ends maintenance on the dispatcher.
 */
using System.Diagnostics;
using CydaTro.Core.Runtime;
using CydaTro.Core.Tools;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>One elevated spooler-restart helper run, bound to the service operation fence that started it.</summary>
    private sealed class SpoolerRestartRun
    {
        private readonly BoothWindow _owner;

        public SpoolerRestartRun(
            BoothWindow owner,
            ServiceOperationFence fence,
            MaintenanceTicket ticket,
            string pipeName,
            CancellationTokenSource cancellation)
        {
            _owner = owner;
            Fence = fence;
            Ticket = ticket;
            PipeName = pipeName;
            Cancellation = cancellation;
        }

        public ServiceOperationFence Fence { get; }

        public MaintenanceTicket Ticket { get; }

        public string PipeName { get; }

        public CancellationTokenSource Cancellation { get; }

        public Process? Helper { get; private set; }

        public async Task<int> RunHelperAsync()
        {
            // The fence check reads window state, so it runs on the dispatcher. Both a stale fence
            // and a failed start return -1.
            if (!await _owner.Dispatcher.InvokeAsync(IsCurrent))
            {
                return -1;
            }

            // UseShellExecute together with the "runas" verb asks Windows to start the helper
            // elevated.
            var startInfo = new ProcessStartInfo(Environment.ProcessPath!, $"--spooler-restart {Ticket.Id} {PipeName} {Environment.ProcessId}")
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            var process = Process.Start(startInfo);
            if (process is null)
            {
                return -1;
            }

            Helper = process;
            // The ticket is bound to the helper's process id before waiting, while the process is
            // still running.
            _owner._ticketBroker.Bind(Ticket.Id, process.Id);
            await process.WaitForExitAsync(Cancellation.Token);
            return process.ExitCode;
        }

        public bool IsCurrent() => _owner.IsCurrentServiceDeviceOperation(Fence, false);

        /// <summary>
        /// Maintenance mode and the tool lock are always released. The restart button is re-enabled
        /// only if this run's fence is still current, so a newer operation keeps its own button
        /// state.
        /// </summary>
        public void EndMaintenance()
        {
            _owner._activity.ExitMaintenance();
            _owner._toolMaintenanceLock = false;
            if (_owner.IsCurrentServiceDeviceOperation(Fence, false))
            {
                _owner.ServiceSpoolerRestartButton.IsEnabled = true;
            }
            _owner.WriteAppStatus();
        }

        public async Task WaitForExitAndEndMaintenanceAsync(Process pending)
        {
            try
            {
                // The finally block disposes the process and ends maintenance even if the wait
                // throws, running EndMaintenance on the dispatcher because it touches UI controls.
                await pending.WaitForExitAsync();
            }
            finally
            {
                pending.Dispose();
                await _owner.Dispatcher.InvokeAsync(EndMaintenance);
            }
        }
    }
}
