/*
 * Handles the booth's guest-facing state: moving between guest phases, the virtual-background
 * preview smoke check, the virtual-display tool status, and the hidden service entry and native
 * start button. SetGuestPhase is the main path; it bumps the preview generation, refreshes the
 * virtual and filter preview contexts, clears result and paid overlays, then rebuilds the stage,
 * sends the light cue, updates the service entry and publishes telemetry, in that order.
 * RefreshToolRegistry probes the driver, merges any persisted install result, writes the status
 * file and then renders it on the dispatcher. The smoke check swaps in a blocking dispatch hook
 * and restores the config, phase and guard flags in its finally block.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CydaTro.Core.Operator;
using CydaTro.Core.Runtime;
using CydaTro.Core.Offline;
using CydaTro.Core.Tools;
using CydaTro.Core.Tools.Windows;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    // Virtual-preview smoke. Freezes the ready snapshot's background facts into a synthetic session, then feeds a real
    // JPEG through the preview dispatch path: while the renderer is blocked, repeated offers must coalesce to exactly ONE
    // waiting frame, shots A and B must differ and match the frozen background, a phase, config or session turnover must
    // drop the late frame, and a session restart accepts only the new frame.
    private async Task CheckVirtualFramePublisherAsync(VbSnapshot ready, string fixture, Action<string, bool, object> check)
    {
        // Ends any session already running so the synthetic session starts from a clean publisher
        // state.
        EndVirtualSession();
        // The shared publisher must finish the PRODUCTION session's last frame before this synthetic one courses through it.
        var priorPublisher = _vbFramePublisher;
        if (priorPublisher != null)
        {
            await priorPublisher.WhenIdleAsync().WaitAsync(TimeSpan.FromSeconds(8));
        }
        // Pins each ready background to the SHA-256 of its asset, so the preview must match these
        // exact images and not whatever the snapshot later resolves.
        var frozen = new StoredVbChoice("ai", "peropname",
            ready.Segmenter.ModelSha256, null,
            [.. ready.Facts.Backgrounds.Select(o => new StoredVbBackground(o.Id, ready.Assets[o.Id].Sha256))],
            ready.Facts.MaskAdjust, ready.Facts.EdgeRefine);
        var session = new VbSession("preview-synthetic", ready, frozen);
        // Config, phase and the preview-suppression flag are saved here and put back in the
        // finally block, whatever the checks report.
        var config = _config;
        var originalPhase = _guestPhase;
        var guardWasSuppressed = _suppressCameraPreview;
        var jpeg = await File.ReadAllBytesAsync(fixture);
        // RunContinuationsAsynchronously keeps TrySetResult from running the waiting render
        // continuation inline on the thread that sets it.
        var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The smoke hook stands in for normal dispatch: it signals that a render has started,
        // holds until release completes, then runs the render on the UI dispatcher at Background
        // priority.
        _vbSmokeDispatch = async action =>
        {
            entered.TrySetResult();
            await release.Task;
            await Dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Background).Task;
        };
        _vbSession = session;
        _suppressCameraPreview = false;
        // Shot index 0 is preview A; shot 1 later switches to the second background.
        SetVirtualPreviewShot(0);
        SetGuestPhase(GuestPhase.Capture);
        try
        {
            var publisher = _vbFramePublisher ?? throw new Exception("preview_publisher_missing");
            var framesBefore = _vbLiveFrames;
            OfferVirtualPreviewFrame(jpeg); // Current capture: accepted and blocks the renderer.
            // Waits until the first frame is inside the hook, so the 1000 offers below all arrive
            // while the renderer is held.
            await entered.Task.WaitAsync(TimeSpan.FromSeconds(8));
            for (var i = 0; i < 1000; i++)
            {
                OfferVirtualPreviewFrame(jpeg);
            }

            // Nothing may reach the screen yet, because _vbLiveFrames must still equal the count
            // taken before the offers.
            check("vb_preview_blocked_ui_bounded",
                publisher.State.Waiting == 1 && publisher.State.SuperSuppressions == 1
                    && publisher.State.Stale == 1 && _vbLiveFrames == framesBefore, publisher.State);
            release.TrySetResult();
            // After release the held frame and the one waiting frame drain; WhenIdleAsync returns
            // once the publisher has nothing left.
            await publisher.WhenIdleAsync().WaitAsync(TimeSpan.FromSeconds(8));
            var first = CameraPreviewImage.Source as BitmapSource ?? throw new Exception("preview_A_missing");
            var firstPx = SamplePixel(first);
            SetVirtualPreviewShot(1);
            OfferVirtualPreviewFrame(jpeg);
            await publisher.WhenIdleAsync().WaitAsync(TimeSpan.FromSeconds(8));
            var second = CameraPreviewImage.Source as BitmapSource ?? throw new Exception("preview_B_missing");
            var secondPx = SamplePixel(second);
            var finalBackground = CoverBgra(VbBackgroundFor(session, 1).Image, second.PixelWidth, second.PixelHeight);
            // Byte offset of pixel (8, 8) in a BGRA buffer with 4 bytes per pixel; for a
            // 640-pixel-wide frame that is (8 * 640 + 8) * 4 = 20512.
            var probe = (8 * second.PixelWidth + 8) * 4;
            // Channel 0 must be high and channel 2 low for shot A, and the reverse for shot B, so
            // the two shots must differ in colour while keeping the same size.
            check("vb_preview_shot_A_B_same_size",
                first.PixelWidth == second.PixelWidth && first.PixelHeight == second.PixelHeight
                    && firstPx[0] > 190 && firstPx[2] < 60 && secondPx[2] > 200 && secondPx[0] < 60,
                new { firstPx, secondPx });
            // A difference of up to 7 per channel is tolerated against the frozen background,
            // leaving room for JPEG and scaling error.
            check("vb_preview_matches_frozen_final_background",
                Math.Abs(secondPx[0] - finalBackground[probe]) < 8 && Math.Abs(secondPx[2] - finalBackground[probe + 2]) < 8,
                VbBackgroundFor(session, 1).Option.Id);

            // Real turnovers while blocked: phase, config and session changes reject old JPEGs.
            foreach (var change in new[] { "phase", "config", "session" })
            {
                // New sources are needed each round, because a completed TaskCompletionSource
                // stays completed and would neither block nor signal again.
                entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The image on screen before the late frame; if the turnover works it must still
                // be the same object afterwards.
                var oldSource = CameraPreviewImage.Source;
                framesBefore = _vbLiveFrames;
                OfferVirtualPreviewFrame(jpeg);
                await entered.Task.WaitAsync(TimeSpan.FromSeconds(8));
                if (change == "phase")
                {
                    SetGuestPhase(GuestPhase.Review);
                }
                else if (change == "config")
                {
                    // Only the fingerprint changes; RefreshVirtualPreviewContext then has to treat
                    // the frame already in flight as belonging to an old config.
                    _config = config with { ConfigFingerprint = "synthetic-new-config" };
                    RefreshVirtualPreviewContext();
                }
                else
                {
                    EndVirtualSession();
                }
                release.TrySetResult();
                await publisher.WhenIdleAsync().WaitAsync(TimeSpan.FromSeconds(8));
                check("vb_preview_late_" + change + "_dropped",
                    _vbLiveFrames == framesBefore && ReferenceEquals(oldSource, CameraPreviewImage.Source), publisher.State);
                // Puts back config, session, shot and phase so the next turnover starts from the
                // same capture state.
                _config = config;
                _vbSession = session;
                SetVirtualPreviewShot(1);
                SetGuestPhase(GuestPhase.Capture);
            }
            entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            OfferVirtualPreviewFrame(jpeg);
            // The old session's frame is held in the hook before the session is replaced, so it
            // becomes the stale frame.
            await entered.Task.WaitAsync(TimeSpan.FromSeconds(8));
            framesBefore = _vbLiveFrames;
            EndVirtualSession();
            _vbSession = new VbSession("preview-restart", ready, frozen);
            SetVirtualPreviewShot(0);
            SetGuestPhase(GuestPhase.Capture);
            OfferVirtualPreviewFrame(jpeg);
            // The new frame must wait behind the held one, which is counted as stale.
            check("vb_preview_restart_one_pending", publisher.State.Waiting == 1 && publisher.State.Stale == 1, publisher.State);
            release.TrySetResult();
            await publisher.WhenIdleAsync().WaitAsync(TimeSpan.FromSeconds(8));
            // Exactly one frame reaches the screen after release, the new session's, and the
            // publisher reports one completed render.
            check("vb_preview_restart_only_new_frame",
                _vbLiveFrames == framesBefore + 1 && publisher.State.Done == 1, publisher.State);
        }
        finally
        {
            // Releases any frame still held, so WhenIdleAsync below cannot wait on a hook that
            // nobody opens.
            release.TrySetResult();
            EndVirtualSession();
            var finalPublisher = _vbFramePublisher;
            if (finalPublisher != null)
            {
                await finalPublisher.WhenIdleAsync().WaitAsync(TimeSpan.FromSeconds(8));
            }
            // Clearing the hook returns later frames to normal dispatch.
            _vbSmokeDispatch = null;
            _config = config;
            _suppressCameraPreview = guardWasSuppressed;
            SetGuestPhase(originalPhase);
        }
    }

    /// <summary>
    /// False when the config has no RemoteTools section.
    /// </summary>
    private bool VirtualDisplayAllowedByAdmin => _config.RemoteTools?.VirtualDisplayAllowed ?? false;

    private static VirtualDisplayService CreateVirtualDisplayService()
        => new(new WindowsVirtualDisplayRunner(), new WindowsPackageFileInspector(), AppContext.BaseDirectory);

    // Probe the virtual-display driver and publish the tool status file so the
    // admin UI mirrors the current state.
    private void RefreshToolRegistry(bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        // Throttles scans to one per two minutes unless forced; for example a scan at 10:00:00
        // skips every unforced call until 10:02:00.
        if (!force && now - _lastToolScan < TimeSpan.FromMinutes(2))
        {
            return;
        }

        // The time is stored before the try, so a scan that fails still counts against the
        // two-minute throttle.
        _lastToolScan = now;
        try
        {
            var service = CreateVirtualDisplayService();
            var vdd = service.Status(OperatingSystem.IsWindows(), RuntimeInformation.OSArchitecture == Architecture.X64, VirtualDisplayAllowedByAdmin);
            // The one-time install runs out of band; its persisted result (if any) adds a
            // RestartRequired that the probe didn't expose and reports its last detail.
            var installResult = ReadVirtualDisplayResult();
            // A restart flag from the install result is only added when the probe reports the
            // driver as Detected.
            if (installResult is not null && installResult.RestartRequired && vdd.State == ToolState.Detected)
            {
                vdd = vdd with { RestartRequired = true };
            }
            // With no result file the Status test passes but the Detail pattern does not match, so
            // LastError is left unchanged; an Idle result adds no error either.
            if (installResult?.Status != VirtualDisplayResultStatus.Idle && installResult?.Detail is { } detail)
            {
                vdd = vdd with { LastError = detail };
            }
            var report = new ToolRegistryReport
            {
                AtUtc = now,
                Source = "app",
                Tools =
                [
                    vdd,
                    OpenRgbToolRow(),
                    ..ExternalToolDetector.Detect(WindowsInstalledPrograms.Read())
                ]
            };
            AppPaths.EnsureSharedCreated();
            var path = AppPaths.ToolStatusPath;
            // Writes to a temp file and then moves it over the target, so a reader sees either the
            // old file or the complete new one and never a partial write.
            var temp = path + ".tmp";
            File.WriteAllText(temp, report.ToJson());
            File.Move(temp, path, overwrite: true);
            // Falls back to an empty operator status when none has been published yet.
            BoothOperatorStatus.Update(previous => (previous ?? BoothOperatorStatus.Empty()) with { Tools = report });
            // The status text is a WPF element, so rendering is queued on the window dispatcher
            // instead of running inline.
            _ = Dispatcher.BeginInvoke(() => RenderVirtualDisplayStatus(vdd));
        }
        catch
        {
            // Offline/permission hiccups are non-fatal.
        }
    }

    private void RenderVirtualDisplayStatus(ToolStatus s)
    {
        // Maps the probe state to the Dutch label shown in the service panel; any state not listed
        // shows as unknown.
        var label = s.State switch
        {
            ToolState.Detected => "Geïnstalleerd",
            ToolState.Available => "Niet geïnstalleerd (pakket aanwezig)",
            ToolState.NotInstalled => "Niet geïnstalleerd — pakket niet beschikbaar",
            ToolState.Unsupported => "Niet ondersteund op deze pc",
            _ => "Onbekend"
        };
        // Builds up to four lines: state with an optional driver version, whether admin allows the
        // tool, an optional restart notice and an optional last error.
        ServiceVirtualDisplayStatusText.Text =
            $"{label}{(s.Version is null ? "" : " · driver " + s.Version)}\n" +
            $"Beheer: {(s.Enabled ? "toegestaan" : "uit (standaard)")}" +
            $"{(s.RestartRequired ? "\nWindows meldt: herstart nodig. Herstart zelf op een rustig moment." : "")}" +
            $"{(s.LastError is null ? "" : "\nLaatste fout: " + s.LastError)}";
    }

    private static VirtualDisplayResult ReadVirtualDisplayResult()
    {
        try
        {
            // A missing file yields null, and so does any read or JSON failure caught below.
            return File.Exists(AppPaths.VirtualDisplayResultPath)
                ? JsonSerializer.Deserialize<VirtualDisplayResult>(File.ReadAllText(AppPaths.VirtualDisplayResultPath))
                : null;
        }
        catch
        {
            return null; // Corrupt/stale result ⇒ stay silent; the next scan re-derives truth.
        }
    }

    private async void ServiceVirtualDisplay_Click(object sender, RoutedEventArgs e)
    {
        {
            // The click only opens the PIN prompt; the inner block always returns.
            ShowServicePinPrompt();
            return;
        }
    }

    private static NamedPipeServerStream CreateMaintenancePipe(string name)
    {
        // Only the current Windows user gets read/write access to the pipe.
        var security = new PipeSecurity();
        // The identity is disposed once the rule is built; the rule keeps the user's SID.
        using var identity = WindowsIdentity.GetCurrent();
        security.AddAccessRule(new PipeAccessRule(identity.User!, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        // One server instance, byte mode, asynchronous I/O and 4096-byte in and out buffers.
        return NamedPipeServerStreamAcl.Create(
            name,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            4096,
            4096,
            security);
    }

    private async Task ServeTicketAsync(NamedPipeServerStream server, MaintenanceTicket ticket, CancellationToken ct)
    {
        // While an install is in progress, the reply is "busy" and the ticket is not redeemed.
        // Otherwise the helper's request is redeemed like every maintenance ticket.
        if (ReadVirtualDisplayResult() is not { Status: VirtualDisplayResultStatus.Installing })
        {
            await HandleMaintenanceTicketAsync(server, ticket, ct).ConfigureAwait(false);
            return;
        }
        await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(FailedTicket("busy")) + "\n");
        // The busy reply is only written if it fits the 4096-byte pipe buffer; otherwise the
        // client is disconnected without a reply.
        if (bytes.Length <= 4096)
        {
            await server.WriteAsync(bytes, ct).ConfigureAwait(false);
            // WaitForPipeDrain blocks, so it runs on the thread pool; draining before Disconnect
            // keeps the reply from being lost.
            await Task.Run(server.WaitForPipeDrain, ct).ConfigureAwait(false);
        }

        server.Disconnect();
    }

    private void SetVirtualDisplayButtons(bool enabled)
    {
        ServiceVirtualDisplayInstallButton.IsEnabled = enabled;
        ServiceVirtualDisplayRepairButton.IsEnabled = enabled;
        ServiceVirtualDisplayRemoveButton.IsEnabled = enabled;
    }

    /// <summary>
    /// Payment is required when the experience is marked paid or the Cash2 guest lock is active.
    /// </summary>
    private bool NativeGuestPaymentRequired => (_config.Experience?.Payment.Paid == true) || Cash2GuestLocked;

    /// <summary>
    /// Access is granted when no payment is needed or when the native session holds a non-empty
    /// credit id.
    /// </summary>
    private bool NativeGuestHasAccess => !NativeGuestPaymentRequired || !string.IsNullOrEmpty(_nativeSession?.CreditId);

    /// <summary>
    /// The camera is live only in the capture path from Capture through Processing, and only for a
    /// guest who has access.
    /// </summary>
    private bool LiveGuestCamera => NativeGuestHasAccess && _guestPhase is GuestPhase.Capture or GuestPhase.Countdown or GuestPhase.Flash or GuestPhase.Processing;

    /// <summary>
    /// Besides the startup check, booths that restart for design updates also need a prepared guest
    /// index for the current config fingerprint.
    /// </summary>
    private bool GuestWelcomeReady => StartupPresentation.ScreenMayStart(
        _designSet?.Welcome != null, GuestWelcomeLoading, _missingDesignAssets.Count > 0 || _designImageFailed)
        && (!RestartsForNativeDesignUpdates || HasPreparedGuestIndex(_config.ConfigFingerprint));

    private bool WaitingForPreparedDesign => NativeConnectedSmokeReport is null
        && DesignAssetResolverForSmoke is null
        && RestartsForNativeDesignUpdates
        && !HasPreparedGuestIndex(_config.ConfigFingerprint);

    /// <summary>
    /// Portrait booths use the portrait image when one is set and otherwise fall back to the shared
    /// background image.
    /// </summary>
    private string GuestWelcomeBackground => _config.Experience?.Screen is { } screen
        ? _config.Config.Orientation == "portrait"
            ? screen.BackgroundImagePortrait ?? screen.BackgroundImage
            : screen.BackgroundImage
        : null;

    /// <summary>
    /// Still loading while design assets are pending, images are loading, or a configured
    /// background has been neither found nor resolved.
    /// </summary>
    private bool GuestWelcomeLoading => _designAssetsPending
        || _designImageLoads > 0
        || (GuestWelcomeBackground is { Length: > 0 } configured
            && _bgArtPath is null
            && !_bgArtResolved);

    private bool GuestDesignOwned => _guestDesignSmoke || (NativeGuestOwned && NativeConnectedSmokeReport is null);

    private bool DesignStageActive => GuestDesignOwned && _designSet?.Welcome != null;

    private void SetGuestPhase(GuestPhase phase, int count = 0, string progress = null)
    {
        // Leaving the start screen stops the local native remote.
        if (phase != GuestPhase.Start) StopNativeRemoteLocal();
        // Any phase change invalidates pending preview work; leaving Review stops its video preview.
        if (phase != _guestPhase)
        {
            // The generation is bumped before _guestPhase is overwritten, so preview work started
            // under the old phase can see that it is stale.
            Interlocked.Increment(ref _previewPhaseGeneration);
            NoteGuestNavigationForCapture();
            if (phase is GuestPhase.Processing or GuestPhase.Result or GuestPhase.Paid)
            {
                StopNativeStartVideo();
            }
            // This reads the old phase, which is why it has to come before the assignment below.
            if (_guestPhase == GuestPhase.Review && _reviewVideoPath != null)
            {
                StopVideoPreview();
            }
        }

        var phaseChanged = phase != _guestPhase;
        _guestPhase = phase;
        _guestCount = count;
        if (phase != GuestPhase.Countdown)
        {
            _animatedCountdown = null;
        }
        // The start video is applied only on entry to Start or Payment, not on repeated calls
        // within those phases.
        if (phaseChanged && phase is GuestPhase.Start or GuestPhase.Payment && _config.Experience?.Screen is { } welcomeScreen)
        {
            ApplyNativeStartVideo(welcomeScreen);
        }
        RefreshVirtualPreviewContext();
        RefreshFilterPreviewContext();
        if (phase is GuestPhase.Start or GuestPhase.Choose or GuestPhase.Error)
        {
            ClearGuestPhotoFlash();
        }
        // The phase log is capped at 512 entries; later phases are no longer recorded.
        if (_guestPhaseLog.Count < 512)
        {
            _guestPhaseLog.Add(phase);
        }
        if (progress != null)
        {
            _guestProgress = progress;
        }
        // Start always clears progress, even when a progress string was passed in the same call.
        if (phase == GuestPhase.Start)
        {
            _guestProgress = "";
        }

        // Result layout, countdown and celebration state are dropped on any change away from
        // Result, so the next result builds fresh.
        if (phaseChanged && phase != GuestPhase.Result)
        {
            _resultCelebrated = false;
            _resultLayoutKey = null;
            _resultCountdown = null;
            _stageResult?.Children.Clear();
        }
        if (phaseChanged && phase != GuestPhase.Paid && _paidOverlay != null)
        {
            _stageLayer?.Children.Remove(_paidOverlay);
            _paidOverlay = null;
        }

        UpdateGuestStage();
        ApplyGuestLightCue(phase);
        UpdateNativeServiceEntry();
        PublishNativeGuestTelemetry();
    }

    // Publishes the guest phase, offline-preparation progress and microphones for external device telemetry.
    private void PublishNativeGuestTelemetry()
    {
        // Both the offline-preparation state and the microphone list are read inside the try, so
        // any failure only skips this snapshot.
        try
        {
            var operation = OfflinePrepareState.Current;
            ExternalDeviceTelemetry.NativeGuest = new
            {
                AtUtc = DateTimeOffset.UtcNow,
                Phase = _guestPhase.ToString().ToLowerInvariant(),
                Mode = string.IsNullOrWhiteSpace(_activeMode) ? null : _activeMode,
                DesiredVersion = _config?.DesiredVersion,
                ConfigFingerprint = _config?.ConfigFingerprint,
                operation.OfflineReady,
                operation.ReadyVersion,
                ReadyReason = operation.OfflineReady ? null : operation.ReadyReason,
                operation.Running,
                FilesDone = operation.Running ? operation.FilesDone : (int?)null,
                FilesTotal = operation.Running ? operation.FilesTotal : (int?)null,
                Microphones = _nativeMicrophones.Select(m => new { Id = m.Item1, Name = m.Item2 }).ToArray(),
                CurrentCameraSettings.MicrophoneId
            };
        }
        catch
        {
            // Diagnostics may never alter customer behaviour when Windows enumeration fails.
        }
    }

    // Sends the light cue once per phase change; the capture phase fires the flash instead.
    private void ApplyGuestLightCue(GuestPhase phase)
    {
        // Repeated calls for the same phase send nothing, so each cue goes out once per change.
        if (_lastLightPhase == phase)
        {
            return;
        }
        _lastLightPhase = phase;
        var cue = NativeGuestLightPolicy.CueFor(phase.ToString());
        // Phases without a cue are skipped, except Capture, which flashes whether or not a cue
        // exists.
        if (cue == null && phase != GuestPhase.Capture)
        {
            return;
        }

        // Each flash gets a rising sequence number, which is passed to FlashAsync.
        var seq = Interlocked.Increment(ref _lightSequence);
        _ = Task.Run(async () =>
        {
            try
            {
                // Each lamp call is limited to three seconds, so a lamp that does not respond
                // cannot hold the task open.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var result = phase == GuestPhase.Capture
                    ? await _lighting.Controller.FlashAsync(seq, 0, cts.Token)
                    : await _lighting.Controller.ApplyCueAsync(cue.Value, cts.Token);
                ExternalDeviceTelemetry.Lighting = _lighting.StatusPayload();
            }
            catch (Exception ex)
            {
                // A failure is logged on the UI thread with only the exception type name.
                _ = Dispatcher.BeginInvoke(() => AppendRuntimeLog(
                    $"Lamp-cue {phase} mislukt: {ex.GetType().Name}"));
            }
        });
    }

    private void NativeServiceGesture_Click(object sender, RoutedEventArgs e)
    {
        var now = Environment.TickCount64;
        // Taps no more than 800 ms apart add to the count, and a longer gap starts again at one;
        // taps at 0, 500 and 1100 ms open the prompt, while taps at 0 and 900 ms do not.
        _serviceCornerTaps = now - _lastServiceCornerTap <= 800 ? _serviceCornerTaps + 1 : 1;
        _lastServiceCornerTap = now;
        if (_serviceCornerTaps < 3)
        {
            return;
        }
        // The count is reset so a fourth quick tap starts a new series instead of opening the
        // prompt again.
        _serviceCornerTaps = 0;
        ShowServicePinPrompt();
    }

    private void UpdateNativeServiceEntry()
    {
        var guestFlow = _guestPhase is GuestPhase.Start or GuestPhase.Choose or GuestPhase.Payment or GuestPhase.Error;
        // Visibility is decided by the light policy from the lock, design ownership and whether
        // the guest is on an entry screen.
        Cash2ServiceButton.Visibility = NativeGuestLightPolicy.ShowServiceEntry(Cash2GuestLocked, GuestDesignOwned, guestFlow)
            ? Visibility.Visible : Visibility.Collapsed;
        Cash2ServiceButton.Content = ""; // No wording; invisible touch target.
        Cash2ServiceButton.Width = 64;
        Cash2ServiceButton.Height = 64;
        // Fully transparent but still hit-testable, so the corner acts as a touch target, with its
        // name set for accessibility tools.
        Cash2ServiceButton.Opacity = 0;
        Cash2ServiceButton.Background = Brushes.Transparent;
        Cash2ServiceButton.Foreground = Brushes.White;
        Cash2ServiceButton.BorderBrush = TorriniaBrushes.Action;
        Cash2ServiceButton.BorderThickness = new Thickness(0);
        Cash2ServiceButton.FontSize = 18;
        Cash2ServiceButton.FontWeight = FontWeights.SemiBold;
        Cash2ServiceButton.ToolTip = "Servicemenu openen (PIN vereist)";
        AutomationProperties.SetName(Cash2ServiceButton, "Servicemenu openen, PIN vereist");
    }

    private void StartFromNativeButton()
    {
        // The policy check comes first, so a blocked input mode or an open service menu stops both
        // start paths below.
        if (!NativeGuestLightPolicy.ButtonMayStart(_config.Config.Input, ServiceMenuOpenAnywhere, _nativeSession is not null))
        {
            return;
        }
        if (DesignStageActive)
        {
            StartFromWelcomeDesign();
            return;
        }
        // The plain start runs only without design ownership, when the session can start, no
        // native start is running and the Cash2 lock is off.
        if (!GuestDesignOwned && _session.CanStart && !_nativeStarting && !Cash2GuestLocked)
        {
            StartSession_Click(this, new RoutedEventArgs());
        }
    }

    private void UpdateNativeWelcomeDesign(bool idle)
    {
        TryApplyPreparedAssetsRefresh();
        // A welcome screen held for payment is released after three minutes.
        if (_welcomeHeldForPayment && DateTime.UtcNow - _welcomeHeldAtUtc > TimeSpan.FromMinutes(3))
        {
            _welcomeHeldForPayment = false;
        }
        if (!_nativeStartConfigRefreshing && !_nativeStarting && !_nativeFinalizing && _nativeSession is null
            && _session.CanStart && _guestPhase != GuestPhase.Choose)
        {
            // Sets the phase field directly rather than through SetGuestPhase, so no generation
            // bump, light cue or telemetry follows; an existing Choose phase is left alone.
            _guestPhase = idle
                ? _welcomeHeldForPayment ? GuestPhase.Payment : GuestPhase.Start
                : GuestPhase.Choose;
        }
        RefreshVirtualPreviewContext();
        UpdateGuestStage();
        UpdateNativeServiceEntry();
    }

    private void QueueGuestStageUpdate()
    {
        // Requests are coalesced: any number of calls before the dispatcher runs leads to a single
        // update.
        if (_stageUpdateQueued)
        {
            return;
        }
        _stageUpdateQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // The flag is cleared first so a request made during the update queues a new one;
            // clearing _designKey makes UpdateGuestStage rebuild without its cached key.
            _stageUpdateQueued = false;
            _designKey = null;
            UpdateGuestStage();
        });
    }
}
