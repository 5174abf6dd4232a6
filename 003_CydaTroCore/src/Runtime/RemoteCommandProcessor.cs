using System.Text.Json;

namespace CydaTro.Core.Runtime;

/// <summary>
/// Bounded durable command cycle run from the heartbeat tick:
/// fetch -> queue -> ledger claim -> busy gate -> execute/defer ->
/// durable MarkFinal -> ack/delivered -> remove. A crash before finalization
/// never blindly re-executes side effects; the heartbeat tick is never blocked
/// beyond one bounded command cycle.
/// </summary>
public sealed partial class RemoteCommandProcessor
{
    /// <summary>How long after a planned execution point to wait for proof.</summary>
    public static readonly TimeSpan RestartObserveTimeout = TimeSpan.FromMinutes(10);

    private readonly IRemoteCommandTransport _transport;
    private readonly IRemoteCommandQueue _queue;
    private readonly IRemoteCommandExecutor _executor;
    private readonly RemoteCommandLedger _ledger;
    private readonly IRuntimeClock _clock;
    private readonly Func<BoothActivitySnapshot> _activity;
    /// <summary>
    /// Outcomes whose MarkFinal failed, keyed by command id. They live in memory only, so after a
    /// process exit the non-final claim goes through Reconcile instead.
    /// </summary>
    private readonly Dictionary<string, RemoteCommandOutcome> _unsaved = new(StringComparer.Ordinal);

    public RemoteCommandProcessor(
        IRemoteCommandTransport transport,
        IRemoteCommandQueue queue,
        IRemoteCommandExecutor executor,
        RemoteCommandLedger ledger,
        IRuntimeClock clock,
        Func<BoothActivitySnapshot> activity)
    {
        _transport = transport; _queue = queue; _executor = executor;
        _ledger = ledger; _clock = clock; _activity = activity;
    }

    public string? LastDeferral { get; private set; }
    public RemoteAck? LastDelivered { get; private set; }
    public string? LastDeliveredType { get; private set; }
    public DateTimeOffset? LastDeliveredAt { get; private set; }

    public async Task<RemoteCycleResult> RunOnceAsync(CancellationToken ct)
    {
        IReadOnlyList<RemoteCommandEnvelope> fetched;
        try
        {
            fetched = await _transport.FetchAsync(ct);
        }
        catch (RemoteAuthRevokedException ex)
        {
            // Retryable separates a temporary credential problem from a revoked one.
            return ex.Retryable ? RemoteCycleResult.CredentialRetryable : RemoteCycleResult.CredentialRevoked;
        }
        catch (Exception ex)
            when ((ex is HttpRequestException or TimeoutException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // Transient offline: retry the next tick.
            return RemoteCycleResult.Offline;
        }

        // Fetched commands are stored before any processing. Save errors are not caught here and
        // end the cycle.
        foreach (var command in fetched)
            await _queue.SaveAsync(command, ct);

        try
        {
            // Pending outcomes from earlier cycles are delivered before any new command is
            // claimed.
            await DeliverUndeliveredAsync(ct);
            await ProcessQueueAsync(ct);
        }
        catch (RemoteAuthRevokedException ex)
        {
            return ex.Retryable ? RemoteCycleResult.CredentialRetryable : RemoteCycleResult.CredentialRevoked;
        }
        return RemoteCycleResult.Processed;
    }

    /// <summary>Deliver final results that the ledger holds but the server has not
    /// accepted. An un-finalized claim from a prior crash is reconciled first and
    /// delivered once it is final.</summary>
    private async Task DeliverUndeliveredAsync(CancellationToken ct)
    {
        foreach (var stored in _ledger.Undelivered())
        {
            if (stored.State != CommandLedgerState.Final)
            {
                // Outcome survived in memory only (durable write had failed at the
                // time): retry the durable write before any delivery.
                if (_unsaved.TryGetValue(stored.CommandId, out var held))
                {
                    // If the durable write fails again, nothing is delivered for this command in
                    // this cycle.
                    if (!TryPersistFinal(stored.CommandId, held))
                        continue;
                }
                else
                {
                    Reconcile(stored);
                }
            }
            // The entry is read again because Reconcile or TryPersistFinal may have finalized it.
            // If SafeMarkFinal failed, the state is still not Final and delivery waits.
            var entry = _ledger.Get(stored.CommandId);
            if (entry?.State == CommandLedgerState.Final)
                await TryDeliverAsync(entry, ct);
        }
    }

    private bool TryPersistFinal(string commandId, RemoteCommandOutcome outcome)
    {
        try
        {
            _ledger.MarkFinal(commandId, outcome.Status, outcome.Error, outcome.Result, _clock.UtcNow);
            _unsaved.Remove(commandId);
            return true;
        }
        catch (CommandLedgerUnavailableException)
        {
            // Non-durable final outcomes are never acknowledged: keep it in memory
            // (never a second execution) and surface the reason for health.
            _unsaved[commandId] = outcome;
            // The deferral reason identifies the command whose outcome is held.
            LastDeferral = commandId + ":outcome_not_durable_ack_held";
            return false;
        }
    }

    private void SafeMarkFinal(string commandId, string status, string? error, IDictionary<string, object>? result)
    {
        try { _ledger.MarkFinal(commandId, status, error, result, _clock.UtcNow); }
        catch (CommandLedgerUnavailableException) { /* retried next cycle; never acked */ }
    }

    private void Reconcile(CommandLedgerEntry entry)
    {
        var now = _clock.UtcNow;
        // A scheduled time is the point the effect was planned for, so it is preferred over the
        // claim time as the baseline. For example, with a baseline of 10:00, a process start at
        // 10:02 proves the restart; with no newer start, the entry stays claimed until 10:10 and
        // then fails.
        var claimedBaseline = entry.ScheduledAt ?? entry.ClaimedAt;
        var cls = _executor.Classify(entry.Type);
        var baseEvidence = new Dictionary<string, object?>
        {
            ["claimed_at"] = entry.ClaimedAt.ToString("O"),
            ["scheduled_at"] = entry.ScheduledAt?.ToString("O"),
        };

        switch (cls)
        {
            case RemoteCommandClass.AppRestart:
                // Recovery can prove a restart only by observing a newer process
                // start in this (recovered) process.
                if (_clock.ProcessStartedUtc > claimedBaseline)
                {
                    baseEvidence["executed"] = true;
                    baseEvidence["observed"] = "app_process_restarted";
                    baseEvidence["process_started_at"] = _clock.ProcessStartedUtc.ToString("O");
                    SafeMarkFinal(entry.CommandId, "done", null, baseEvidence);
                }
                else if (now - claimedBaseline >= RestartObserveTimeout)
                {
                    // An entry that reached Scheduled reports executed=false with
                    // restart_not_observed. Any other state reports executed="unknown" with
                    // outcome_uncertain_after_crash.
                    baseEvidence["executed"] = entry.State == CommandLedgerState.Scheduled ? false : "unknown";
                    SafeMarkFinal(entry.CommandId, "failed",
                        entry.State == CommandLedgerState.Scheduled ? "restart_not_observed"
                                                                      : "outcome_uncertain_after_crash",
                        baseEvidence);
                }
                // else: keep observing; the command is never reported as queued.
                break;

            case RemoteCommandClass.OsRestart:
            case RemoteCommandClass.OsShutdown:
                if (_clock.OsBootedUtc > claimedBaseline)
                {
                    // A later boot is observed; its cause is not verified here.
                    baseEvidence["executed"] = "later_boot_observed_cause_unverified";
                    baseEvidence["observed"] = "later_os_boot_observed";
                    baseEvidence["os_booted_at"] = _clock.OsBootedUtc.ToString("O");
                    SafeMarkFinal(entry.CommandId, "done", null, baseEvidence);
                }
                else if (now - claimedBaseline >= RestartObserveTimeout)
                {
                    // No boot was observed. Never invent/simulate a restart: exact
                    // failure with the evidence known.
                    baseEvidence["executed"] = entry.State == CommandLedgerState.Scheduled ? false : "unknown";
                    SafeMarkFinal(entry.CommandId, "failed",
                        entry.State == CommandLedgerState.Scheduled ? "restart_not_observed"
                                                                      : "outcome_uncertain_after_crash",
                        baseEvidence);
                }
                // else: keep observing within the window (claimed stays held).
                break;

            case RemoteCommandClass.ReadOnly:
            case RemoteCommandClass.ConfigApply:
                // For these classes the claim is released instead of finalized.
                try { _ledger.ReleaseReadOnlyClaim(entry.CommandId, now); }
                catch (CommandLedgerUnavailableException) { /* retried next cycle */ }
                break;

            // Other classes cannot prove their effect after a crash, so they fail as uncertain and
            // are never run a second time.
            default:
                baseEvidence["executed"] = "unknown";
                SafeMarkFinal(entry.CommandId, "failed", "outcome_uncertain_after_crash", baseEvidence);
                break;
        }
    }

    private async Task ProcessQueueAsync(CancellationToken ct)
    {
        // Only the most recent deferral reason of this pass is kept.
        LastDeferral = null;
        var pending = await _queue.LoadPendingAsync(ct);
        // Server status is requested for at most 20 unclaimed commands per cycle. The rest stay
        // pending for later cycles.
        var candidates = pending.Where(c => _ledger.Get(c.CommandId) is null)
                                .Select(c => c.CommandId).Take(20).ToList();
        IReadOnlyDictionary<string, string?>? serverStatus = null;
        if (candidates.Count > 0)
        {
            try { serverStatus = await _transport.GetServerStatusesAsync(candidates, ct); }
            catch (RemoteAuthRevokedException) { throw; }
            catch (Exception ex)
                when ((ex is HttpRequestException or TimeoutException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                // Server cancel authority unavailable this cycle: fail closed by
                // deferring (commands stay pending) - the device never executes
                // what it cannot verify the server has not withdrawn.
                LastDeferral = "server_status_unavailable";
                return;
            }
        }

        foreach (var command in pending)
        {
            ct.ThrowIfCancellationRequested();
            var entry = _ledger.Get(command.CommandId);
            if (entry is not null)
            {
                // A claimed entry that is not yet delivered stays queued; DeliverUndeliveredAsync
                // owns its ack.
                if (entry.Delivered)
                    await _queue.RemoveAsync(command.CommandId, ct);
                continue;
            }

            // Admitted = created AND the current server status permits execution:
            // withdrawn/cancelled means terminal refusal, the server decision wins.
            // A command whose server status was not checked this cycle stays pending.
            if (serverStatus is null || !candidates.Contains(command.CommandId))
                continue;

            // A missing status leaves the value null, and that null is what RefusalReason decides
            // on.
            serverStatus.TryGetValue(command.CommandId, out var serverStatusValue);
            var refusal = RemoteCommandWithdrawal.RefusalReason(serverStatusValue);
            if (refusal is not null)
            {
                await FinishWithoutSideEffectAsync(command, "failed", refusal, ct);
                continue;
            }

            // A ledger rebuilt after corruption cannot show whether an older command was already
            // claimed or run, so any command created before that recovery point fails without a
            // side effect.
            if (_ledger.RecoveredFromCorruptionAt is { } deviceRecoveredAt &&
                command.CreatedAt < deviceRecoveredAt)
            {
                await FinishWithoutSideEffectAsync(
                    command,
                    "failed",
                    "command_ledger_recovered_cannot_verify",
                    ct);
                continue;
            }

            // Admission: still valid at this admission instant. An expired command
            // records that nothing was possible; it never executes and never
            // silently disappears.
            if (command.ExpiresAt <= _clock.UtcNow)
            {
                await FinishWithoutSideEffectAsync(command, "expired", "command_expired", ct);
                continue;
            }

            var kind = _executor.Classify(command.Type);
            if (kind == RemoteCommandClass.Unsupported)
            {
                await FinishWithoutSideEffectAsync(command, "failed", "unsupported:" + command.Type, ct);
                continue;
            }

            // Only side-effect commands are deferred while the booth is busy;
            // forced commands are never deferred.
            if (kind is not (RemoteCommandClass.ResultReport or RemoteCommandClass.ConfigApply) && !IsForced(command))
            {
                var activity = _activity();
                if (activity.Busy)
                {
                    LastDeferral = command.Type + ":" + activity.BusyReason;
                    continue;
                }
            }

            CommandLedgerEntry claimed;
            try { claimed = _ledger.Claim(command.CommandId, command.Type, _clock.UtcNow); }
            catch (CommandLedgerUnavailableException)
            {
                LastDeferral = command.Type + ":command_ledger_unavailable";
                continue;
            }

            // Re-admission after the claim: execution may start only while the
            // command is still valid.
            if (command.ExpiresAt <= _clock.UtcNow)
            {
                if (TryPersistFinal(claimed.CommandId,
                        new RemoteCommandOutcome("expired", "command_expired", null)))
                    await TryDeliverAsync(_ledger.Get(claimed.CommandId)!, ct);
                continue;
            }

            await ExecuteClaimedAsync(command, kind, claimed, ct);
        }
    }

    /// <summary>
    /// Only a JSON boolean true counts as an emergency; a string "true" does not.
    /// </summary>
    private static bool IsForced(RemoteCommandEnvelope command) =>
        command.Type == "app_force_restart" ||
        (command.Params.TryGetValue("emergency", out var emergency) &&
         emergency.ValueKind == JsonValueKind.True);

    private async Task FinishWithoutSideEffectAsync(
        RemoteCommandEnvelope command, string status, string? error, CancellationToken ct)
    {
        try
        {
            // The claim comes first so that the terminal outcome has a ledger entry to finalize
            // and deliver.
            var claimed = _ledger.Claim(command.CommandId, command.Type, _clock.UtcNow);
            _ledger.MarkFinal(claimed.CommandId, status, error, null, _clock.UtcNow);
            await TryDeliverAsync(_ledger.Get(claimed.CommandId)!, ct);
        }
        catch (CommandLedgerUnavailableException)
        {
            // No durable claim: send one terminal best-effort ack and drop;
            // never re-queue an un-finalizable command.
            if (await TrySendAsync(new RemoteAck(command.CommandId, status, error, null), ct))
                await _queue.RemoveAsync(command.CommandId, ct);
        }
    }

    private async Task TryDeliverAsync(CommandLedgerEntry entry, CancellationToken ct)
    {
        // The result is copied into an object?-valued dictionary for the ack.
        var result = entry.Result?.ToDictionary(kv => kv.Key, kv => (object?)kv.Value);
        if (!await TrySendAsync(new RemoteAck(entry.CommandId, entry.Status, entry.Error, result), ct))
            return;
        // The ledger is marked delivered before the queue item is removed. A crash between the two
        // leaves a delivered entry whose queue item is removed on the next pass.
        _ledger.MarkDelivered(entry.CommandId, _clock.UtcNow);
        // Local health reflects the server accepting the ack.
        LastDelivered = new RemoteAck(entry.CommandId, entry.Status, entry.Error, result);
        LastDeliveredType = entry.Type;
        LastDeliveredAt = _clock.UtcNow;
        await _queue.RemoveAsync(entry.CommandId, ct);
    }

    /// <summary>True only when the server accepted the ack (delivered). Transient
    /// network failures mean "not delivered yet" (retried next cycle, never a
    /// second execution); a credential problem propagates to the cycle result.</summary>
    private async Task<bool> TrySendAsync(RemoteAck ack, CancellationToken ct)
    {
        try
        {
            await _transport.AckAsync(ack, ct);
            return true;
        }
        catch (RemoteAuthRevokedException)
        {
            throw;
        }
        catch (Exception ex)
            when ((ex is HttpRequestException or TimeoutException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return false;
        }
    }
}
