/*
 * Tracks the state of one booth payment: waiting for payment, timing out, applying release
 * requests through NayaxGate, consuming the release when capture starts, and restoring it after a
 * failed capture or a restart. Time comes from an injectable millisecond clock, so callers can
 * supply their own time source. The expected order is BeginPayment, then ApplyEvent with
 * CheckTimeout polled meanwhile, then StartCapture, then CaptureFailed or Finish. Most state
 * changes also set LastEventNote as a short status text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Core.Payments;

public sealed class NayaxPaymentSession
{
    private readonly Func<long> _now;
    private readonly int _timeoutMs;

    /// <summary>
    /// Defaults: the clock reads UTC Unix milliseconds and the timeout is 120000 ms, two minutes.
    /// </summary>
    public NayaxPaymentSession(Func<long>? now = null, int timeoutMs = 120000)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _timeoutMs = timeoutMs;
    }

    public NayaxState State { get; private set; }
    public NayaxRefusal LastRefusal { get; private set; }
    public NayaxRelease? Release { get; private set; }
    public string? LastEventNote { get; private set; }
    public long? StartedAtMs { get; private set; }
    public bool TestMode { get; private set; }

    public void TerminalUnknown() { State = NayaxState.TerminalUnknown; LastEventNote = "geen gekoppelde Nayax-terminal"; }
    public void Offline() { State = NayaxState.Offline; LastEventNote = "geen verbinding met de betaalprovider"; }

    public void BeginPayment(bool testMode)
    {
        TestMode = testMode;
        StartedAtMs = _now();
        State = NayaxState.AwaitingPayment;
        LastRefusal = NayaxRefusal.None;
        LastEventNote = testMode ? "simulatie gestart" : "wachten op betaling";
    }

    /// <summary>
    /// Returns true only on the call that moves AwaitingPayment to Timeout; with a start at 1000
    /// and the default timeout, a check at 121000 times out and one at 120999 does not.
    /// </summary>
    public bool CheckTimeout()
    {
        if (State != NayaxState.AwaitingPayment || StartedAtMs == null) return false;
        if (_now() - StartedAtMs.Value < _timeoutMs) return false;
        State = NayaxState.Timeout;
        LastEventNote = "geen reactie van de terminal";
        return true;
    }

    public NayaxDecision ApplyEvent(NayaxReleaseRequest request, Func<NayaxRelease> createRelease)
    {
        var decision = NayaxGate.DecideRelease(request);
        if (!decision.Ok)
        {
            LastRefusal = decision.Reason;
            // A refusal never touches Release: a not-approved cancel becomes Cancelled and other
            // not-approved outcomes Declined, a test-mode refusal keeps waiting, a duplicate keeps
            // the current state, and any other reason gives Error.
            State = decision.Reason switch
            {
                NayaxRefusal.NotApproved => request.Outcome == NayaxOutcome.Cancelled ? NayaxState.Cancelled : NayaxState.Declined,
                NayaxRefusal.TestMode => NayaxState.AwaitingPayment,
                NayaxRefusal.Duplicate => State,
                _ => NayaxState.Error,
            };
            LastEventNote = decision.Reason.ToString();
            return decision;
        }

        // createRelease runs only after the gate approves.
        Release = createRelease();
        State = NayaxState.ReleaseGranted;
        LastRefusal = NayaxRefusal.None;
        LastEventNote = request.Source == NayaxSource.Event ? "betaling bevestigd door Nayax" : "vrijgavepuls ontvangen";
        return decision;
    }

    /// <summary>De vrijgave wordt alleen geconsumeerd als de gate de opname toestaat;
    /// anders faalt de gate zonder state te wijzigen.</summary>
    public NayaxGateDecision StartCapture(string tenantId, string deviceId)
    {
        var gate = NayaxGate.BoothMayCapture(Release, tenantId, deviceId, _now());
        if (!gate.Ok) return gate;
        Release = NayaxGate.ConsumeRelease(Release!, _now());
        State = NayaxState.ReleaseConsumed;
        LastEventNote = "opname gestart";
        return gate;
    }

    /// <summary>Opname mislukt: de vrijgave gaat terug naar ReleaseGranted en mag dus
    /// opnieuw gebruikt worden.</summary>
    public void CaptureFailed()
    {
        // With no release to restore, the session falls to Error and LastEventNote stays as it
        // was.
        if (Release == null) { State = NayaxState.Error; return; }
        Release = NayaxGate.ReleaseAfterCaptureFailure(Release);
        State = NayaxState.ReleaseGranted;
        LastEventNote = "opname mislukt - vrijgave blijft geldig";
    }

    public void Finish()
    {
        // TestMode and LastRefusal survive Finish; the next BeginPayment resets the refusal.
        Release = null;
        State = NayaxState.Idle;
        StartedAtMs = null;
        LastEventNote = "sessie afgerond";
    }

    public void RestoreAfterRestart(NayaxRelease? persisted, string tenantId, string deviceId)
    {
        // A persisted release is kept only if it still passes the same capture check StartCapture
        // uses; otherwise the session resets to Idle without clearing StartedAtMs.
        if (persisted == null || !NayaxGate.BoothMayCapture(persisted, tenantId, deviceId, _now()).Ok)
        {
            Release = null;
            State = NayaxState.Idle;
            LastEventNote = "geen openstaande vrijgave na herstart";
            return;
        }
        Release = persisted;
        State = NayaxState.ReleaseGranted;
        LastEventNote = "openstaande vrijgave hersteld";
    }
}
