/*
 * Drives the payment terminal through a request/response client. Initialization resets,
 * synchronizes and configures the terminal, then replays the journal. Booth readiness enables or
 * disables the terminal and arms a priced session. An unsolicited session start triggers
 * authorization, then commit and hand-over to the payment sink. A single-slot semaphore serializes
 * these flows, except that the approval path gives it up during the commit wait. Each outcome is
 * journalled, and recovery walks the journal's approved, unresolved and committed lists.
 */
using System.Buffers.Binary;

namespace CydaTro.Core.Payments;

/// <summary>Payment facade lifecycle: sessions are armed only while the booth is ready;
/// approved sessions are committed and handed over once, and every outcome is
/// journalled.</summary>
public sealed class PayterTerminal : IAsyncDisposable
{
    /// <summary>
    /// AuthTimeout and CommitTimeout are only defaults; the constructor can override both, and
    /// CommitTimeout also bounds void requests.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan AuthTimeout = TimeSpan.FromSeconds(210);
    public static readonly TimeSpan CommitTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(10);

    private const byte DisableRequest = 17;
    private const byte EnableRequest = 18;
    private const byte SetupRequest = 35;
    private const byte Synchronize = 36;
    private const byte AuthorizationUnsolicited = 49;
    private const byte DeclineUnsolicited = 50;
    /// <summary>
    /// Outbound request codes and inbound message codes share the values 51 to 53; each name is
    /// only used in its own direction, either sent or matched.
    /// </summary>
    private const byte CancelSessionResponse = 51;
    private const byte VoidRequest = 51;
    private const byte StartSessionRequest = 52;
    private const byte SessionStarted = 52;
    private const byte CommitRequest = 53;
    private const byte IdentifyUnsolicited = 53;
    private const byte AuthorizeSessionRequest = 54;
    private const byte CancelSessionRequest = 55;
    private const byte ResetRequest = 85;

    private readonly PayterPspClient _client;
    private readonly PayterConfig _config;
    private readonly PayterJournal _journal;
    private readonly IPayterPaymentSink _sink;
    private readonly Func<DateTimeOffset> _now;
    private readonly TimeSpan _commitTimeout;
    private readonly TimeSpan _authTimeout;
    /// <summary>
    /// One holder at a time; TickAsync tries it without waiting and skips the tick when it is busy.
    /// </summary>
    private readonly SemaphoreSlim _flow = new(1, 1);
    /// <summary>
    /// Reference of the session most recently started; the authorization handler reads it as the
    /// journal reference of the outcome.
    /// </summary>
    private uint _currentRef;
    /// <summary>
    /// Remembered readiness, written outside the gate so that a handler finishing a session sees
    /// the latest value when it decides whether to re-arm.
    /// </summary>
    private bool _ready;

    public PayterTerminal(PayterPspClient client, PayterConfig config, PayterJournal journal,
        IPayterPaymentSink sink, Func<DateTimeOffset>? now = null,
        TimeSpan? commitTimeout = null, TimeSpan? authTimeout = null)
    {
        _client = client;
        _config = config;
        _journal = journal;
        _sink = sink;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _commitTimeout = commitTimeout ?? CommitTimeout;
        _authTimeout = authTimeout ?? AuthTimeout;
        // Each unsolicited message starts a handler whose task is discarded; the handler does its
        // own filtering and takes the gate itself.
        _client.Unsolicited += m => _ = OnUnsolicitedAsync(m);
        // A lost connection sets Fault directly, without taking the gate.
        _client.Faulted += _ => { State = PayterTerminalState.Fault; LastError = "connection_lost"; };
    }

    public PayterTerminalState State { get; private set; }
    public string? LastError { get; private set; }
    public string? LastOutcome { get; private set; }

    /// <summary>Reset → Synchronize → Setup, then journal recovery. A terminal that does
    /// not acknowledge reset fails closed.</summary>
    public async Task<bool> InitializeAsync(CancellationToken ct)
    {
        await _flow.WaitAsync(ct);
        try
        {
            State = PayterTerminalState.Connecting;
            if (!PayterPspClient.ResultOk(await _client.SimpleAsync(
                    ResetRequest, [], DefaultTimeout, ct)))
                return Fail("reset_not_acknowledged");
            bool synced = false;
            // Up to ten synchronize attempts of one second each; an attempt succeeds only when a
            // reply carrying the same header comes back.
            for (int i = 0; i < 10 && !synced; i++)
                synced = await _client.RequestAsync(Synchronize, [],
                    m => m.Header == Synchronize,
                    TimeSpan.FromSeconds(1), ct) is not null;
            if (!synced) return Fail("synchronize_no_echo");
            var setup = new byte[5];
            // The setup payload is the session timeout as a big-endian 32-bit value followed by
            // one flag byte.
            BinaryPrimitives.WriteUInt32BigEndian(setup, (uint)_config.SessionTimeoutSeconds);
            setup[4] = 1;
            if (!PayterPspClient.ResultOk(await _client.SimpleAsync(
                    SetupRequest, setup, DefaultTimeout, ct)))
                return Fail("setup_rejected");
            // Setup leaves the terminal Disabled; ApplyReadinessAsync enables it once the booth
            // reports ready.
            State = PayterTerminalState.Disabled;
            LastError = null;
            // Recovery runs while the gate is held; the commit and hand-over paths never take it.
            await RecoverAsync(ct);
        }
        finally { _flow.Release(); }
        // Recovery can fault the terminal through CommitAsync, so initialization reports false in
        // that case even though setup succeeded.
        return State != PayterTerminalState.Fault;
    }

    private async Task RecoverAsync(CancellationToken ct)
    {
        // A session approved before the crash may still commit; one committed before it
        // may not have been handed over. Neither may be lost. An unconfirmed partial void is
        // journalled with amount 0 (prices are at least 1 cent), and its void is retried instead.
        foreach (var entry in _journal.OpenApprovals.Concat(_journal.Unresolved.Where(e => e.AmountCents > 0)))
            await CommitAsync(entry.SessionId, entry.AmountCents, entry.Reference, ct);
        // A failed void writes nothing, so the entry stays unresolved and is retried on the next
        // recovery; an unresolved entry may be re-marked unresolved, since equal ranks are only
        // refused for other states.
        foreach (var entry in _journal.Unresolved.Where(e => e.AmountCents == 0))
        {
            var req = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(req, entry.SessionId);
            if (PayterPspClient.ResultOk(await _client.SimpleAsync(VoidRequest, req, _commitTimeout, ct)))
                _journal.Mark(entry.SessionId, 0, entry.Reference, "voided", _now());
        }
        // Read after the commits above, so a session committed just now whose hand-over failed
        // gets a second hand-over attempt here.
        foreach (var entry in _journal.CommittedNotCredited)
            await HandOverAsync(entry.SessionId, entry.AmountCents, entry.Reference, ct);
    }

    private bool Fail(string reason) { LastError = reason; State = PayterTerminalState.Fault; return false; }
    /// <summary>
    /// True only in the five listed states; Off, Connecting and Fault all report false.
    /// </summary>
    public bool ReadyToRelease => State is PayterTerminalState.Disabled
        or PayterTerminalState.Enabled or PayterTerminalState.WaitCard
        or PayterTerminalState.Authorizing or PayterTerminalState.Committing;

    /// <summary>Booth readiness drives the terminal. Readiness is remembered, so a session
    /// that ends or is replaced is only re-armed while the booth is ready.</summary>
    public async Task<PayterTerminalState> ApplyReadinessAsync(bool boothReady, CancellationToken ct)
    {
        _ready = boothReady && _config.Enabled;
        await _flow.WaitAsync(ct);
        try
        {
            // While a session is in flight the call changes nothing; the stored readiness takes
            // effect when that session ends and the handler decides whether to re-arm.
            if (State is PayterTerminalState.Off or PayterTerminalState.Connecting
                or PayterTerminalState.Fault or PayterTerminalState.Authorizing
                or PayterTerminalState.Committing)
                return State;
            if (_ready)
            {
                if (State == PayterTerminalState.Disabled)
                {
                    if (!PayterPspClient.ResultOk(await _client.SimpleAsync(
                            EnableRequest, [], DefaultTimeout, ct)))
                    { Fail("enable_rejected"); return State; }
                    State = PayterTerminalState.Enabled;
                }
                // Also runs when a previous start was rejected and the state stayed Enabled, so
                // every ready call retries the start.
                if (State == PayterTerminalState.Enabled) await StartSessionLockedAsync(ct);
            }
            else
            {
                // The cancel reply is not checked; the disable below runs either way.
                if (State == PayterTerminalState.WaitCard)
                    await _client.RequestAsync(CancelSessionRequest, [],
                        m => m.Header == CancelSessionResponse
                             || PayterPspClient.IsResult(m), DefaultTimeout, ct);
                if (State is PayterTerminalState.Enabled or PayterTerminalState.WaitCard)
                {
                    if (PayterPspClient.ResultOk(await _client.SimpleAsync(
                            DisableRequest, [], DefaultTimeout, ct)))
                        State = PayterTerminalState.Disabled;
                    else Fail("disable_not_acknowledged");
                }
            }
            return State;
        }
        finally { _flow.Release(); }
    }

    /// <summary>
    /// The caller must hold the gate. Each start takes a fresh reference from the journal's
    /// counter. Example: a price of 250 cents with reference 7 gives bytes 00 00 00 FA 00 00 00 07
    /// 00.
    /// </summary>
    private async Task StartSessionLockedAsync(CancellationToken ct)
    {
        _currentRef = _journal.NextReference();
        var req = new byte[9];
        BinaryPrimitives.WriteUInt32BigEndian(req, (uint)_config.PriceCents);
        BinaryPrimitives.WriteUInt32BigEndian(req.AsSpan(4), _currentRef);
        req[8] = 0;
        if (PayterPspClient.ResultOk(await _client.SimpleAsync(
                StartSessionRequest, req, DefaultTimeout, ct)))
            State = PayterTerminalState.WaitCard;
        else LastError = "start_session_rejected";
    }

    public async Task TickAsync(CancellationToken ct)
    {
        // These states are checked before the gate is taken, so ticks never wait behind an
        // authorization or a commit.
        if (State is PayterTerminalState.Off or PayterTerminalState.Fault
            or PayterTerminalState.Authorizing or PayterTerminalState.Committing)
            return;
        if (!await _flow.WaitAsync(0, ct)) return;
        try
        {
            var status = await _client.GetStatusAsync(DefaultTimeout, ct);
            if (status is null) { Fail("status_timeout"); return; }
            if (status.Value.Status == PayterStatus.Offline) { Fail("terminal_offline"); return; }
            // A transaction lost with the connection returns the terminal to Enabled; the
            // session is replaced, never assumed paid.
            if (State == PayterTerminalState.WaitCard && status.Value.Status == PayterStatus.Enabled
                && !status.Value.Ready)
            {
                State = PayterTerminalState.Enabled;
                if (_ready) await StartSessionLockedAsync(ct);
            }
        }
        finally { _flow.Release(); }
    }

    private async Task OnUnsolicitedAsync(PayterMessage m)
    {
        // This filter runs without the gate, so only session-start messages that arrive during
        // WaitCard go on to take it.
        if (m.Header != SessionStarted || State != PayterTerminalState.WaitCard)
            return;
        await _flow.WaitAsync();
        try
        {
            // Readiness was withdrawn after the session was armed, so the session is cancelled and
            // not authorized.
            if (!_ready)
            {
                await _client.RequestAsync(CancelSessionRequest, [],
                    x => x.Header == CancelSessionResponse || PayterPspClient.IsResult(x),
                    DefaultTimeout, CancellationToken.None);
                State = PayterTerminalState.Enabled;
                LastOutcome = "cancelled_not_ready";
                return;
            }
            State = PayterTerminalState.Authorizing;
            // Bounded wait for the authorization outcome; expiry faults the terminal.
            var resp = await _client.RequestAsync(AuthorizeSessionRequest, [],
                m2 => m2.Header == AuthorizationUnsolicited
                      || m2.Header == DeclineUnsolicited
                      || m2.Header == IdentifyUnsolicited
                      || (PayterPspClient.IsResult(m2) && m2.Payload[0] != 0),
                _authTimeout, CancellationToken.None);
            // Captured before the awaits below: a queued, superseded outcome must not
            // be able to re-point the journal at a later session's reference.
            var sid = _currentRef;
            if (resp is null)
            {
                LastOutcome = "auth_no_response";
                Fail("auth_timeout");
                return;
            }
            switch (resp.Header)
            {
                // The session id comes from the first four payload bytes, and the amount comes
                // from the configured price, not from the message.
                case AuthorizationUnsolicited when resp.Payload.Length >= 4:
                    var approvedSid = BinaryPrimitives.ReadUInt32BigEndian(resp.Payload);
                    // Write-ahead: the approval is durable before anything else happens.
                    if (!_journal.Mark(approvedSid, _config.PriceCents, sid, "approved", _now()))
                    { LastOutcome = "duplicate_session_ignored"; break; }
                    State = PayterTerminalState.Committing;
                    // Commit must outlive the status stream: release the gate during the
                    // bounded commit wait, then reacquire to finish the session.
                    _flow.Release();
                    Exception? failure = null;
                    try { await CommitAsync(approvedSid, _config.PriceCents, sid, default); }
                    catch (Exception ex) { failure = ex; }
                    // The gate is reacquired before the failure faults the terminal so that the
                    // release in finally stays balanced.
                    await _flow.WaitAsync();
                    if (failure is not null) Fail("commit_failed:" + failure.GetType().Name);
                    break;
                // Only the first four of the at least eight payload bytes are read, as the id to
                // void.
                case IdentifyUnsolicited when resp.Payload.Length >= 8:
                    var id = BinaryPrimitives.ReadUInt32BigEndian(resp.Payload);
                    // Void the identified transaction; an unconfirmed void stays unresolved.
                    var req = new byte[4];
                    BinaryPrimitives.WriteUInt32BigEndian(req, id);
                    var voidResp = await _client.SimpleAsync(
                        VoidRequest, req, _commitTimeout, CancellationToken.None);
                    bool voided = PayterPspClient.ResultOk(voidResp);
                    // An amount of 0 marks this entry as a partial void, which RecoverAsync
                    // separates from unresolved commits.
                    _journal.Mark(id, 0, sid, voided ? "voided" : "unresolved", _now());
                    LastOutcome = voided ? "partial_voided" : "partial_void_unconfirmed";
                    break;
                // Declines, non-zero result frames, and approval or identify messages with short
                // payloads all end up here.
                default:
                    LastOutcome = "declined";
                    break;
            }
            // A fault persists; any other outcome returns to Enabled and re-arms while the booth
            // is ready.
            if (State != PayterTerminalState.Fault) State = PayterTerminalState.Enabled;
            if (_ready && State == PayterTerminalState.Enabled)
                await StartSessionLockedAsync(ct: default);
        }
        finally { _flow.Release(); }
    }

    /// <summary>A commit that is not acknowledged may have executed, so up to three
    /// attempts reuse the same session and amount; without an answer the session is
    /// journalled as unresolved.</summary>
    private async Task CommitAsync(uint sid, long amount, uint reference, CancellationToken ct)
    {
        var req = new byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(req, sid);
        // The amount is written as an unsigned 32-bit value after the session id, both big-endian.
        BinaryPrimitives.WriteUInt32BigEndian(req.AsSpan(4), (uint)amount);
        // Only a missing reply triggers a retry; any reply, positive or negative, ends the loop.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var resp = await _client.SimpleAsync(CommitRequest, req,
                _commitTimeout, ct);
            if (resp is not null)
            {
                if (!PayterPspClient.ResultOk(resp))
                {
                    _journal.Mark(sid, amount, reference, "rejected", _now());
                    LastOutcome = "commit_rejected";
                    return;
                }
                _journal.Mark(sid, amount, reference, "committed", _now());
                LastOutcome = "committed";
                await HandOverAsync(sid, amount, reference, ct);
                return;
            }
        }
        // Reached after three timeouts in a row, which with the default is 180 seconds; recovery
        // later retries the commit because the amount is non-zero.
        _journal.Mark(sid, amount, reference, "unresolved", _now());
        LastOutcome = "commit_unresolved";
        Fail("commit_unresolved");
    }

    /// <summary>
    /// If the sink returns false or throws, the entry stays committed and the hand-over is repeated
    /// by the next recovery.
    /// </summary>
    private async Task HandOverAsync(uint sid, long amount, uint reference, CancellationToken ct)
    {
        try
        {
            if (await _sink.PaidAsync(new PayterPayment(sid, amount, reference), ct))
                _journal.Mark(sid, amount, reference, "credited", _now());
        }
        catch (Exception ex)
        {
            // Journal stays "committed": the credit is retried on the next recovery.
            LastError = "handover_failed:" + ex.GetType().Name;
        }
    }

    /// <summary>
    /// Disarms an enabled terminal, swallowing any error, then marks it Off and disposes the
    /// client.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (State is PayterTerminalState.Enabled or PayterTerminalState.WaitCard)
                await ApplyReadinessAsync(false, CancellationToken.None);
        }
        catch { /* fail closed on shutdown */ }
        State = PayterTerminalState.Off;
        await _client.DisposeAsync();
    }
}
