namespace CydaTro.Core.Runtime;

public sealed partial class RemoteCommandProcessor
{
    /// <summary>
    /// Runs one claimed command. A restart or shutdown is first recorded as Scheduled and then
    /// triggered; its outcome is proven later by Reconcile, so it is not acknowledged here. Any
    /// other command runs through the executor, and its outcome is made durable before the ack.
    /// </summary>
    private async Task ExecuteClaimedAsync(
        RemoteCommandEnvelope command, RemoteCommandClass kind, CommandLedgerEntry claimed, CancellationToken ct)
    {
        if (kind is RemoteCommandClass.AppRestart or RemoteCommandClass.MachineRestart or RemoteCommandClass.MachineShutdown)
        {
            try { _ledger.MarkScheduled(claimed.CommandId, _clock.UtcNow); }
            catch (CommandLedgerUnavailableException)
            {
                // Nothing was triggered: the claim ends without a side effect.
                if (TryPersistFinal(claimed.CommandId, RemoteCommandOutcome.Failed("command_ledger_unavailable",
                        new Dictionary<string, object?> { ["executed"] = false })))
                    await TryDeliverAsync(_ledger.Get(claimed.CommandId)!, ct);
                return;
            }
            try
            {
                if (kind == RemoteCommandClass.AppRestart) _executor.RestartApp();
                else _executor.ScheduleOs(kind);
            }
            catch (Exception ex)
            {
                if (TryPersistFinal(claimed.CommandId, RemoteCommandOutcome.Failed("schedule_failed:" + ex.GetType().Name,
                        new Dictionary<string, object?> { ["executed"] = false })))
                    await TryDeliverAsync(_ledger.Get(claimed.CommandId)!, ct);
            }
            return;
        }

        RemoteCommandOutcome outcome;
        try { outcome = await _executor.ExecuteAsync(command, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { outcome = RemoteCommandOutcome.Failed("execution_failed:" + ex.GetType().Name); }
        if (TryPersistFinal(claimed.CommandId, outcome))
            await TryDeliverAsync(_ledger.Get(claimed.CommandId)!, ct);
    }
}
