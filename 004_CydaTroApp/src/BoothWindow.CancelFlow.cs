/*
 * Cancels whichever flow is active, checking stages in a fixed order: a pending slomo admission,
 * the guest choice overlay, a guest plan not yet tied to a session or QR intent, a pending QR
 * intent, then an active session. Each branch returns once it has handled its stage, so one call
 * cancels one stage. The async branches capture _config, and for guest plans the unpair epoch,
 * before awaiting. They only change fields and status text afterwards if those still match, so a
 * reconfigure or unpair mid-await leaves the newer state alone. Exceptions from the remote calls
 * are caught and shown as status text.
 */
using System;
using CydaTro.Core.Sessions;
using CydaTro.Infrastructure.Networking;
namespace CydaTro.App;
partial class BoothWindow
{
    private async void CancelActiveFlow()
    {
        // Copying to a local means Cancel is called on the same instance that passed the null
        // check.
        var slomoAdmission = _slomoAdmissionLifetime;
        if (slomoAdmission != null)
        {
            slomoAdmission.Cancel();
            return;
        }

        if (_guestChoiceOverlay != null)
        {
            CancelGuestChoiceFlow();
            return;
        }

        // Only a guest plan with a known scope, and no session, QR intent or start in progress, is
        // discarded here.
        if (_nativeSession == null && _nativeQrIntent == null && !_nativeStarting
            && _nativeGuestPlan is { } plan && _guestPlanScope is { } scope)
        {
            try
            {
                var config = _config;
                // Captured before the await and compared afterwards, so an unpair during the call
                // blocks the state reset below.
                long unpairEpoch = EnrollmentStateStore.CurrentUnpairEpoch;
                if (await NativeSessions.DiscardGuestDraftAsync(scope, plan.DescriptorId, _remoteCommandLifetime.Token))
                {
                    if (ReferenceEquals(config, _config) && unpairEpoch == EnrollmentStateStore.CurrentUnpairEpoch)
                    {
                        _nativeGuestPlan = null;
                        _guestPlanGeneration++;
                        SetGuestPhase(GuestPhase.Idle);
                        RefreshSessionUi();
                        ConfigSync?.Kick();
                    }
                }
                else
                {
                    // When discarding fails, a checkout cancellation is requested instead and the
                    // QR flow resumes to follow its outcome.
                    await NativeSessions.RequestGuestCheckoutCancellationAsync(scope, plan.DescriptorId, _remoteCommandLifetime.Token);
                    if (ReferenceEquals(config, _config) && unpairEpoch == EnrollmentStateStore.CurrentUnpairEpoch)
                    {
                        NativeQrStatusText.Text = "Dezelfde betaling wordt teruggevonden en veilig geannuleerd; de uitkomst blijft bewaard.";
                    }
                    await ResumeNativeQrAsync();
                }
            }
            catch
            {
                NativeQrStatusText.Text = "Annulering nog niet bevestigd; keuzes en betaling blijven bewaard.";
            }

            return;
        }

        if (_nativeSession == null && _nativeQrIntent != null && !_nativeStarting)
        {
            try
            {
                var config = _config;
                var paymentScope = await NativePaymentScopeAsync(config, _remoteCommandLifetime.Token);
                // A null scope means there is no payment to cancel, so nothing is changed.
                if (paymentScope == null)
                {
                    return;
                }

                var token = await NativeSessions.RecoverAsync(paymentScope, _remoteCommandLifetime.Token);
                // The recovered token must match the intent still held, so a different recovered
                // payment is never cancelled.
                if (token == null || token.IntentId != _nativeQrIntent || !ReferenceEquals(config, _config))
                {
                    return;
                }

                await NativeSessions.RequestQrCancellationAsync(token, _remoteCommandLifetime.Token);
                if (!ReferenceEquals(config, _config) || token.IntentId != _nativeQrIntent)
                {
                    return;
                }

                // Flags change only after the cancel request returned and the intent and config
                // are still the same.
                _nativeQrCancelRequested = true;
                _nativeQrPaused = false;
                NativeQrStatusText.Text = "Annuleren wordt bevestigd; betaling blijft bewaard zolang de uitkomst onzeker is.";
                await ResumeNativeQrAsync();
            }
            catch
            {
                NativeQrStatusText.Text = "Annulering niet bevestigd; dezelfde betaling blijft bewaard en wordt opnieuw gecontroleerd.";
            }

            return;
        }

        // Skipped while a session is starting or finalizing.
        if (!_nativeStarting && !_nativeFinalizing && _nativeSession is { } nativeSession)
        {
            try
            {
                if (await NativeSessions.RestoreOwnedUncommittedAsync(nativeSession, _remoteCommandLifetime.Token))
                {
                    // A newer session may have started during the await.
                    if (!ReferenceEquals(nativeSession, _nativeSession))
                    {
                        return;
                    }

                    _nativeSession = null;
                    _session.Reset();
                    RefreshSessionUi();
                }
                else
                {
                    // A false result leaves the session in place for the user to keep or resume.
                    PhotoActionStatusText.Text = "Betaling en foto's blijven in deze sessie bewaard; kies Bewaren of hervat dezelfde sessie.";
                }
            }
            catch (Exception ex)
            {
                PhotoActionStatusText.Text = "Sessie blijft bewaard voor herstel. " + ex.Message;
            }
        }
    }
}
