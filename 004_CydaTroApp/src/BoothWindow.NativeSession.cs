/*
 * Reconciles payment attempts the booth still holds, meaning QR payment intents and guest
 * checkouts, with the payment server, and drives the native QR payment flow: resuming a remembered
 * intent, preparing an idle walk-up code, starting a session from a terminal payment and gating
 * remote access. ReleaseRetainedPaymentsAsync passes each retained item to
 * ReconcileRetainedItemAsync, which can hand an unshown checkout to RetireUnshownCheckoutAsync.
 * Each successful retirement ends in OnRetainedQrRetired, which clears the window's QR state.
 * Before each local change the methods re-verify the captured ConfigRequestOwner and check that
 * _config is still the same object, so a config swap during an await stops the step. Flags such as
 * _retainedPaymentChecking, _nativeQrResuming, _nativeQrOffering and _nativeTerminalChecking stop
 * a flow from starting again while it already runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using CydaTro.Core;
using CydaTro.Hardware.Camera;
using CydaTro.Core.Payments;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using CydaTro.Core.Screenshots;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Printing;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// Returns null when nothing blocks release, otherwise a reason string. If the store already
    /// reports the remembered intent as retired, it clears the in-memory QR state and counts as
    /// released. An intent still held in memory, or a pending checkout in the store, keeps a
    /// reason.
    /// </summary>
    private async Task<string?> ReleaseRememberedQrAsync(
        NativeSessionStore sessions, NativeSessionScope scope, CancellationToken ct)
    {
        var remembered = _nativeQrIntent;
        if (remembered is not null && await sessions.IsRetiredQrAsync(remembered, ct))
        {
            AppendRuntimeLog("Afgesloten QR-poging " + ShortId(remembered)
                + " losgelaten; nieuwe instellingen kunnen worden toegepast.");
            OnRetainedQrRetired(remembered);
            return null;
        }
        // Reads the field again rather than using remembered, so a value set or cleared during the
        // await above is the one that counts.
        if (_nativeQrIntent is { } memoryIntent)
        {
            var reason = "open_qr_in_memory " + ShortId(memoryIntent);
            LogRetainedCheck(reason);
            return reason;
        }
        // Covers a pending checkout in the store that the retained-checkout listing did not
        // return.
        if (sessions.HasPendingGuestCheckout(scope.TenantId, scope.DeviceId, scope.EnrollmentId))
        {
            LogRetainedCheck("checkout_held_but_not_listed");
            return "checkout_held_but_not_listed";
        }
        return null;
    }

    /// <summary>
    /// Callers pass exactly one of payment or checkoutItem. Returns null once the item has been
    /// retired locally, otherwise "label reason" for the caller's kept list. Owner and config are
    /// checked before any server call and again before the local retire, because the server calls
    /// in between can outlast a config change.
    /// </summary>
    private async Task<string?> ReconcileRetainedItemAsync(
        ConfigRequestOwner owner, LocalDeviceConfig config, NativeSessionStore sessions,
        LocalDatabase database, NativeSessionToken? payment,
        (NativeSessionScope Scope, NativeGuestPlan Plan)? checkoutItem, CancellationToken ct)
    {
        await owner.VerifyAsync(database, active: true, ct);
        // On a mismatch it returns without touching the server or the store.
        if (!CanReconcileRetainedPayment() || !ReferenceEquals(config, _config))
            return "booth_busy_or_config_changed";
        var api = GetNativeSessionApi();
        NativeQrIntent? status;
        string label;
        if (payment is not null) // ---- a retained QR payment
        {
            var intent = payment.IntentId;
            if (intent is null) return "qr_without_intent";
            label = "qr " + ShortId(intent);
            // A paid intent whose credit is neither claimed nor under review
            // is sent for review first.
            status = await api.IntentAsync(intent, ct);
            if (status is { Ok: true, Paid: true }
                && status.CreditState is not "claimed" and not "review")
                status = await api.ReviewStalledIntentAsync(intent, ct);
            // A status that cannot be retired keeps the item, e.g. "qr 1a2b3c4d status=open
            // credit=- paid=False confirmed=False reason=-".
            if (!NativeQrMonitor.CanRetire(status, intent))
                return label + " " + Describe(status);
        }
        else // ---- a retained checkout
        {
            // The null-forgiving access relies on callers passing a checkout whenever payment is
            // null.
            var (scope, plan) = checkoutItem!.Value;
            label = "checkout " + ShortId(plan.DescriptorId);
            // Only the plan-keyed retained read, verified by the server hash,
            // is consulted for this checkout.
            NativeQrIntent? read = null;
            // Without a 64-character hash, read stays null and the checkout goes to
            // RetireUnshownCheckoutAsync.
            if (plan.ServerHash is { Length: 64 } verifier)
            {
                try
                {
                    read = await api.ReadRetainedGuestIntentAsync(
                        plan.DescriptorId, verifier, ct);
                    if (read is { Ok: true, Paid: true, IntentId: { } iid }
                        && read.CreditState is not "claimed" and not "review")
                        read = await api.ReviewStalledIntentAsync(iid, ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // A server failure is only logged. read keeps whatever was assigned before the
                    // exception, which is null if the first call failed. Cancellation is not
                    // caught.
                    LogRetainedCheck(label + " server "
                        + (ex is DeviceApiException d ? $"HTTP {d.StatusCode}" : ex.GetType().Name));
                }
            }
            // A paid read with no intent id, or one whose intent cannot be retired, keeps the
            // checkout so a paid attempt is not released.
            if (read is { Ok: true, Paid: true } entitled
                    && (entitled.IntentId is not { } paidIntent
                        || !NativeQrMonitor.CanRetire(entitled, paidIntent)))
                return label + " " + Describe(entitled);
            // Only an Ok read that is an unused checkout or a retirable intent becomes the status.
            // A null, failed or non-retirable read goes to the unshown-checkout path.
            if (read is { Ok: true } held
                    && (NativeQrMonitor.IsUnusedCheckout(held)
                        || (held.IntentId is { } activeIntent
                            && NativeQrMonitor.CanRetire(held, activeIntent))))
                status = held;
            else
                return await RetireUnshownCheckoutAsync(owner, config, sessions, database,
                    scope, plan, read, ct);
        }
        // Verifies again because the server awaits above may have let the owner or config change.
        await owner.VerifyAsync(database, active: true, ct);
        if (!CanReconcileRetainedPayment() || !ReferenceEquals(config, _config))
            return "booth_busy_or_config_changed";
        // Marks the local retire as in progress. The finally clears it on every exit, including
        // conflicts.
        _retainedPaymentRetiring = true;
        try
        {
            // The two store calls report differently: the QR retire returns a bool, and the
            // checkout retire returns a conflict reason or null. Both become a failure string.
            var failure = payment is not null
                ? (await sessions.RetireQrAsync(payment.Scope, status!, ct)
                    ? null : "local_retire_conflict")
                : await sessions.RetireGuestCheckoutWithReasonAsync(
                    checkoutItem!.Value.Scope, checkoutItem.Value.Plan, status!, ct) is { } reason
                    ? "local_retire_conflict:" + reason
                    : null;
            if (failure is not null) return label + " " + failure;
            // Drops the in-memory guest plan only when it belongs to the checkout just retired.
            if (payment is null && _nativeGuestPlan?.DescriptorId == checkoutItem!.Value.Plan.DescriptorId)
                _nativeGuestPlan = null;
            AppendRuntimeLog(
                (payment is null ? "Afrekening " + ShortId(checkoutItem!.Value.Plan.DescriptorId) + ": " : "")
                + (status!.Paid
                    ? "Betaalde QR-poging staat in beheer ter controle."
                    : "Eerdere QR-poging afgesloten na serverbevestiging."));
            // Checkout statuses may carry no intent id. In that case OnRetainedQrRetired only
            // clears the plan when no QR intent is in memory.
            OnRetainedQrRetired(status!.IntentId, status.Paid);
            return null;
        }
        finally { _retainedPaymentRetiring = false; }
    }

    // Releases a checkout whose payment QR was never shown, locally only.
    private async Task<string?> RetireUnshownCheckoutAsync(
        ConfigRequestOwner owner, LocalDeviceConfig config, NativeSessionStore sessions,
        LocalDatabase database, NativeSessionScope scope, NativeGuestPlan plan,
        NativeQrIntent? read, CancellationToken ct)
    {
        // Returns strings in the same "label reason" form as ReconcileRetainedItemAsync, so the
        // caller's kept list reads alike.
        var label = "checkout " + ShortId(plan.DescriptorId);
        // A QR intent held in memory may still be payable.
        if (_nativeQrIntent is not null) return label + " qr_in_memory";
        // The in-memory check above runs first, so a live QR blocks release even before the owner
        // is verified.
        await owner.VerifyAsync(database, active: true, ct);
        if (!CanReconcileRetainedPayment() || !ReferenceEquals(config, _config))
            return "booth_busy_or_config_changed";
        _retainedPaymentRetiring = true;
        try
        {
            // A store conflict keeps the checkout. The server context comes from the read's
            // Reason, then its Status, then a fixed fallback, or a note that the server was not
            // reached when read is null.
            if (await sessions.RetireUnshownGuestCheckoutWithReasonAsync(scope, plan, ct)
                is { } conflict)
                return label + " local_retire_conflict:" + conflict
                    + (read is null ? " (server niet bereikt)"
                        : " (server: " + (read.Reason ?? read.Status ?? "onbekend") + ")");
            if (_nativeGuestPlan?.DescriptorId == plan.DescriptorId) _nativeGuestPlan = null;
            AppendRuntimeLog(
                "Afrekening " + ShortId(plan.DescriptorId)
                + " losgelaten: de betaal-QR is nooit getoond, dus niemand kan betaald hebben"
                + (read is null ? " (server niet bereikt)."
                    : " (server: " + (read.Reason ?? read.Status ?? "onbekend") + ")."));
            // With a null id, OnRetainedQrRetired clears the guest plan only if no QR intent is in
            // memory, then kicks config sync.
            OnRetainedQrRetired(null);
            return null;
        }
        finally { _retainedPaymentRetiring = false; }
    }

    /// <summary>
    /// Remote command: Done only when every examined item was released, otherwise Failed with
    /// "payments_kept" and the counts. The checks run in order: a busy wait reason, then
    /// enrollment, then an already running check.
    /// </summary>
    private async Task<RemoteCommandOutcome> ReleaseRetainedPaymentsAsync(CancellationToken ct)
    {
        string? memory = null;
        // Returns before capturing the owner, so a busy booth never touches the database here.
        if (RetainedPaymentWaitReason() is { } busy)
            return RemoteCommandOutcome.Failed("booth_busy", new Dictionary<string, object?> { ["wait"] = busy });
        var owner = await ConfigRequestOwner.CaptureAsync(NativeDatabase, ct);
        // Tenant, device and enrollment must each be non-empty, otherwise the booth counts as not
        // enrolled.
        if (owner.Tenant is not { Length: > 0 } tenant || owner.Device is not { Length: > 0 } device
            || owner.Enrollment is not { Length: > 0 } enrollment)
            return RemoteCommandOutcome.Failed("booth_not_enrolled");
        // A second call while one is running fails with check_running instead of reconciling the
        // same items twice.
        if (_retainedPaymentChecking) return RemoteCommandOutcome.Failed("check_running");
        _retainedPaymentChecking = true;
        var released = 0; var kept = new List<string>();
        try
        {
            var config = _config;
            // The scope carries only the enrollment identity, and its remaining fields are left
            // empty.
            var scope = new NativeSessionScope(tenant, device, enrollment, "", "", null);
            var sessions = NativeSessions; var database = NativeDatabase;
            var payments = await sessions.RetainedQrPaymentsAsync(scope, ct);
            var checkouts = await sessions.RetainedGuestCheckoutsAsync(scope, ct);
            // At most 25 payments and 25 checkouts are examined per call. Any beyond that stay
            // retained until a later call.
            foreach (var payment in payments.Take(25))
                try
                {
                    // Per-item exceptions are caught, so one failure is recorded as kept (e.g. "qr
                    // 1a2b3c4d HTTP 503") and the loop continues. Cancellation still propagates.
                    if (await ReconcileRetainedItemAsync(
                            owner, config, sessions, database, payment, null, ct) is { } keep)
                        kept.Add(keep);
                    else released++;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    kept.Add("qr " + ShortId(payment.IntentId) + " " + ErrorKind(ex));
                }
            foreach (var checkout in checkouts.Take(25))
                try
                {
                    if (await ReconcileRetainedItemAsync(
                            owner, config, sessions, database, null, checkout, ct) is { } keep)
                        kept.Add(keep);
                    else released++;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    kept.Add("checkout " + ShortId(checkout.Plan.DescriptorId) + " " + ErrorKind(ex));
                }
            // The in-memory and unlisted-checkout check only runs when both retained lists came
            // back empty.
            if (payments.Count + checkouts.Count == 0
                && (memory = await ReleaseRememberedQrAsync(sessions, scope, ct)) is not null)
                kept.Add(memory);
            // Resets the deduplication used by LogRetainedCheck, so the next identical reason is
            // logged again.
            _lastRetainedPaymentCheckError = null;
            AppendRuntimeLog(
                $"Beheer liet betaalpogingen controleren: {released} vrijgegeven, {kept.Count} blijven staan"
                + (kept.Count > 0 ? " (" + string.Join("; ", kept) + ")." : "."));
        }
        finally { _retainedPaymentChecking = false; _retainedPaymentRetiring = false; }
        // Reached only when the try block finished without an exception, so cancellation skips the
        // sync kick and the result.
        ConfigSync?.Kick();
        var result = new Dictionary<string, object?>
        {
            ["released"] = released,
            ["kept"] = kept.Count,
            ["kept_reasons"] = kept
        };
        // For example, 2 released and 1 kept gives Failed("payments_kept") with released=2, kept=1
        // and the single kept reason.
        return kept.Count == 0 ? RemoteCommandOutcome.Done(result)
            : RemoteCommandOutcome.Failed("payments_kept", result);
    }
    /// <summary>
    /// Formats errors the same way the other catch blocks here do: the HTTP status for device API
    /// errors, otherwise the exception type name.
    /// </summary>
    private static string ErrorKind(Exception error) =>
        error is DeviceApiException api ? $"HTTP {api.StatusCode}" : error.GetType().Name;

    /// <summary>
    /// Keeps the first 8 characters: "abcdefghijk" becomes "abcdefgh". Ids of 8 or fewer characters
    /// are returned unchanged, and null becomes "-".
    /// </summary>
    private static string ShortId(string? id) => id is { Length: > 8 } ? id[..8] : id ?? "-";

    /// <summary>
    /// Null fields print as "-", so the string always has the same five keys.
    /// </summary>
    private static string Describe(NativeQrIntent s) =>
        $"status={s.Status ?? "-"} credit={s.CreditState ?? "-"} paid={s.Paid} confirmed={s.RetirementConfirmed} reason={s.Reason ?? "-"}";

    /// <summary>
    /// Logs a reason only when it differs from the last one logged, so repeated checks with the
    /// same outcome do not flood the log.
    /// </summary>
    private void LogRetainedCheck(string reason)
    {
        if (_lastRetainedPaymentCheckError == reason) return;
        _lastRetainedPaymentCheckError = reason;
        AppendRuntimeLog("Eerdere betaalpoging nog niet afgesloten: " + reason);
    }

    /// <summary>
    /// Full cleanup happens only when intentId matches the QR held in memory. It stops polling,
    /// clears the owner, cancel and pause flags, hides the code, drops the plan and leaves the
    /// payment phase. A null id with no QR in memory only drops the plan. Config sync is kicked in
    /// every case.
    /// </summary>
    private void OnRetainedQrRetired(string? intentId, bool paid = false)
    {
        if (intentId is not null && _nativeQrIntent == intentId)
        {
            StopNativeQrPoll();
            _nativeQrIntent = null;
            _nativeQrOwner = null;
            _nativeQrCancelRequested = false;
            _nativeQrPaused = false;
            HideNativePaymentQr();
            NativeQrStatusText.Text = "Betaling afgesloten; nieuwe instellingen kunnen worden toegepast.";
            _nativeGuestPlan = null;
            // A paid attempt waits a little longer before the next walk-up code.
            _nextWalkUpQrAt = DateTimeOffset.UtcNow.AddSeconds(paid ? 10 : 2);
            // The error reason records that the last attempt ended paid and under review.
            if (paid) _walkUpQrError = "paid_review";
            HoldWelcomeForPayment(false);
            // Returns the guest to Idle only if it is still on the payment screen.
            if (_guestPhase == GuestPhase.Payment) SetGuestPhase(GuestPhase.Idle, 0);
        }
        else if (intentId is null && _nativeQrIntent is null)
        {
            _nativeGuestPlan = null;
        }
        ConfigSync?.Kick();
    }

    /// <summary>
    /// Resumes polling for a QR intent recovered from the store or held in memory, or asks the
    /// server for one when a checkout is pending without an intent. It returns silently under any
    /// guard. The captured generation lets a later restart invalidate this run.
    /// </summary>
    private async Task ResumeNativeQrAsync()
    {
        if (_nativeQrResuming || _nativeQrOffering || _nativeQrPaused || _nativeQrPoll is not null
                || _nativeSession is not null || !NativeGuestOwned || ConfigFence.Pending
                || _nativeStarting || !NativeStartReady(true)
                || _config.Experience?.Payment is not { Paid: true, Method: "qr" })
            return;
        _nativeQrResuming = true;
        var config = _config;
        var generation = _nativeQrGeneration;
        try
        {
            var ct = _remoteCommandLifetime.Token;
            var owner = await ConfigRequestOwner.CaptureAsync(NativeDatabase, ct);
            var scope = await NativePaymentScopeAsync(config, ct);
            if (scope is null) return;
            // The recovered record's intent wins over the one in memory.
            var retained = await NativeSessions.RecoverAsync(scope, ct);
            var cancelRequested = retained is not null
                && await NativeSessions.QrCancellationRequestedAsync(retained, ct);
            _nativeQrCancelRequested = cancelRequested;
            var exact = retained?.IntentId ?? _nativeQrIntent;
            await owner.VerifyAsync(NativeDatabase, true, ct);
            if (!ReferenceEquals(config, _config) || !NativeStartReady(true)) return;
            await NativeControllerAsync();
            // A pending checkout without an intent gets one from the server now.
            if (exact is null && NativeSessions.HasPendingGuestCheckout(
                    scope.TenantId, scope.DeviceId, scope.EnrollmentId))
            {
                var plan = await NativeSessions.GuestPlanAsync(scope, ct);
                await owner.VerifyAsync(NativeDatabase, true, ct);
                // Needs both the plan's server hash and an existing API client, otherwise no
                // server request is made.
                if (plan?.ServerHash is { } verifier && _nativeApi is { } api
                    && ReferenceEquals(config, _config))
                {
                    // At most one request per 10 seconds.
                    if (DateTimeOffset.UtcNow < _nextRetainedCheckoutWireAt) return;
                    // The time is set before the request, so a failed request also waits 10
                    // seconds. LogWalkUpQrWait may shorten this for a pending session sync.
                    _nextRetainedCheckoutWireAt = DateTimeOffset.UtcNow.AddSeconds(10);
                    api.SetGuestDescriptor(plan.StartKey, plan.DescriptorId, verifier);
                    var result = await api.GuestIntentAsync(plan.DescriptorId, ct);
                    await owner.VerifyAsync(NativeDatabase, true, ct);
                    if (!ReferenceEquals(config, _config) || !NativeStartReady(true)) return;
                    // An unconfirmed or failed result only logs its reason, falling back to a
                    // fixed text, and leaves the checkout pending for a later try.
                    if (result is not { Ok: true, IntentId: { } createdIntent })
                    {
                        LogWalkUpQrWait(result.Reason ?? "onbevestigd");
                        return;
                    }
                    // Binds the new intent to the plan in the store, then recovers again so the
                    // cancellation flag reflects the bound record.
                    await NativeSessions.BindGuestPlanAsync(scope, plan, createdIntent, null, ct);
                    exact = createdIntent;
                    var booted = await NativeSessions.RecoverAsync(scope, ct);
                    cancelRequested = booted is not null
                        && await NativeSessions.QrCancellationRequestedAsync(booted, ct);
                    _nativeQrCancelRequested = cancelRequested;
                    _nativeQrIntent = exact;
                    // Only an open, unpaid code that was not cancelled is shown.
                    if (!cancelRequested && result is { Paid: false, Status: null or "open" })
                        ShowNativePaymentQr(result);
                }
            }
            // An intent the store already reports as retired is not polled.
            if (exact is null || await NativeSessions.IsRetiredQrAsync(exact, ct)) return;
            await owner.VerifyAsync(NativeDatabase, true, ct);
            // A changed generation, a start in progress or a config swap means another flow now
            // owns the QR, so this run does not attach a poll.
            if (generation != _nativeQrGeneration || _nativeStarting
                || !ReferenceEquals(config, _config) || !NativeStartReady(true)) return;
            _nativeQrIntent = exact;
            _nativeQrOwner = owner;
            // Polling receives the same scope, config and owner that were verified above.
            EnsureNativeQrPoll(scope, config, owner, exact);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors are logged only while the config is unchanged and no server unpair is
            // pending. Cancellation is silent.
            if (ReferenceEquals(config, _config) && !ServerUnpairPending)
                LogWalkUpQrWait(ex is DeviceApiException api ? $"HTTP {api.StatusCode}" : ex.GetType().Name);
        }
        finally { _nativeQrResuming = false; }
    }

    // Whether the guest catalog allows the walk-up payment code for a booth
    // with a single photo capture mode; cached per config.
    private bool WalkUpQrAvailable
    {
        // A failed capture-mode check returns before the cache is touched. The cache is keyed by
        // config reference, so a new config object forces a fresh parse.
        get
        {
            if (CaptureModes is not { Single: "photo", Assigned.Count: 1 })
                return false;
            if (_walkUpQrOfferConfig is { } cached && ReferenceEquals(cached.Config, _config))
                return cached.Available;
            bool available;
            try
            {
                available = NativeGuestCatalog.Parse(_config.GuestJson)?.AllowsWalkUpQr == true;
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException
                or InvalidOperationException or KeyNotFoundException)
            {
                // A catalog that cannot be parsed counts as unavailable, and that result is cached
                // like any other.
                available = false;
            }
            _walkUpQrOfferConfig = (_config, available);
            return available;
        }
    }

    // One quiet attempt per idle entry: a failure only logs, and the next
    // attempt waits at least 10 seconds.
    private async Task PrepareWalkUpQrAsync()
    {
        // Needs an idle, camera-ready booth with live QR payment. Test mode never gets a walk-up
        // code.
        if (!GuestDesignOwned || _nativeQrOffering || _nativeQrResuming
            || _nativeQrIntent is not null || _nativeQrPaused || _nativeStarting
            || _nativeFinalizing || _nativeSession is not null
            || !_session.CanStart || _guestPhase != GuestPhase.Idle
            || _guestStartupState != GuestStartupState.Idle
            || _config.Experience?.Payment is not { Paid: true, Method: "qr", TestMode: false }
            || DateTimeOffset.UtcNow < _nextWalkUpQrAt
            || !NativeStartReady() || !_cameraReady)
            return;
        var config = _config;
        _nativeQrOffering = true;
        // The next attempt is pushed back before anything can fail, which keeps the 10-second
        // spacing.
        _nextWalkUpQrAt = DateTimeOffset.UtcNow.AddSeconds(10);
        try
        {
            if (!WalkUpQrAvailable || CurrentConfigGate().PaymentPending
                || NativeGuestRefusal(config) is not null)
                return;
            // Walk-up codes are only offered for photo mode, matching the single-photo check in
            // WalkUpQrAvailable.
            _activeMode = "photo";
            await AdmitNativeSessionAsync(offerQrOnly: true);
            // The previous error is cleared only if an intent appeared under the same config.
            if (ReferenceEquals(config, _config) && _nativeQrIntent is not null)
                _walkUpQrError = null;
            return;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!ReferenceEquals(config, _config)) return; // a later-generation attempt owns the reason
            // A "payment_gate_blocked..." message is logged in full. Other errors reduce to an
            // HTTP status or a type name.
            var reason = ex is DeviceApiException api ? $"HTTP {api.StatusCode}"
                : ex.Message.StartsWith("payment_gate_blocked", StringComparison.Ordinal) ? ex.Message
                : ex.GetType().Name;
            LogWalkUpQrWait(reason);
        }
        finally
        {
            // Clears the offering and deferral flags on every exit. UI refresh is skipped once the
            // dispatcher is shutting down.
            _nativeQrOffering = false;
            _nativeAdmissionDeferred = false;
            if (!Dispatcher.HasShutdownStarted)
            {
                UpdateGuestStage();
                KickPendingGuestConfigWhenIdle();
            }
        }
    }

    /// <summary>
    /// Logs each distinct reason once and remembers it for later comparison. For
    /// previous_session_sync_pending it shortens both retry timers: 2 seconds the first time, 5
    /// seconds on a repeat, replacing the 10-second spacing.
    /// </summary>
    private void LogWalkUpQrWait(string reason)
    {
        var repeated = _walkUpQrError == reason;
        if (!repeated)
            AppendRuntimeLog("Betaalcode wordt opnieuw voorbereid: " + reason);
        _walkUpQrError = reason;
        if (reason == "previous_session_sync_pending")
        {
            // Back off while an earlier session still waits to be synced.
            var delay = repeated ? 5 : 2;
            _nextWalkUpQrAt = _nextRetainedCheckoutWireAt = DateTimeOffset.UtcNow.AddSeconds(delay);
        }
        UpdatePaymentQrInBand();
    }

    /// <summary>
    /// Looks for a terminal payment receipt and, if one exists, starts a session with it. A
    /// retained session in claim_pending, capturing or prepared reuses its intent. Otherwise a
    /// terminal release is looked up by price, using 0 when no payment is configured.
    /// </summary>
    private async Task TryStartNativeTerminalAsync()
    {
        if (_nativeTerminalChecking || !NativeTerminalServerReady
            || NativeTerminalSource is not { } source || _nativeSession is not null
            || _nativeStarting || !NativeGuestOwned || ConfigFence.Pending
            || !_session.CanStart || !NativeStartReady(true)
            || NativeGuestRefusal(_config) is not null)
            return;
        _nativeTerminalChecking = true;
        var config = _config;
        // If an unpair happens during the awaits, the epoch changes and no session is started.
        var unpairEpoch = EnrollmentStateStore.CurrentUnpairEpoch;
        try
        {
            var ct = _remoteCommandLifetime.Token;
            var owner = await ConfigRequestOwner.CaptureAsync(NativeDatabase, ct);
            var scope = await NativePaymentScopeAsync(config, ct);
            if (scope is null) return;
            var retained = await NativeSessions.RecoverAsync(scope, ct);
            var receipt = retained is { State: "claim_pending" or "capturing" or "prepared" }
                ? retained.IntentId
                : await NativeSessions.FindTerminalReleaseAsync(scope, config.Experience?.Payment.PriceCents ?? 0, source, ct, PulseOutbox().ResolvedKeysFor(source));
            await owner.VerifyAsync(NativeDatabase, true, ct);
            if (receipt is null || unpairEpoch != EnrollmentStateStore.CurrentUnpairEpoch
                || !ReferenceEquals(config, _config) || !NativeStartReady(true))
                return;
            // The receipt is published before the start and cleared in the finally only after the
            // start finishes. The loop polls every 20 ms while the start runs. Any failure is
            // swallowed.
            _nativeTerminalIntent = receipt;
            StartSession_Click(this, new RoutedEventArgs());
            while (_nativeStarting) await Task.Delay(20, ct);
        }
        catch (OperationCanceledException) { }
        catch { }
        finally { _nativeTerminalIntent = null; _nativeTerminalChecking = false; }
    }

    internal string RemoteGuestRuntime => NativeGuestOwned ? "windows-wpf" : "windows-webview";
    /// <summary>
    /// The runtime phase counts as idle only with no session, start, finalize or config refresh. An
    /// in-memory QR counts as busy, except for a null or "camera" kind while the passive walk-up
    /// code is visible. For example, "camera" with that code showing is not blocked by the QR.
    /// </summary>
    private bool NativeRemoteAllowed(string? kind = null)
    {
        var runtimePhase = _guestPhase == GuestPhase.Idle
            && _nativeSession is null
            && !_nativeStarting
            && !_nativeFinalizing
            && !_nativeStartConfigRefreshing;
        var paymentBusy = ActivitySnapshot().Busy || _activity.MaintenanceActive
            || (_nativeQrIntent is not null
                && (kind is not (null or "camera") || !PassiveWalkUpQrVisible))
            || NativeRemotePaymentBusy();
        return NativeRemotePolicy.Allowed(NativeGuestOwned, runtimePhase,
            paymentBusy, ServiceMenuOpenAnywhere, IsRuntimeBlocked || ServerUnpairPending
            || _config.Config.Maintenance || _config.Config.SessionsBlocked, ScreenCapturePolicyAllows());
    }

    /// <summary>
    /// Any terminal check, reading or polling card terminal, open card balance or WebView-reported
    /// pending payment counts as busy.
    /// </summary>
    private bool NativeRemotePaymentBusy() =>
        _nativeTerminalChecking
        || _payter?.State is PayterTerminalState.Reading or PayterTerminalState.Polling
        || _ci2?.OpenCardBalanceCents > 0
        // The WebView stage reports its own pending payment.
        || FreshWebUiState()?.PaymentPending == true;
    private bool ScreenCapturePolicyAllows() =>
        ScreenCapturePolicy.Refusal(CurrentCaptureState()) is null;
    /// <summary>
    /// Cancels the remote lifetime, drops the last frame and hides the notice if one exists.
    /// </summary>
    private void StopNativeRemoteLocal()
    {
        _nativeRemoteLifetime?.Cancel();
        _nativeRemoteFrame = null;
        if (_nativeRemoteNotice is not null) _nativeRemoteNotice.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Stores a frame only for a live camera remote and only when the frame is fresh for the
    /// current camera generation. After writing, it re-reads the lifetime and clears the frame if
    /// the lifetime was cancelled or replaced meanwhile, so no stale frame survives a concurrent
    /// stop.
    /// </summary>
    private void NativeRemoteFrame(CameraPreviewFrame frame)
    {
        var source = _nativeRemoteLifetime;
        if (source is { IsCancellationRequested: false } && _nativeRemoteKind == "camera"
            && NativeRemotePolicy.FrameFresh(frame.CapturedUtc, DateTimeOffset.UtcNow,
                frame.Generation, _cameraService.FrameGeneration))
        {
            var current = _nativeRemoteLifetime;
            Volatile.Write(ref _nativeRemoteFrame,
                new CameraPreviewFrameHolder(frame.JpegData, frame.CapturedUtc, frame.Generation));
            if (current is null || current.IsCancellationRequested
                || !ReferenceEquals(current, _nativeRemoteLifetime))
                Volatile.Write(ref _nativeRemoteFrame, null);
        }
    }
}
