using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using CydaTro.Core.Cameras;
using CydaTro.Core.CashBook;
using CydaTro.Core.Offline;
using CydaTro.Core.Operator;
using CydaTro.Core.Runtime;
using CydaTro.Core.Tools;
using CydaTro.Hardware.Identity;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

/// <summary>
/// The booth process. Helper, self-test and smoke modes run instead of the booth; a normal start
/// shows the pairing window (MainWindow), runs the startup stages and the enrollment loop through
/// it, and hands over to the BoothWindow once a usable configuration exists.
/// </summary>
public partial class App : Application
{
    private const string Platform = "windows";
    /// <summary>MainWindow's no-config text promises a retry every 5 seconds.</summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private readonly CancellationTokenSource _lifetime = new();
    private string? _startupSmokeReport;

    /// <summary>The product version without build metadata ("1.4.2"), or null when it is not a version.</summary>
    public static string? TryGetAppVersion()
    {
        var assembly = typeof(App).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var version = informational?.Split('+')[0];
        if (Version.TryParse(version, out _)) return version;
        return assembly.GetName().Version?.ToString(3);
    }

    public static string GetAppVersion() => TryGetAppVersion() ?? "0.0.0";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        // Helper, self-test and smoke modes end the process themselves (ShutdownMode is explicit
        // in App.xaml, so closing one of their windows does not replace their exit code).
        // The elevated helpers block on async work, so they run off the dispatcher thread.
        if (SpoolerRestartHelper.IsHelperInvocation(args))
        {
            Shutdown(Task.Run(() => SpoolerRestartHelper.Run(args)).GetAwaiter().GetResult());
            return;
        }
        if (ElevatedToolHelper.IsHelperInvocation(args))
        {
            Shutdown(Task.Run(() => ElevatedToolHelper.Run(args)).GetAwaiter().GetResult());
            return;
        }
        if (CryptoRuntimeProbe.TryRunSelfTest(args) is { } selfTest)
        {
            Shutdown(selfTest);
            return;
        }
        if (Value(args, "--screen-capture-smoke=") is { } screenReport)
        {
            ScreenCaptureSmoke.Run(this, screenReport);
            return;
        }
        if (Value(args, "--offline-guest-smoke=") is { } offlineReport)
        {
            OfflineGuestSmoke.Run(this, offlineReport);
            return;
        }
        if (Value(args, "--slomo-camera-smoke=") is { } slomoReport)
        {
            _ = SlomoCameraSmoke.RunAsync(this, slomoReport,
                int.TryParse(Value(args, "--camera-index="), out var cameraIndex) ? cameraIndex : 0);
            return;
        }
        if (StartBoothSmoke(args))
            return;

        // A restarted instance waits for the one it replaces before it touches the database.
        if (args.Contains("--restart-wait", StringComparer.OrdinalIgnoreCase))
            WaitForPreviousInstance(TimeSpan.FromSeconds(30));
        _startupSmokeReport = Value(args, "--startup-smoke=");
        // The pairing window is MainWindow until the hand-over makes the BoothWindow MainWindow
        // first, so closing the pairing window never ends the process; closing the booth does.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var pairing = new MainWindow(InstallLanguage.Resolve());
        MainWindow = pairing;
        pairing.Show();
        _ = RunStartupAsync(pairing);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _lifetime.Cancel();
        base.OnExit(e);
    }

    /// <summary>"--name=value" gives value (quotes trimmed); null when the switch is absent.</summary>
    private static string? Value(string[] args, string prefix)
        => args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?[prefix.Length..].Trim('"');

    /// <summary>
    /// The smokes that run inside the BoothWindow: Window_Loaded reads these switches from the
    /// static report properties and runs the smoke instead of the normal booth start. The booth
    /// runs on the fixture configuration, so no enrollment is needed.
    /// </summary>
    private bool StartBoothSmoke(string[] args)
    {
        var native = Value(args, "--native-connected-smoke=");
        var cash2 = Value(args, "--cash2-program-smoke=");
        var servicePanel = Value(args, "--service-panel-smoke=");
        if (native is null && cash2 is null && servicePanel is null)
            return false;
        BoothWindow.NativeConnectedSmokeReport = native;
        BoothWindow.Cash2ProgramSmokeReport = cash2;
        BoothWindow.Cash2ProgramSmokeFixtureDir = Value(args, "--cash2-fixture-dir=");
        BoothWindow.ServicePanelSmokeReport = servicePanel;
        if (int.TryParse(Value(args, "--service-panel-hold-seconds="), out var hold))
            BoothWindow.ServicePanelSmokeHoldSeconds = hold;
        var booth = new BoothWindow(BoothWindow.SmokeFixtureConfig("smoke"));
        MainWindow = booth;
        booth.Show();
        return true;
    }

    /// <summary>
    /// Waits, at most <paramref name="limit"/> in total, for other processes of this executable
    /// to exit. RemoteCommandService starts the replacement before the old instance shuts down.
    /// </summary>
    private static void WaitForPreviousInstance(TimeSpan limit)
    {
        var deadline = DateTime.UtcNow + limit;
        using var current = Process.GetCurrentProcess();
        foreach (var other in Process.GetProcessesByName(current.ProcessName))
        {
            using (other)
            {
                if (other.Id == current.Id)
                    continue;
                try
                {
                    if (!string.Equals(other.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var left = deadline - DateTime.UtcNow;
                    if (left > TimeSpan.Zero)
                        other.WaitForExit(left);
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // Exited meanwhile, or a process of another user that cannot be inspected.
                }
            }
        }
    }

    /// <summary>
    /// The local startup stages, each shown on the pairing window as it completes. A failed stage
    /// is shown with its sanitized reason and runs again when the operator asks for a retry.
    /// </summary>
    private async Task RunStartupAsync(MainWindow pairing)
    {
        var ct = _lifetime.Token;
        var logPath = Path.Combine(AppPaths.LogsDirectory, "startup.log");
        var trace = new StartupTrace(logPath);
        // Only the stages the pairing window knows are shown; the other marks only go to the log.
        trace.Recorded += stage =>
        {
            if (stage.Ok && StartupPresentation.Element(stage.Name) != "interface")
                pairing.ShowStartupStage(stage.Name);
        };
        await pairing.Rendered;
        LocalDatabase? database = null;
        DeviceIdentityService? identity = null;
        HardwareIdentity? hardware = null;
        while (true)
        {
            try
            {
                await StartupStep.Run("crypto_ready", () => Task.Run(() =>
                {
                    var probe = CryptoRuntimeProbe.Run();
                    if (!probe.Ok) throw new CryptographicException(probe.Error);
                }));
                trace.Mark("crypto_ready");
                await StartupStep.Run("database_ready", async () =>
                {
                    AppPaths.EnsureCreated();
                    database = new LocalDatabase();
                    await database.InitializeAsync(ct);
                });
                trace.Mark("database_ready");
                await StartupStep.Run("identity_ready", async () =>
                {
                    identity = new DeviceIdentityService(database!);
                    await identity.GetOrCreateAsync(ct);
                });
                trace.Mark("identity_ready");
                await StartupStep.Run("hardware_identity_ready", () => Task.Run(() =>
                {
                    hardware = new HardwareIdentityService().GetCurrent();
                    pairing.SetHardware(hardware);
                }));
                trace.Mark("hardware_identity_ready");
                break;
            }
            catch (StartupStepException failure)
            {
                trace.Fail(failure.Stage, failure.InnerException ?? failure);
                pairing.ShowStartupFailure(failure.Stage, trace.Stages[^1].Detail ?? "", logPath);
                if (FinishStartupSmoke(pairing, trace, ok: false))
                    return;
                await pairing.WaitForRetryRequestAsync(ct);
                if (ct.IsCancellationRequested)
                    return;
                pairing.ShowValidating();
            }
        }
        trace.Mark("enrollment_loop_start");
        if (FinishStartupSmoke(pairing, trace, ok: true))
            return;
        try
        {
            await RunEnrollmentAsync(pairing, trace, database!, identity!, hardware!, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// --startup-smoke=&lt;report&gt;: once the local stages have ended, writes the stage trace with
    /// the pairing window's render evidence and ends with 0 when every stage passed, else 1.
    /// </summary>
    private bool FinishStartupSmoke(MainWindow pairing, StartupTrace trace, bool ok)
    {
        if (_startupSmokeReport is not { } report)
            return false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(report)) ?? ".");
            File.WriteAllText(report, trace.ToJson(new { render = pairing.CaptureRenderEvidence() }));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ok = false;
        }
        Shutdown(ok ? 0 : 1);
        return true;
    }

    /// <summary>
    /// Pairs the booth and finds a usable configuration. A bounded preflight first decides whether
    /// an enrolled booth with a cached configuration starts at once without the server; otherwise
    /// the loop polls enrollment (pairing code, QR) until the booth is enrolled and has a config.
    /// </summary>
    private async Task RunEnrollmentAsync(MainWindow pairing, StartupTrace trace, LocalDatabase database,
        DeviceIdentityService identity, HardwareIdentity hardware, CancellationToken ct)
    {
        var store = new EnrollmentStateStore(database);
        var configStore = new DeviceConfigStore(database);
        var credentials = new DeviceCredentialService(database, identity);
        var signer = new DeviceRequestSigner();
        var coordinator = new DeviceEnrollmentCoordinator(
            new CydaTroDeviceApiClient(new HttpClient { BaseAddress = CloudApiBase.Resolve() }, credentials, signer), store);
        var configApi = new CydaTroConfigApiClient(new HttpClient { BaseAddress = CloudApiBase.Resolve() }, credentials, signer);
        var role = InstallationRole.Resolve();
        IReadOnlyDictionary<string, object?> facts = new Dictionary<string, object?>
        {
            ["computer_name"] = hardware.ComputerName,
            ["machine_guid_hash"] = hardware.MachineGuidHash,
            ["primary_mac"] = hardware.PrimaryMacAddress,
            ["mac_addresses"] = hardware.MacAddresses,
            ["fingerprint_sha256"] = hardware.FingerprintSha256
        };
        Task<DeviceEnrollmentResult> Synchronize(CancellationToken token)
            => coordinator.SynchronizeAsync(Platform, role, GetAppVersion(), facts, token);

        StartupPreflightResult? preflight = null;
        try
        {
            preflight = await StartupPreflight.RunAsync(Synchronize, store, StartupPreflight.DefaultTimeout, ct);
            trace.Mark("startup_preflight", preflight.Reason);
        }
        catch (Exception error) when (!ct.IsCancellationRequested)
        {
            // A failure that is not a transport failure leaves the decision to the loop below.
            trace.Fail("startup_preflight", error);
        }
        if (preflight?.Outcome is StartupPreflightOutcome.StartLocalFirstOffline or StartupPreflightOutcome.StartLocalFirstServerRefused)
        {
            var local = preflight!.State ?? await coordinator.LoadLocalAsync(ct);
            var cached = await configStore.LoadAsync(ct);
            if (cached is not null && StartupConfigPolicy.StartLocalFirst(local?.Status, true))
            {
                HandOver(pairing, cached, null, configApi, credentials, signer, configStore, database);
                return;
            }
            pairing.ShowOffline(local);
        }
        else if (preflight?.State is { } first)
        {
            pairing.ShowEnrollment(first, true);
        }

        var reEnrollAttempt = 0;
        while (!ct.IsCancellationRequested)
        {
            var delay = RetryDelay;
            try
            {
                var result = await Synchronize(ct);
                var state = result.State;
                if (!result.FromServer)
                {
                    // The server went away after the preflight: an enrolled booth with a cached
                    // configuration still starts local-first.
                    if (ServerUnpairPolicy.MayStartLocalFirst(state.Status) && await configStore.LoadAsync(ct) is { } cached)
                    {
                        HandOver(pairing, cached, null, configApi, credentials, signer, configStore, database);
                        return;
                    }
                    pairing.ShowOffline(state);
                }
                else if (ServerUnpairPolicy.IsReEnrollableStatus(state.Status))
                {
                    // Revoked or rejected: forget the binding so the next call asks for a new code.
                    await store.MarkUnpairedAsync(ct);
                    pairing.ShowEnrollment(state, true);
                    delay = ServerUnpairPolicy.ReEnrollDelay(reEnrollAttempt++);
                }
                else
                {
                    reEnrollAttempt = 0;
                    pairing.ShowEnrollment(state, true);
                    if (string.Equals(state.Status, "enrolled", StringComparison.OrdinalIgnoreCase)
                        && await StartupConfigAsync(pairing, store, configStore, configApi, ct) is { } ready)
                    {
                        HandOver(pairing, ready.Config, ready.FromServer, configApi, credentials, signer, configStore, database);
                        return;
                    }
                }
            }
            catch (DeviceApiException error) when (ServerUnpairPolicy.ShouldBeginServerUnpair(error.StatusCode, error.ResponseBody))
            {
                await store.MarkUnpairedAsync(ct);
                delay = ServerUnpairPolicy.ReEnrollDelay(reEnrollAttempt++);
            }
            catch (Exception error) when (!ct.IsCancellationRequested)
            {
                trace.Fail("enrollment_retry", error);
                pairing.ShowOffline(await coordinator.LoadLocalAsync(ct));
            }
            await Task.WhenAny(pairing.WaitForRetryRequestAsync(ct), Task.Delay(delay, ct));
        }
    }

    /// <summary>
    /// An enrolled booth fetches its configuration: fresh server state wins, the cached copy is the
    /// fallback, and an unpaired answer re-enrolls. Null while no usable configuration exists.
    /// </summary>
    private static async Task<(LocalDeviceConfig Config, DeviceConfigResponse? FromServer)?> StartupConfigAsync(
        MainWindow pairing, EnrollmentStateStore store, DeviceConfigStore configStore,
        CydaTroConfigApiClient configApi, CancellationToken ct)
    {
        var cached = await configStore.LoadAsync(ct);
        var fetch = StartupConfigFetch.Ok;
        DeviceConfigResponse? response = null;
        LocalDeviceConfig? fresh = null;
        var detail = "";
        try
        {
            response = await configApi.GetConfigAsync(ct);
            await configStore.SaveAsync(response, ct);
            fresh = await configStore.LoadAsync(ct);
        }
        catch (DeviceApiException error) when (ServerUnpairPolicy.ShouldBeginServerUnpair(error.StatusCode, error.ResponseBody))
        {
            fetch = StartupConfigFetch.AdminUnpaired;
        }
        catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            detail = error is DeviceApiException api ? "http_" + api.StatusCode : error.GetType().Name;
        }
        switch (StartupConfigPolicy.Decide(fetch, fresh is not null, cached is not null))
        {
            case StartupConfigDecision.StartFromServer:
                return (fresh!, response);
            case StartupConfigDecision.StartFromCache:
                return (cached!, null);
            case StartupConfigDecision.ReEnroll:
                await store.MarkUnpairedAsync(ct);
                return null;
            default:
                pairing.ShowNoUsableConfig(detail);
                return null;
        }
    }

    /// <summary>
    /// Replaces the pairing window with the booth, then starts the config sync and the heartbeat
    /// plane for it. Both stop when the booth window closes.
    /// </summary>
    private void HandOver(MainWindow pairing, LocalDeviceConfig config, DeviceConfigResponse? fromServer,
        CydaTroConfigApiClient configApi, DeviceCredentialService credentials, DeviceRequestSigner signer,
        DeviceConfigStore configStore, LocalDatabase database)
    {
        var ct = _lifetime.Token;
        var booth = new BoothWindow(config);
        var sync = new ConfigSync(booth, configApi,
            new CydaTroConfigAckApiClient(new HttpClient { BaseAddress = CloudApiBase.Resolve() }, credentials, signer), configStore);
        sync.RecordStartupApplied(config, fromServer);
        booth.ConfigSync = sync;
        booth.Closed += (_, _) => _lifetime.Cancel();
        MainWindow = booth;
        booth.Show();
        pairing.Close();
        // The fresh server answer carries the licence and admin-block state the booth enforces.
        if (fromServer?.License is { } license)
            booth.ObserveLicense(license);
        if (fromServer?.Block is { } block)
            booth.ObserveAdminBlock(new BoothBlockObservation(block.Blocked, block.Scope, block.CheckedAt));
        _ = Task.Run(() => sync.RunAsync(ct));
        var heartbeat = new CydaTroHeartbeatApiClient(new HttpClient { BaseAddress = CloudApiBase.Resolve() }, credentials, signer);
        _ = Task.Run(() => RunHeartbeatAsync(booth, sync, heartbeat, database, ct));
    }

    /// <summary>
    /// The heartbeat plane: one signed heartbeat per server-given interval, or sooner when the
    /// booth asks for one. The answer confirms the config and the camera, carries the admin block
    /// and wakes the config sync when the server holds a newer config.
    /// </summary>
    private static async Task RunHeartbeatAsync(BoothWindow booth, ConfigSync sync, CydaTroHeartbeatApiClient api,
        LocalDatabase database, CancellationToken ct)
    {
        var started = DateTimeOffset.UtcNow;
        var interval = TimeSpan.FromSeconds(30);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var (owner, camera) = await booth.Dispatcher.InvokeAsync(booth.ReadHeartbeatCamera);
                var nayax = await booth.Dispatcher.InvokeAsync(booth.NayaxOutboxCounts);
                var localGuest = await booth.Dispatcher.InvokeAsync(booth.LocalGuestDiagnostics);
                var response = await api.SendAsync(new DeviceHeartbeatRequest
                {
                    AppVersion = GetAppVersion(),
                    UptimeSeconds = (long)(DateTimeOffset.UtcNow - started).TotalSeconds,
                    Network = { ["transport_unavailable"] = sync.TransportUnavailable },
                    Hardware = { ["camera"] = camera, ["camera_telemetry"] = CameraTelemetry.Current?.ToTelemetry(),
                        ["external_devices"] = ExternalDeviceTelemetry.ToTelemetry(), ["operator"] = BoothOperatorStatus.Current?.ToTelemetry() },
                    Storage = { ["local_guest"] = localGuest, ["cash_sync"] = CashSyncStatus.Current?.ToTelemetry(),
                        ["offline_prepare"] = OfflinePrepareState.Heartbeat() },
                    Queue = new DeviceHeartbeatQueue { Pending = nayax.Pending, Parked = nayax.Unresolved },
                    Errors = nayax.BlockedReason is { } blocked ? [blocked] : [],
                    Config = new DeviceHeartbeatConfig
                    {
                        AppliedVersion = sync.AppliedVersion,
                        ExperienceFingerprint = owner.ConfigFingerprint
                    }
                }, ct);
                var now = DateTimeOffset.UtcNow;
                var requestOwner = await ConfigRequestOwner.CaptureAsync(database, ct);
                await booth.Dispatcher.InvokeAsync(() =>
                {
                    booth.AcknowledgeCameraHeartbeat(owner, camera.GetValueOrDefault("status") as string == "ready");
                    if (!response.ConfigStale)
                        booth.MarkConfigConfirmedByServer(now, response.HeartbeatSeconds);
                    if (response.Block is { } block)
                        booth.ObserveAdminBlock(new BoothBlockObservation(block.Blocked, block.Scope, block.CheckedAt));
                    booth.QueueRetainedPaymentRecovery(requestOwner);
                });
                if (response.ConfigStale)
                    sync.Kick();
                interval = TimeSpan.FromSeconds(Math.Clamp(response.HeartbeatSeconds, 5, 300));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (DeviceApiException error) when (ServerUnpairPolicy.ShouldBeginServerUnpair(error.StatusCode, error.ResponseBody))
            {
                booth.BeginServerUnpair("heartbeat");
            }
            catch (DeviceApiException error) when (ServerUnpairPolicy.ErrorCode(error.ResponseBody) == "blocked")
            {
                await booth.Dispatcher.InvokeAsync(() => booth.BlockRuntime("Deze booth is door CydaTro geblokkeerd."));
            }
            catch (Exception error)
            {
                booth.AppendRuntimeLog("Heartbeat niet verstuurd: " + error.GetType().Name);
            }
            try
            {
                await booth.WaitForHeartbeatWakeAsync(interval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
