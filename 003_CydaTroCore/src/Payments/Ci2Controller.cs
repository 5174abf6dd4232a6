namespace CydaTro.Core.Payments;

/// <summary>
/// CI-2 protocol controller. Owns the watchdog and the block/unblock
/// transitions. Collection opens only after a confirmed command; a failed
/// command faults the controller or leaves the acceptor blocked.
///
/// Pure of UI: the booth reads State/LastError/Settings for diagnostics.
/// </summary>
public sealed class Ci2Controller : IAsyncDisposable
{
    public Ci2State State { get; private set; } = Ci2State.Off;
    public string? LastError { get; private set; }
    public Ci2Settings? Settings { get; private set; }
    public bool TestMode { get; set; }
    public DateTimeOffset? LastWatchdogReset { get; private set; }

    readonly Ci2Client _client;
    readonly Ci2Config _config;
    readonly CashInputLedger _ledger;
    readonly ICashCreditSink _sink;
    readonly Func<DateTimeOffset> _now;
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly SemaphoreSlim _drain = new(1, 1);

    CashInputEvent? _lastInput;
    bool _reconnectedRecently;

    public Ci2Config Config => _config;

    readonly ICi2CardSink? _cardSink;

    public Ci2Controller(Ci2Client client, Ci2Config config, CashInputLedger ledger,
        ICashCreditSink sink, Func<DateTimeOffset>? now = null, ICi2CardSink? cardSink = null)
    {
        _client = client; _config = config; _ledger = ledger; _sink = sink;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _cardSink = cardSink;
        // The returned task is discarded, so recording and draining run without the client waiting
        // on them.
        _client.CashIn += (u, ch, raw) => _ = OnCashInAsync(u, ch, raw);
        _client.Faulted += _ =>
        {
            State = Ci2State.Fault;
            LastError = "serial_disconnected";
            // This arms the one-shot repeat check for the first input after a reconnect.
            _reconnectedRecently = true;
        };
    }

    /// <summary>
    /// Verified block establishment: enable total blocking, read back the
    /// settings, verify send channel and watchdog, and only then trust
    /// Blocked. Returns false (and faults) on ANY doubt.
    /// </summary>
    public async Task<bool> StartAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // ---- Connecting: assert Blocked BEFORE reading/verifying anything.
            State = Ci2State.Connecting;
            // Blocking is asserted before anything is read, so nothing is accepted while the
            // settings are still unverified.
            if (!await _client.SetAsync("CASH_TOTALBLOCKING", 1, ct))
                return Fail("block_not_acknowledged");
            State = Ci2State.Blocked;

            Settings = await _client.ReadSettingsAsync(ct);
            if (Settings is null) return Fail("settings_unreadable");

            foreach (var (key, value) in _config.ExpectedValues)
            {
                // A key that is absent from the device counts as a mismatch, the same as a wrong
                // value.
                if (!Settings.Values.TryGetValue(key, out int got) || got != value)
                    return Fail($"settings_mismatch:{key}");
            }

            if (!await _client.SetAsync("CASH_SEND_CHANNEL", 1, ct))
                return Fail("send_channel_not_acknowledged");
            if (!await _client.SetAsync("CASH_WATCHDOG", 1, ct))
                return Fail("watchdog_not_acknowledged");
            // The first reset goes out right after the watchdog is enabled.
            await _client.SendWatchdogResetAsync(ct);
            LastWatchdogReset = _now();
            LastError = null;
            // State remains Blocked; ApplyReadinessAsync is the place that
            // opens collection.
            await DrainAsync(ct);
            return true;
        }
        finally { _gate.Release(); }
    }

    bool Fail(string reason)
    {
        LastError = reason;
        State = Ci2State.Fault;
        return false;
    }

    /// <summary>Open or close collection to match booth readiness.</summary>
    public async Task<Ci2State> ApplyReadinessAsync(bool boothReady, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Any non-null LastError keeps collection closed, including a grant failure from
            // DrainAsync. Only a successful StartAsync clears it.
            bool wantOpen = boothReady && _config.Enabled && _config.OperatorActivated
                            && Settings is not null
                            && State is Ci2State.Blocked or Ci2State.Accepting
                            && LastError is null;

            if (wantOpen && State == Ci2State.Blocked)
            {
                if (await _client.SetAsync("CASH_TOTALBLOCKING", 0, ct))
                    State = Ci2State.Accepting;
                else LastError = "unblock_not_acknowledged";
            }
            else if (!wantOpen && State == Ci2State.Accepting)
            {
                if (await _client.SetAsync("CASH_TOTALBLOCKING", 1, ct))
                    State = Ci2State.Blocked;
                else { State = Ci2State.Fault; LastError = "block_not_acknowledged"; }
            }
            return State;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Periodic watchdog service; call at WatchdogInterval.
    /// </summary>
    public async Task WatchdogTickAsync(CancellationToken ct)
    {
        // This check runs without the gate.
        if (State is Ci2State.Off or Ci2State.Fault) return;
        await _client.SendWatchdogResetAsync(ct);
        LastWatchdogReset = _now();
    }

    async Task OnCashInAsync(int units, int? channel, string raw)
    {
        var now = _now();
        string? refusal = null;

        // A refused input is still recorded in the ledger but is never credited.
        if (State != Ci2State.Accepting) { refusal = "received_while_blocked"; }
        else if (channel is null) { refusal = "no_channel_in_message"; }
        else if (!ChannelValueMatches(channel.Value, units)) { refusal = "channel_value_mismatch"; }
        else
        {
            // absorb one bounce/repeat shortly after a reconnect
            if (_lastInput is not null
                && _lastInput.Raw == raw
                && now - _lastInput.ReceivedAt < DuplicateWindow
                && _reconnectedRecently)
            { refusal = "possible_repeat_after_reconnect"; }
        }

        string? source = SourceOf(channel);
        if (refusal is null && source is null) refusal = "channel_source_unknown";
        if (refusal is null && Ci2Sources.IsCard(source) && _cardSink is null)
            refusal = "card_sink_unavailable";

        string testTag = TestMode ? "test" : "live";
        var ev = _ledger.Record(now, raw, units, channel,
            (long)units * _config.CentsPerUnit, testTag, refusal, source,
            Ci2Sources.IsCard(source) ? _config.PriceCents : null);
        _lastInput = ev;
        _reconnectedRecently = false;

        // Test inputs and refused inputs are logged only and are never handed to a sink from here.
        if (testTag != "live" || refusal is not null) return;
        await DrainAsync(CancellationToken.None);
    }

    string? SourceOf(int? channel)
        => _config.ChannelSources.Count == 0
            ? "cash"                      // no channel map: everything is cash
            : channel is int ch && _config.ChannelSources.TryGetValue(ch, out var s) ? s : null;

    /// <summary>
    /// Hand recorded, uncredited events to the sinks. Single-flight so a slow
    /// grant can't double-credit.
    /// </summary>
    public async Task DrainAsync(CancellationToken ct)
    {
        // Only one drain runs at a time, so the same pending event can't be granted twice
        // concurrently.
        await _drain.WaitAsync(ct);
        try
        {
            // cash and card are granted DIFFERENTLY: cash units go straight
            // (one input = one credit); card units accumulate into whole
            // price groups (Ci2CardAccumulator).
            var pending = _ledger.PendingCredit;
            foreach (var ev in pending.Where(e => e.Source is null or "cash"))
            {
                try
                {
                    // A false result leaves the event pending for the next drain. An exception is
                    // recorded and the loop goes on.
                    if (await _sink.GrantAsync(ev, ct)) _ledger.MarkCredited(ev.Id);
                }
                catch (Exception e) { LastError = $"grant_failed:{e.GetType().Name}"; }
            }

            // Without a card sink, card events stay pending and are neither grouped nor reviewed.
            if (_cardSink is null) return;
            var plan = Ci2CardAccumulator.Evaluate(pending, _config.PriceCents);
            foreach (var (ids, review) in plan.Reviews) _ledger.MarkReview(ids, review);
            // Groups are stored in the ledger first, then granted from PendingCardGroups, so
            // groups left ungranted by an earlier drain are retried.
            foreach (var group in plan.Groups) _ledger.FormGroup(group);

            foreach (var grp in _ledger.PendingCardGroups)
            {
                try
                {
                    if (await _cardSink.GrantCardAsync(grp, ct))
                        _ledger.MarkGroupGranted(grp.Key);
                }
                catch (Exception e) { LastError = $"card_grant_failed:{e.GetType().Name}"; }
            }
        }
        finally { _drain.Release(); }
    }

    /// <summary>Connected and verified: blocked until the booth is ready, or accepting.</summary>
    public bool ReadyToRelease => State is Ci2State.Blocked or Ci2State.Accepting;

    /// <summary>Card units still waiting for a complete group.</summary>
    public long OpenCardBalanceCents
        => Ci2CardAccumulator.OpenBalanceCents(_ledger.PendingCredit, _config.PriceCents);

    /// <summary>Card units held for review.</summary>
    public long ReviewCardCents
        => _ledger.InReview.Where(e => Ci2Sources.IsCard(e.Source)).Sum(e => e.AmountCents);

    /// <summary>A channel's units must match the COIN or BILL value read from
    /// the settings.</summary>
    bool ChannelValueMatches(int channel, int units)
        => Settings is not null
           && ((Settings.Values.TryGetValue($"COIN{channel}", out var c) && c == units)
               || (Settings.Values.TryGetValue($"BILL{channel}", out var b) && b == units));

    public async Task StopAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The block result is ignored, and the state becomes Off regardless.
            if (State is Ci2State.Blocked or Ci2State.Accepting)
                await _client.SetAsync("CASH_TOTALBLOCKING", 1, ct);
            State = Ci2State.Off;
        }
        finally { _gate.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Stop errors are swallowed so the client is still disposed.
        try { await StopAsync(CancellationToken.None); } catch { }
        await _client.DisposeAsync();
    }

    public static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(50);
    /// <summary>
    /// This is the window within which an identical raw message after a reconnect counts as a
    /// repeat.
    /// </summary>
    public static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(2);
}

/// <summary>
/// Identity of a block target: process instance, configuration owner and
/// enrollment epoch.
/// </summary>
public sealed record Ci2BlockTarget(
    Ci2ProcessIdentity Instance,
    object? ConfigOwner,
    long EnrollmentEpoch,
    bool Configured);

/// <summary>Last applied block state, its result, and whether an apply is
/// in progress.</summary>
public sealed record Ci2BlockSnapshot(string Applied, string Result, bool Busy);
