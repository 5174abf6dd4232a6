/*
 * Fetches pending screenshot request ids from the server and captures the screen for each id in
 * turn. A flag prevents overlapping polls. Comparing the config reference stops the work if the
 * configuration is replaced mid-poll. Two atomic counters, for guest navigation and view lifetime,
 * are stamped into each CaptureTarget alongside the capture state.
 */
using System.Text.Json;
using CydaTro.Core.Screenshots;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow
{
    private async Task PollNativeScreenshotsAsync()
    {
        // Skips the poll when one is already running, the guest view is not owned natively, a
        // screen capture is in progress, or an unpair is pending.
        if (_nativeScreenshotPolling || !NativeGuestOwned || _screenCaptureOwner.IsBusy || ServerUnpairPending)
            return;
        _nativeScreenshotPolling = true;
        // This reference is compared later, so a config swapped during an await aborts the
        // remaining captures.
        var config = _config;
        try
        {
            var owner = await ConfigRequestOwner.CaptureAsync(NativeDatabase, _remoteCommandLifetime.Token);
            var identity = new DeviceIdentityService(NativeDatabase, AppPaths.DevicePrivateKeyPath, null);
            var client = new CydaTroScreenshotApiClient(
                ScreenshotHttp,
                new DeviceCredentialService(NativeDatabase, identity),
                new DeviceRequestSigner(AppPaths.DevicePrivateKeyPath, null));
            var ids = await client.PendingAsync(_remoteCommandLifetime.Token);
            // Ownership is re-verified after the network call and again before every capture.
            await owner.VerifyAsync(NativeDatabase, true, _remoteCommandLifetime.Token);
            if (!ReferenceEquals(config, _config) || ServerUnpairPending)
                return;
            foreach (var id in ids)
            {
                await owner.VerifyAsync(NativeDatabase, true, _remoteCommandLifetime.Token);
                if (!ReferenceEquals(config, _config))
                    return;
                await CaptureScreenForOnlineAsync(JsonSerializer.SerializeToElement(new { requestId = id }), owner);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            // Every exception ends the poll silently; the flag is always cleared so the next poll
            // can run.
            _nativeScreenshotPolling = false;
        }
    }

    /// <summary>
    /// Interlocked keeps these 64-bit counters atomic across threads; CurrentCaptureTarget reads
    /// them with Interlocked.Read.
    /// </summary>
    internal void NoteGuestNavigationForCapture() => Interlocked.Increment(ref _guestNavigationGeneration);

    internal void NoteGuestViewLifetimeForCapture() => Interlocked.Increment(ref _guestViewLifetime);

    private CaptureTarget CurrentCaptureTarget() =>
        new(CurrentCaptureState(), Interlocked.Read(ref _guestNavigationGeneration), Interlocked.Read(ref _guestViewLifetime));
}
