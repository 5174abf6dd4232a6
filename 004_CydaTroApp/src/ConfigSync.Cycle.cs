using System.Net.Http;
using System.Net.NetworkInformation;
using CydaTro.Core.Config;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Networking;

namespace CydaTro.App;

/// <summary>The fetch → decide → persist → promote → ack cycle of <see cref="ConfigSync"/>.</summary>
internal sealed partial class ConfigSync
{
    /// <summary>
    /// Fetches the server's desired state once and runs it through the serialized cycle. Used by
    /// the poll loop and by the config_refetch remote command.
    /// </summary>
    public async Task<Dictionary<string, object?>> SyncOnceAsync(string trigger, CancellationToken ct)
    {
        DeviceConfigResponse response;
        try
        {
            response = await _api.GetConfigAsync(ct);
        }
        catch (DeviceApiException error) when (!ct.IsCancellationRequested)
        {
            _failures++;
            _connectionObserved = true;
            if (ServerUnpairPolicy.ShouldBeginServerUnpair(error.StatusCode, error.ResponseBody))
            {
                await _window.Dispatcher.InvokeAsync(BeginServerUnpair);
                return Outcome("unpaired", trigger, null, "http_" + error.StatusCode);
            }
            string reason = error.StatusCode is 401 or 403
                ? "config_denied:" + (ServerUnpairPolicy.ErrorCode(error.ResponseBody) ?? "http_" + error.StatusCode)
                : "config_fetch_failed: http_" + error.StatusCode;
            Update(State with { LastError = reason });
            return Outcome("failed", trigger, null, reason);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            _failures++;
            // Without any network transport the booth counts as answered (see RecordStartupApplied).
            _transportUnavailable = !NetworkInterface.GetIsNetworkAvailable();
            if (_transportUnavailable) _connectionObserved = true;
            Update(State with { LastError = "config_fetch_failed: " + error.GetType().Name });
            return Outcome("offline", trigger, null, error.GetType().Name);
        }

        _failures = 0;
        _transportUnavailable = false;
        _connectionObserved = true;
        // Every fresh answer carries the licence state the booth enforces.
        if (response.License is { } license)
            await _window.Dispatcher.InvokeAsync(() => _window.ObserveLicense(license));
        await _cycle.WaitAsync(ct);
        try
        {
            return await DecideAndRunAsync(response, trigger, ct);
        }
        finally
        {
            _cycle.Release();
        }
    }

    /// <summary>
    /// Decides what a fetched (or held) desired state needs and carries it out. Runs only inside
    /// the <c>_cycle</c> semaphore.
    /// </summary>
    private async Task<Dictionary<string, object?>> DecideAndRunAsync(
        DeviceConfigResponse response, string trigger, CancellationToken ct)
    {
        var identity = IdentityOf(response);
        var gate = await _window.Dispatcher.InvokeAsync(() => _window.CurrentConfigGate());
        var decision = ConfigApplyPolicy.Decide(identity, State, gate);
        switch (decision.Action)
        {
            case ConfigApplyAction.RejectStale:
                return Outcome("rejected", trigger, identity, decision.Reason);
            case ConfigApplyAction.None:
                _deferred = null;
                if (State.Pending is not null || State.LastError is not null)
                    Update(State with { Pending = null, PendingReason = null, LastError = null });
                return Outcome("unchanged", trigger, identity);
            case ConfigApplyAction.AckOnly:
                return await FinishAppliedAsync(response, identity, trigger, ct);
            case ConfigApplyAction.Defer:
                SetPending(response, identity, decision.Reason);
                await SendPendingAsync(response, decision.Reason, ct);
                return Outcome("deferred", trigger, identity, decision.Reason);
        }

        // Apply: stage, promote and hand the promoted snapshot to the window. A failure restores
        // the previous active row and leaves the change pending as apply_failed.
        var previousRaw = await _store.ReadActiveRawAsync(ct);
        var previous = await _store.LoadAsync(ct);
        var payload = PayloadOf(response);
        var stateBefore = State;
        // The fence holds new starts and payment recovery ("config_switching") while the switch is staged.
        _window.ConfigFence.Begin();
        try
        {
            await _store.SaveStagedAsync(response, ct);
            await _store.PromoteStagedAsync(response.DesiredVersion, ct, response.RequestOwner, payload);
            var applied = await _store.LoadAsync(ct) ?? throw new InvalidOperationException("config_promote_missing");
            UpdateDurable(State with
            {
                Applied = identity,
                AppliedAtUtc = DateTimeOffset.UtcNow,
                Pending = null,
                PendingReason = null,
                LastError = null
            });
            // The fence opens in the same UI turn that applies the config, so the refresh it runs sees it open.
            await _window.Dispatcher.InvokeAsync(() => { _window.ConfigFence.End(); _window.ApplyRemoteConfig(applied); });
            if (EventRestartPolicy.RestartForGuestContent(previous?.GuestJson, applied.GuestJson))
            {
                // A native guest picks up a new event or design only through a restart; the online
                // guest reloads in place once the booth is idle.
                if (await _window.Dispatcher.InvokeAsync(_window.ShouldRestartForNativeDesignUpdates))
                    _nativeRestartPending = true;
                else
                    ScheduleGuestReloadWhenIdle(ct);
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            try { await _store.RestoreActiveRawAsync(previousRaw, ct, response.RequestOwner, payload); }
            catch (Exception restore) { _window.AppendRuntimeLog("Configuratie terugzetten mislukt: " + restore.GetType().Name); }
            _window.AppendRuntimeLog("Configuratie " + response.DesiredVersion + " niet toegepast: " + error.GetType().Name);
            Update(stateBefore with { LastError = "apply_failed: " + error.GetType().Name });
            SetPending(response, identity, "apply_failed", retain: false);
            await SendPendingAsync(response, "apply_failed", ct);
            return Outcome("failed", trigger, identity, "apply_failed");
        }
        finally { _window.ConfigFence.End(); }
        return await FinishAppliedAsync(response, identity, trigger, ct);
    }
}
