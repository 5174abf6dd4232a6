/*
 * Turns a pulse from the tenant-selected HID path into at most one credit submission, tied to an
 * armed payment intent. EnsureIntent arms or reuses an intent that matches the current binding and
 * amount. HandlePulseAsync records each pulse in the outbox under a (bridge session, sequence) key
 * before consuming that intent, and SubmitAsync then sends the entry and writes the classified
 * result back to the outbox. ReplayPendingAsync sends pending hid entries through the same
 * SubmitAsync. The outbox state decides whether a repeated pulse is reported resolved, held for an
 * operator, or resubmitted, and a one-slot semaphore lets only one submission run at a time.
 */
using CydaTro.Core.Hardware;

namespace CydaTro.Core.Payments;

/// <summary>
/// Wires an exact-path HID pulse into one bounded, durable payment transaction.
///
/// The path is the terminal's identity (no VID needed): a pulse is accepted only
/// from the device this tenant explicitly selected. Gate state is read at
/// receipt, and a pulse is idempotent by (session, sequence).
/// </summary>
public sealed class HidNayaxPaymentPipeline
{
    /// <summary>
    /// Tags outbox entries written here; ReplayPendingAsync only replays entries carrying this
    /// source, so other sources sharing the outbox are left alone.
    /// </summary>
    public const string SourceName = "hid";

    private readonly NayaxPulseOutbox _outbox;
    private readonly NayaxIntentJournal _intents;
    private readonly HidPaymentBinding _binding;
    private readonly Func<PaymentGateSnapshot> _gate;
    /// <summary>
    /// Sends one entry for crediting; SubmitAsync turns any exception thrown while cancellation is
    /// not requested into a transport failure.
    /// </summary>
    private readonly Func<NayaxPulseOutboxEntry, CancellationToken, Task<HidPulseSubmitResult>> _submit;
    /// <summary>
    /// Persists a granted credit id with its expiry; a false return makes SubmitAsync answer
    /// RetryLater without updating the outbox entry.
    /// </summary>
    private readonly Func<NayaxPulseOutboxEntry, string, string, bool> _storeCredit;
    /// <summary>
    /// Clock in Unix milliseconds, injectable so callers can fix time; defaults to the current UTC
    /// time.
    /// </summary>
    private readonly Func<long> _unixNowMs;

    /// <summary>One credit request in flight at a time: pulses are serialised.</summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    public HidNayaxPaymentPipeline(
        NayaxPulseOutbox outbox,
        NayaxIntentJournal intents,
        HidPaymentBinding binding,
        Func<PaymentGateSnapshot> gate,
        Func<NayaxPulseOutboxEntry, CancellationToken, Task<HidPulseSubmitResult>> submit,
        Func<NayaxPulseOutboxEntry, string, string, bool> storeCredit,
        Func<long>? unixNowMs = null)
    {
        _outbox = outbox;
        _intents = intents;
        _binding = binding;
        _gate = gate;
        _submit = submit;
        _storeCredit = storeCredit;
        _unixNowMs = unixNowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>Operator-selected diagnostic session: no money authorised.</summary>
    public bool DiagnosticMode { get; set; }

    public HidPaymentBinding Binding => _binding;

    /// <summary>Opens a payment intent the pulse must be bound to, or reports why not.</summary>
    public NayaxIntentRecord? EnsureIntent(int amountCents, TimeSpan ttl)
    {
        var now = _unixNowMs();
        var active = _intents.Active(now);
        var gateSnapshot = _gate();

        // Any blocking condition also cancels the live intent, so a pulse arriving afterwards
        // finds no intent and is held rather than credited.
        if (!_binding.Complete || !gateSnapshot.Allowed || amountCents <= 0 || DiagnosticMode)
        {
            if (active is not null)
            {
                _intents.Cancel(active.IntentId, DiagnosticMode ? "diagnostic_mode" : "gate_closed", now);
            }
            return null;
        }

        if (active is not null)
        {
            // Reuse needs the amount and every binding field to match; an armed 200-cent intent
            // asked again for 250 cents is cancelled as binding_changed and a new one is armed.
            if (active.AmountCents == amountCents
                && HidPulseSource.SamePath(active.DevicePath, _binding.DevicePath)
                && active.TenantId == _binding.TenantId
                && active.PublicDeviceId == _binding.PublicDeviceId
                && active.TerminalSerial == _binding.TerminalSerial)
            {
                return active;
            }

            _intents.Cancel(active.IntentId, "binding_changed", now);
        }

        var record = new NayaxIntentRecord
        {
            IntentId = Guid.NewGuid().ToString("n"),
            TenantId = _binding.TenantId,
            PublicDeviceId = _binding.PublicDeviceId,
            TerminalSerial = _binding.TerminalSerial,
            DevicePath = _binding.DevicePath,
            AmountCents = amountCents,
            CreatedAtUnixMs = now,
            ExpiresAtUnixMs = now + (long)ttl.TotalMilliseconds,
        };
        // Returns the journal's stored record rather than the local object; a failed Arm yields
        // null.
        return _intents.Arm(record, now) ? _intents.Get(record.IntentId) : null;
    }

    public void CancelActive(string reason)
    {
        var now = _unixNowMs();
        var active = _intents.Active(now);
        if (active is not null)
        {
            _intents.Cancel(active.IntentId, reason, now);
        }
    }

    /// <summary>
    /// Handles one verified raw pulse, from the wire or replayed from the
    /// Payment Outbox: served, held for human resolution, refused, or
    /// retryable.
    /// </summary>
    public async Task<HidPulseOutcome> HandlePulseAsync(HidPulseObservation pulse, CancellationToken ct = default)
    {
        // The path check comes first, so pulses from any other device never reach the outbox or an
        // intent.
        if (!HidPulseSource.SamePath(pulse.DevicePath, _binding.DevicePath))
        {
            return HidPulseOutcome.IncorrectSource;
        }
        // Diagnostic pulses are not recorded either, which leaves nothing for replay to turn into
        // money.
        if (DiagnosticMode)
        {
            return HidPulseOutcome.DiagnosticOnly;
        }

        var key = NayaxPulseOutbox.KeyOf(pulse.BridgeSession, pulse.Sequence);

        // A key already in the outbox is never re-recorded or bound to a new intent: resolved and
        // held entries only report their state, and any other state is resubmitted.
        if (_outbox.Get(key) is { } existing)
        {
            return existing.State switch
            {
                NayaxPulseOutboxState.Resolved => HidPulseOutcome.AlreadyResolved,
                NayaxPulseOutboxState.Unresolved => HidPulseOutcome.HeldForOperator,
                _ => await SubmitAsync(existing, ct),
            };
        }

        var now = _unixNowMs();
        var intent = _intents.Active(now);
        var gateSnapshot = _gate();

        // The amount comes from the intent because the pulse carries none; with no intent it is 0.
        var entry = new NayaxPulseOutboxEntry
        {
            Key = key,
            BridgeSession = pulse.BridgeSession,
            Sequence = pulse.Sequence,
            DurationMs = pulse.DurationMs,
            Signal = "joystick",
            AmountCents = intent?.AmountCents ?? 0,
            ObservedAtMs = now,
            Source = SourceName,
            IntentId = intent?.IntentId,
            DevicePath = _binding.DevicePath,
        };

        if (intent is null)
        {
            // Without an intent the pulse is still stored as Unresolved for an operator;
            // NotDurable means even that write failed.
            return _outbox.Record(entry, NayaxPulseOutboxState.Unresolved, "no_active_intent")
                ? HidPulseOutcome.HeldForOperator : HidPulseOutcome.NotDurable;
        }
        if (!gateSnapshot.Allowed)
        {
            // A closed gate at receipt also closes the intent, so no later pulse can consume it.
            _intents.Cancel(intent.IntentId, "gate_closed_at_receipt", now);
            return _outbox.Record(entry, NayaxPulseOutboxState.Unresolved, "blocked_at_receipt")
                ? HidPulseOutcome.HeldForOperator : HidPulseOutcome.NotDurable;
        }
        // The entry is durable as Pending before the intent is consumed, so an interruption
        // between the two leaves a pending entry that replay can submit.
        if (!_outbox.Record(entry, NayaxPulseOutboxState.Pending, null))
        {
            return HidPulseOutcome.NotDurable;
        }
        // If the intent cannot be bound to this key, the pending entry is downgraded to Unresolved
        // so it is never submitted.
        if (!_intents.Consume(intent.IntentId, key, now))
        {
            _outbox.Apply(key, NayaxPulseDisposition.Unresolved, "intent_not_bound", null, now);
            return HidPulseOutcome.HeldForOperator;
        }

        return await SubmitAsync(_outbox.Get(key)!, ct);
    }

    /// <summary>Replays durable, unresolved pulses after restart. Returns the count replayed.</summary>
    public async Task<int> ReplayPendingAsync(CancellationToken ct = default)
    {
        var count = 0;
        // Each pending hid entry is counted whatever its outcome; SubmitAsync re-reads state, so
        // an entry resolved meanwhile is not resent.
        foreach (var entry in _outbox.Pending().Where(static e => e.Source == SourceName))
        {
            await SubmitAsync(entry, ct);
            count++;
        }

        return count;
    }

    private async Task<HidPulseOutcome> SubmitAsync(NayaxPulseOutboxEntry entry, CancellationToken ct)
    {
        // Waiting happens outside the try, so a cancelled wait throws without releasing a slot it
        // never took.
        await _sendGate.WaitAsync(ct);
        try
        {
            // State is re-read inside the lock because another caller may have resolved or held
            // this entry while this one waited.
            var current = _outbox.Get(entry.Key);
            if (current is null)
            {
                return HidPulseOutcome.NotDurable;
            }
            if (current.State == NayaxPulseOutboxState.Resolved)
            {
                return HidPulseOutcome.AlreadyResolved;
            }
            if (current.State == NayaxPulseOutboxState.Unresolved)
            {
                return HidPulseOutcome.HeldForOperator;
            }

            HidPulseSubmitResult result;
            try
            {
                result = await _submit(current, ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // With cancellation requested the exception propagates instead, and the entry
                // keeps its current state.
                result = new HidPulseSubmitResult(TransportFailed: true, Ok: false, CreditId: null,
                    Reason: "transport_failure", ExpiresAt: null);
            }

            var now = _unixNowMs();
            var disposition = NayaxPulseOutbox.Classify(result.TransportFailed, result.Ok, result.CreditId, result.Reason);
            // A granted credit is stored before the outbox is marked; if storing fails the entry
            // keeps its state and a later attempt can retry.
            if (disposition == NayaxPulseDisposition.Resolved
                && !string.IsNullOrWhiteSpace(result.CreditId)
                && !_storeCredit(current, result.CreditId!, result.ExpiresAt))
            {
                return HidPulseOutcome.RetryLater;
            }

            // Transport failures are stored under a fixed reason, whatever reason the result held.
            _outbox.Apply(current.Key, disposition,
                result.TransportFailed ? "transport_failure" : result.Reason, result.CreditId, now);

            // A Resolved disposition without a credit id reports AlreadyResolved; dispositions
            // other than Resolved or Unresolved report RetryLater.
            return disposition switch
            {
                NayaxPulseDisposition.Resolved => !string.IsNullOrWhiteSpace(result.CreditId)
                    ? HidPulseOutcome.CreditGranted : HidPulseOutcome.AlreadyResolved,
                NayaxPulseDisposition.Unresolved => HidPulseOutcome.HeldForOperator,
                _ => HidPulseOutcome.RetryLater,
            };
        }
        finally
        {
            _sendGate.Release();
        }
    }
}
