/*
 * Keeps the booth's applied device configuration in step with the server and reports what it runs.
 * A single loop alternates between fetching and cheaply re-checking an already fetched newer
 * state, woken early by Kick or by network availability. Work that changes apply state takes the
 * one-slot _cycle lock, and every change goes through Update, which persists the state, swaps it
 * atomically and posts a status line to the window dispatcher. A configuration counts as applied
 * once its guest assets are prepared and no restart is pending, and the applied acknowledgement is
 * sent only while it still matches both the applied identity and the locally stored config.
 */
using System.Net.Http;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CydaTro.Core.Config;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Networking;

namespace CydaTro.App;

/// <summary>
/// The immediate, non-background control-plane reaction engine inside the single
/// app process. One serialized cycle owns every state transition so fetch →
/// persist → promote → ack → render can neither interleave nor leave doubt
/// about what this booth is running.
/// </summary>
internal sealed partial class ConfigSync
{
    private readonly BoothWindow _window;
    private readonly CydaTro.Infrastructure.Networking.CydaTroConfigApiClient _api;
    private readonly CydaTro.Infrastructure.Networking.CydaTroConfigAckApiClient _ackApi;
    private readonly CydaTro.Infrastructure.Networking.DeviceConfigStore _store;
    private readonly ConfigApplyStateStore _stateStore;
    private ConfigApplyState _state;
    private DeviceConfigResponse? _deferred;   // newer server state waiting for the idle boundary
    /// <summary>
    /// Count of failed fetch or ack attempts; zero means Online, and it feeds the backoff in
    /// ConfigApplyPolicy.NextFetchDelay.
    /// </summary>
    private int _failures;
    private volatile bool _transportUnavailable;
    private volatile bool _connectionObserved;
    private volatile bool _nativeRestartPending;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so that only one idle-reload wait runs at a time.
    /// </summary>
    private int _restartScheduled;
    /// <summary>
    /// Key of the last pending ack that was delivered, made of version, fingerprint and reason; it
    /// stops the same pending report being sent twice.
    /// </summary>
    private string? _lastPendingSent;
    /// <summary>
    /// One slot, so only one cycle at a time can read and change _deferred and the apply state.
    /// </summary>
    private readonly SemaphoreSlim _cycle = new(1, 1);
    /// <summary>
    /// Starts empty with a maximum count of one, so any number of Kick calls between waits collapse
    /// into a single wakeup.
    /// </summary>
    private readonly SemaphoreSlim _kick = new(0, 1);

    public ConfigSync(BoothWindow window,
        CydaTro.Infrastructure.Networking.CydaTroConfigApiClient api,
        CydaTro.Infrastructure.Networking.CydaTroConfigAckApiClient ackApi,
        CydaTro.Infrastructure.Networking.DeviceConfigStore store)
    {
        _window = window;
        _api = api;
        _ackApi = ackApi;
        _store = store;
        // Apply state lives in a JSON file in the app data directory, so Applied, Acked and
        // Pending survive a restart.
        _stateStore = new ConfigApplyStateStore(
            Path.Combine(CydaTro.Infrastructure.Storage.AppPaths.DataDirectory, "config-apply-state.json"));
        _state = _stateStore.Load();
    }

    /// <summary>
    /// Update replaces the whole immutable record with Volatile.Write, so readers on other threads
    /// see either the old or the new state and never a mix.
    /// </summary>
    public ConfigApplyState State => Volatile.Read(ref _state);
    public string? AppliedVersion => State.Applied?.Version;
    public bool Online => _failures == 0;
    public bool TransportUnavailable => _transportUnavailable;
    /// <summary>
    /// True until the heartbeat plane has delivered one authenticated response for this booth
    /// epoch, or until there is proof that no network transport exists. A failed online probe is
    /// not "lost" before that proof; it is an unanswered subscribe/bootstrap attempt.
    /// </summary>
    public bool WaitingForFirstResponse => !_connectionObserved;
    public bool NativeRestartPending => _nativeRestartPending;

    /// <summary>
    /// An identity pairs the desired version with the lowercase hex SHA-256 of the serialized
    /// payload, which is always 64 characters, so the same version with changed content gives a
    /// different identity.
    /// </summary>
    public static ConfigIdentity IdentityOf(DeviceConfigResponse response) =>
        IdentityOf(response.DesiredVersion, PayloadOf(response));
    private static ConfigIdentity IdentityOf(string version, string payload) => new(version,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant());

    public void RecordStartupApplied(LocalDeviceConfig config, DeviceConfigResponse? fromServer)
    {
        // With no network interface available, the booth counts as having seen its first response,
        // so WaitingForFirstResponse turns false.
        _transportUnavailable = !NetworkInterface.GetIsNetworkAvailable();
        _connectionObserved = fromServer != null || _transportUnavailable;
        var identity = fromServer != null
            ? IdentityOf(fromServer)
            : IdentityOf(config.DesiredVersion, PayloadOf(config));
        // The owner binding is a JSON array of tenant, device and enrollment ids. If it differs
        // from the stored one, the state starts from Empty, so acks and errors from another owner
        // are not carried over.
        string binding = JsonSerializer.Serialize(new[] { config.OwnerTenantId, config.OwnerDeviceId, config.OwnerEnrollmentId });
        var previous = State.OwnerBinding == binding ? State : ConfigApplyState.Empty;
        // An earlier ack is kept only when it is for exactly the identity now applied, and any
        // pending entry is dropped because the startup config is now the active one.
        Update(previous with
        {
            Applied = identity,
            OwnerBinding = binding,
            AppliedAtUtc = DateTimeOffset.UtcNow,
            Acked = identity.SameAs(previous.Acked) ? previous.Acked : null,
            Pending = null,
            PendingReason = null
        });
    }

    /// <summary>Called by the heartbeat plane and when the network becomes available.</summary>
    public void Kick()
    {
        // Edge-coalesced wakeup: an already-pending kick means a cycle will run anyway.
        try { _kick.Release(); } catch (SemaphoreFullException) { }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // The handler is detached in finally, so a cancelled or failed loop does not leave a
        // static NetworkChange subscription holding this instance.
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        try { await RunLoopAsync(ct); }
        finally { NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged; }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        var nextFetch = DateTimeOffset.MinValue;
        while (!ct.IsCancellationRequested)
        {
            bool onDemand = false;
            TimeSpan wait;
            try
            {
                // Only the local deferred re-check runs while the transport is up, a newer state
                // is waiting and the next fetch is not yet due. In every other case a full poll
                // runs, and the next fetch is set from the current failure count.
                if (!_transportUnavailable && _deferred is not null &&
                    DateTimeOffset.UtcNow < nextFetch)
                {
                    await TryApplyDeferredAsync(ct);
                }
                else
                {
                    await SyncOnceAsync("poll", ct);
                    nextFetch = DateTimeOffset.UtcNow + ConfigApplyPolicy.NextFetchDelay(_failures);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // An unexpected error counts as at least one failure, so Online turns false and
                // the backoff grows, and only the exception type name is stored.
                _failures = Math.Max(_failures, 1);
                Update(State with { LastError = "config_sync_error: " + ex.GetType().Name });
                // An already scheduled future fetch is left as it is. Only an overdue one is
                // pushed out, so a failed deferred re-check cannot make the loop fetch right away.
                if (nextFetch <= DateTimeOffset.UtcNow)
                    nextFetch = DateTimeOffset.UtcNow + ConfigApplyPolicy.NextFetchDelay(_failures);
            }

            // While a deferred state waits, the loop wakes every DeferredRecheck interval.
            // Otherwise it sleeps until the next fetch, and a time already past is clamped to
            // zero.
            wait = !_transportUnavailable && _deferred is not null
                ? ConfigApplyPolicy.DeferredRecheck
                : nextFetch - DateTimeOffset.UtcNow;
            if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
            try { onDemand = await _kick.WaitAsync(wait, ct); }
            catch (OperationCanceledException) { break; }
            // A kick forces the next iteration to fetch at once, because MinValue is always
            // earlier than now.
            if (onDemand) nextFetch = DateTimeOffset.MinValue;
        }
    }

    /// <summary>The cheap local idle/timer re-check of an already-fetched newer state.</summary>
    private async Task TryApplyDeferredAsync(CancellationToken ct)
    {
        // Holds the cycle lock, so this re-check cannot interleave with a fetch that is changing
        // _deferred or the state.
        await _cycle.WaitAsync(ct);
        try
        {
            if (_deferred is { } response) await DecideAndRunAsync(response, "idle_boundary", ct);
        }
        finally
        {
            _cycle.Release();
        }
    }

    private void SetPending(DeviceConfigResponse response, ConfigIdentity identity, string reason, bool retain = true)
    {
        // With retain false, _deferred is cleared and the loop stops the local re-check, so the
        // state is looked at again only on the next fetch.
        _deferred = retain ? response : null;
        // A new identity or reason is persisted and published. An unchanged one only refreshes the
        // status display, and only while offline preparation is running.
        if (!identity.SameAs(State.Pending) || State.PendingReason != reason)
        {
            Update(State with { Pending = identity, PendingReason = reason });
            return;
        }
        if (CydaTro.Core.Offline.OfflinePrepareState.Current.Running)
        {
            Publish();
        }
    }

    /// <summary>
    /// Activation and (when possible immediately) the signed acknowledgement.
    /// </summary>
    private async Task<Dictionary<string, object?>> FinishAppliedAsync(
        DeviceConfigResponse response, ConfigIdentity identity, string trigger, CancellationToken ct)
    {
        // The fingerprint's prepared guest index must exist before activation. If it is missing,
        // the start video index is refreshed once when assets are Unknown or Ready and the
        // response names both owner tenant and device, and then the check is repeated.
        if (!_window.HasPreparedGuestIndex(response.ConfigFingerprint))
        {
            var (assetState, assetCode) = await _window.CandidateAssetsAsync(response, ct);
            if (assetState is CandidateAssetState.Unknown or CandidateAssetState.Ready &&
                response.RequestOwner?.Tenant is { } ownerTenant &&
                response.RequestOwner.Device is { } ownerDevice)
            {
                await _window.RefreshStartVideoIndexAsync(ownerTenant, ownerDevice, ct);
            }
            if (!_window.HasPreparedGuestIndex(response.ConfigFingerprint))
            {
                // Unknown or Ready assets mean the work is still under way. Any other asset state
                // is turned into an error code by CandidateAssetPolicy.AckError.
                string assetReason = assetState is CandidateAssetState.Unknown or CandidateAssetState.Ready
                    ? "preparing_assets"
                    : CandidateAssetPolicy.AckError(assetState, assetCode);
                SetPending(response, identity, assetReason, retain: false);
                _window.PrepareCandidateAssetsSoon(response.ConfigFingerprint, refresh: true);
                await SendPendingAsync(response, assetReason, ct);
                return Outcome("deferred", trigger, identity, assetReason);
            }
        }
        // A guest restart still outstanding blocks activation. The config stays pending and a
        // restart is tried, which does nothing while unpairing is pending or the restart policy
        // forbids it.
        if (_nativeRestartPending)
        {
            SetPending(response, identity, "guest_restarting", retain: false);
            await SendPendingAsync(response, "guest_restarting", ct);
            await TryRestartGuestAsync();
            return Outcome("deferred", trigger, identity, "guest_restarting");
        }
        _deferred = null;
        // The write is skipped when nothing needs clearing, so a repeated successful cycle does
        // not rewrite the state file.
        if (State.Pending is not null || State.LastError is not null)
            Update(State with { Pending = null, PendingReason = null, LastError = null });

        await SendAckAsync(response, identity, ct);
        // "acked" is reported only if SendAckAsync recorded this identity as Acked. A failed or
        // superseded ack gives "ack_pending".
        return Outcome(State.Acked?.SameAs(identity) == true ? "acked" : "ack_pending",
            trigger, identity);
    }

    private async Task TryRestartGuestAsync()
    {
        // The restart check and the restart run on the UI dispatcher, since they read window state
        // such as the config gate and the service menu.
        await _window.Dispatcher.InvokeAsync(() =>
        {
            if (_window.ServerUnpairPending ||
                !CydaTro.Core.Config.EventRestartPolicy.MayRestartNow(
                    _window.CurrentConfigGate(), _window.ServiceMenuOpenAnywhere)) return;
            try
            {
                _window.AppendRuntimeLog("Nieuwe gastconfiguratie lokaal klaar; CydaTro herstart.");
                RemoteCommandService.RestartApplication();
            }
            catch (Exception ex)
            {
                // The staged new configuration stays pending; the next boundary retries.
                _window.AppendRuntimeLog("Appherstart niet gelukt; booth wacht op een nieuwe poging: " +
                                         ex.GetType().Name);
            }
        });
    }

    private static string RestartMarkerPath => Path.Combine(
        CydaTro.Infrastructure.Storage.AppPaths.DataDirectory, "config-restart-pending.json");

    internal static void ClearRestartMarker()
    {
        // Best effort: a missing file or a failed delete is ignored.
        try { if (File.Exists(RestartMarkerPath)) File.Delete(RestartMarkerPath); } catch { }
    }

    /// <summary>
    /// Waits (never blocking the sync cycle) until the booth may restart, then reloads the
    /// guest surface in place once. At most one wait is in flight.
    /// </summary>
    private void ScheduleGuestReloadWhenIdle(CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _restartScheduled, 1) == 1)
        {
            return; // an earlier wait is outstanding and will reload when eligible
        }
        // Started with CancellationToken.None so the task always runs its finally block and resets
        // _restartScheduled. The real token is checked inside the loop and in the delay.
        _ = Task.Run(async () =>
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Eligibility is polled on the dispatcher every two seconds until
                    // MayRestartNow allows it. The reload itself also runs on the dispatcher.
                    bool idle = await _window.Dispatcher.InvokeAsync(() =>
                        CydaTro.Core.Config.EventRestartPolicy.MayRestartNow(
                            _window.CurrentConfigGate(), _window.ServiceMenuOpenAnywhere));
                    if (idle) break;
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                }
                ct.ThrowIfCancellationRequested();
                await _window.Dispatcher.InvokeAsync(() =>
                {
                    _window.AppendRuntimeLog(
                        "Nieuw evenement klaargezet; gastscherm neemt instellingen over (geen online herlaad).");
                    _window.ReloadGuestInPlace();
                });
            }
            catch (OperationCanceledException)
            {
                // Shutdown: the staged config survives for the next app start.
            }
            finally
            {
                Interlocked.Exchange(ref _restartScheduled, 0);
            }
        }, CancellationToken.None);
    }

    private async Task SendPendingAsync(DeviceConfigResponse response, string code, CancellationToken ct)
    {
        // For example, version "v7", fingerprint "abc" and reason "preparing_assets" give
        // "v7|abc|preparing_assets". A new reason, or a new version or fingerprint, starts a new
        // episode that is sent again.
        string key = response.DesiredVersion + "|" + response.ConfigFingerprint + "|" + code;
        if (key == _lastPendingSent) return; // one ack for one pending episode
        try
        {
            await _ackApi.SendAsync(new DeviceConfigAckRequest
            {
                RequestOwner = response.RequestOwner,
                ReceivedVersion = response.DesiredVersion,
                ConfigFingerprint = response.ConfigFingerprint,
                AppliedVersion = State.Applied?.Version,
                Status = "pending",
                Error = code,
                State = null
            }, ct);
            // The key is recorded only after a successful send, so a transport failure leaves it
            // unset and the next call tries again.
            _lastPendingSent = key;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or DeviceApiException && !ct.IsCancellationRequested)
        {
            // Pending ack is informative; the next transition for this episode retries it.
        }
    }

    private async Task SendAckAsync(DeviceConfigResponse response, ConfigIdentity identity,
        CancellationToken ct)
    {
        // Ack proof for an identity is only the identity last *applied*. If the configuration
        // that actually owns the active state has moved on, this identity is superseded.
        if (!identity.SameAs(State.Applied)) return;
        try
        {
            // The applied ack also requires that the stored local config serializes the same as
            // the response. A mismatch throws config_ack_superseded, which the transport filter
            // below does not catch, so it reaches the caller.
            var local = await _store.LoadAsync(ct);
            if (local is null || PayloadOf(local) != PayloadOf(response))
                throw new InvalidOperationException("config_ack_superseded");
            await _ackApi.SendAsync(new DeviceConfigAckRequest
            {
                RequestOwner = response.RequestOwner,
                ReceivedVersion = response.DesiredVersion,
                ConfigFingerprint = response.ConfigFingerprint,
                AppliedVersion = response.DesiredVersion,
                Status = "applied",
                Error = null,
                State = response.Config,
                AppliedDesign = new AppliedDesignReport
                {
                    ScreenId = response.Experience?.Screen.Id,
                    TemplateId = response.Experience?.Template?.Id
                }
            }, ct);
            var owner = response.RequestOwner;
            if (owner is not null)
            {
                await owner.VerifyAsync(
                    new CydaTro.Infrastructure.Storage.LocalDatabase(null), false, ct);
            }
            // Clearing the key after an applied ack means a later pending episode with the same
            // key is reported again.
            _lastPendingSent = null;
            Update(State with { Acked = identity });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or DeviceApiException && !ct.IsCancellationRequested)
        {
            // The config stays applied but unacknowledged. Acked is not updated, so a later cycle
            // can send the ack again, and the status shows the booth as offline.
            _failures = Math.Max(_failures, 1);
            Publish(); // the device is actively running this config but could not report it
        }
    }

    private void UpdateDurable(ConfigApplyState next)
    {
        // Unlike Update, a failed save throws here before the in-memory state changes, so memory
        // never moves ahead of disk.
        _stateStore.Save(next);
        Volatile.Write(ref _state, next);
        Publish();
    }

    private void Update(ConfigApplyState next)
    {
        // A failed save does not stop the change: the new state still takes effect in memory, with
        // LastError recording the failure's type name.
        try { _stateStore.Save(next); }
        catch (Exception ex) { next = next with { LastError = "state_persist_failed: " + ex.GetType().Name }; }
        Volatile.Write(ref _state, next);
        Publish();
    }

    /// <summary>
    /// Both overloads serialize the same twelve fields in the same order, so a server response and
    /// its stored local copy compare equal as strings. Changing the order or the fields in only one
    /// of them breaks the ack and identity checks.
    /// </summary>
    internal static string PayloadOf(DeviceConfigResponse r) => JsonSerializer.Serialize(new object?[]
    {
        r.DesiredVersion, r.Config, r.ConfigFingerprint, r.Printer, r.Experience,
        r.RemoteTools, r.Lighting, r.Camera, r.CashInterface2, r.PayterPsp, r.GuestJson, r.GuestSha256
    });

    internal static string PayloadOf(LocalDeviceConfig l) => JsonSerializer.Serialize(new object?[]
    {
        l.DesiredVersion, l.Config, l.ConfigFingerprint, l.Printer, l.Experience, l.RemoteTools,
        l.Lighting, l.Camera, l.CashInterface2, l.PayterPsp, l.GuestJson, l.GuestSha256
    });

    private void Publish()
    {
        // Label and version are read on the calling thread and then posted to the dispatcher
        // without waiting, so a busy UI never blocks the sync cycle.
        string label = State.Describe(Online);
        string? applied = State.Applied?.Version;
        _ = _window.Dispatcher.InvokeAsync(() => _window.ShowConfigSyncStatus(applied, label));
    }

    /// <summary>
    /// Builds the result of one cycle. "acked" is true only when an identity is given and it
    /// matches the stored Acked identity.
    /// </summary>
    private Dictionary<string, object?> Outcome(string status, string trigger,
        ConfigIdentity? identity = null, string? reason = null) => new()
        {
            ["config_sync"] = status,
            ["trigger"] = trigger,
            ["desired_version"] = identity?.Version,
            ["applied_version"] = State.Applied?.Version,
            ["acked"] = identity is not null && identity.SameAs(State.Acked),
            ["reason"] = reason
        };

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable) Kick();
    }

    private void BeginServerUnpair()
    {
        _window.BeginServerUnpair("config_sync");
    }
}
