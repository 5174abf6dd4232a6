/*
 * Runs the booth's remote command loop. The constructor wires one local database, a request signer
 * and one shared HTTP client into command, config and config-ack API clients. RunAsync then polls
 * a RemoteCommandProcessor until it is cancelled or the server unpairs the device, and publishes
 * each cycle's outcome through LastCycle and BoothOperatorStatus. Nested adapters connect the
 * processor's interfaces to the commands API client, the local command store and the system clock.
 * Static helpers restart the application, restart or shut down the machine, and resync config on
 * request.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using CydaTro.Core.Operator;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public sealed class RemoteCommandService : IDisposable
{
    private readonly BoothWindow _window;
    /// <summary>
    /// Shared by all three API clients and disposed by Dispose, so none of the clients may be used
    /// after disposal.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly CydaTro.Infrastructure.Networking.CydaTroCommandsApiClient _api;
    private readonly DeviceCommandStore _store;
    private readonly CydaTro.Infrastructure.Networking.CydaTroConfigApiClient _configApi;
    private readonly DeviceConfigStore _configStore;
    private readonly CydaTro.Infrastructure.Networking.CydaTroConfigAckApiClient _configAckApi;
    /// <summary>
    /// Null until RunAsync has opened the ledger, so LastDeferral reads null before then or if the
    /// ledger could not be opened.
    /// </summary>
    private RemoteCommandProcessor? _processor;
    /// <summary>
    /// Holds the latest cycle result, or one of the "ledger_blocked:", "ledger_unavailable:" or
    /// "error:" markers set in RunAsync.
    /// </summary>
    public string LastCycle { get; private set; } = "not_started";
    public RemoteCommandService(BoothWindow window)
    {
        _window = window;
        // A single database instance backs identity, credentials and both stores.
        var db = new CydaTro.Infrastructure.Storage.LocalDatabase();
        var identity = new CydaTro.Infrastructure.Security.DeviceIdentityService(db);
        var credentials = new CydaTro.Infrastructure.Security.DeviceCredentialService(db, identity);
        var signer = new CydaTro.Infrastructure.Security.DeviceRequestSigner(CydaTro.Infrastructure.Storage.AppPaths.DevicePrivateKeyPath);
        _httpClient = new HttpClient
        {
            BaseAddress = CloudApiBase.Resolve() ?? new Uri("https://app.devicehub.example"),
            Timeout = TimeSpan.FromSeconds(15)
        };
        _api = new CydaTro.Infrastructure.Networking.CydaTroCommandsApiClient(_httpClient, credentials, signer);
        _store = new DeviceCommandStore(db);
        _configApi = new CydaTro.Infrastructure.Networking.CydaTroConfigApiClient(_httpClient, credentials, signer);
        _configStore = new DeviceConfigStore(db);
        _configAckApi = new CydaTro.Infrastructure.Networking.CydaTroConfigAckApiClient(_httpClient, credentials, signer);
    }
    public string? LastDeferral => _processor?.LastDeferral;
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        RemoteCommandLedger ledger;
        try
        {
            // The legacy processed-commands file is passed so the ledger can use the older last-id
            // record. Opening is stamped with the current UTC time.
            ledger = new(Path.Combine(AppPaths.DataDirectory, "remote-command-ledger.json"), DateTimeOffset.UtcNow,
                legacyLastIdPath: Path.Combine(AppPaths.DataDirectory, "processed-commands.json"));
            // A blocked ledger only records the reason and does not stop the loop, so the first
            // cycle's result overwrites this marker.
            if (ledger.BlockedReason is { } blockedReason)
            {
                LastCycle = $"ledger_blocked:{blockedReason}";
            }
        }
        catch (Exception ex)
        {
            // Without a ledger no processor is built, the loop never starts and LastDeferral stays
            // null.
            LastCycle = $"ledger_unavailable:{ex.GetType().Name}";
            return;
        }
        // The unpair callback marshals BeginServerUnpair onto the window's dispatcher and does not
        // wait for it to finish.
        var transport = new Transport(_api, source => _window.Dispatcher.InvokeAsync(() => _window.BeginServerUnpair(source)));
        var queue = new Queue(_store);
        var clock = new SystemRuntimeClock();
        _processor = new RemoteCommandProcessor(transport, queue, _window, ledger, clock,
            _window.ActivitySnapshot);
        var authPauseAttempts = 0;
        while (!cancellationToken.IsCancellationRequested)
        {
            // Five seconds is the normal poll interval and also the wait after a failed cycle.
            // Only AuthPaused replaces it.
            var delay = TimeSpan.FromSeconds(5);
            try
            {
                var result = await _processor.RunOnceAsync(cancellationToken);
                LastCycle = result.ToString();
                // Each delivered-command field falls back to its previous value when the processor
                // has nothing new. CommandDeferral shows the processor's deferral on Success and
                // otherwise the result name, for example "AuthPaused".
                BoothOperatorStatus.Update(previous => (previous ?? BoothOperatorStatus.Empty()) with
                {
                    LastCommandId = _processor.LastDelivered?.CommandId ?? previous?.LastCommandId,
                    LastCommandType = _processor.LastDeliveredType ?? previous?.LastCommandType,
                    LastCommandStatus = _processor.LastDelivered?.Status ?? previous?.LastCommandStatus,
                    LastCommandError = _processor.LastDelivered?.Error ?? previous?.LastCommandError,
                    LastCommandAt = _processor.LastDeliveredAt ?? previous?.LastCommandAt,
                    CommandDeferral = result == RemoteCycleResult.Success
                        ? _processor.LastDeferral
                        : result.ToString()
                });
                // Exits right after the status update and skips the delay. Polling does not resume
                // in this run.
                if (result == RemoteCycleResult.ServerUnpaired) break;
                if (result == RemoteCycleResult.AuthPaused)
                {
                    // Consecutive AuthPaused results pass 0, 1, 2, 3, 3 and so on to
                    // CloudRetryBackoff.Next. Any other result resets the counter, but a thrown
                    // exception leaves it unchanged.
                    delay = CloudRetryBackoff.Next(authPauseAttempts);
                    authPauseAttempts = Math.Min(authPauseAttempts + 1, 3);
                }
                else authPauseAttempts = 0;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (Exception ex) { LastCycle = $"error:{ex.GetType().Name}"; }
            // Cancellation during the wait ends the loop instead of counting as an error.
            try { await Task.Delay(delay, cancellationToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal async Task<Dictionary<string, object?>?> RefetchAndApplyConfigAsync(CancellationToken cancellationToken)
    {
        // ConfigSync is read on the UI thread. A null value means config sync has not been set up
        // yet.
        var sync = await _window.Dispatcher.InvokeAsync(() => _window.ConfigSync);
        if (sync is null) throw new InvalidOperationException("config_sync_not_ready");
        // Kick runs even when SyncOnceAsync throws or is cancelled.
        try { return await sync.SyncOnceAsync("command", cancellationToken); }
        finally { sync.Kick(); }
    }

    internal static RemoteCommandEnvelope ToEnvelope(DeviceCommandItem item) => new(
        item.CommandId,
        item.Type,
        item.Params,
        item.CreatedAt,
        item.ExpiresAt);

    internal static void RestartApplication()
    {
        var executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable))
            throw new InvalidOperationException("Pad naar het huidige proces is onbekend.");
        ProcessStartInfo startInfo;
        // Under the dotnet host the entry assembly path must be passed as the first argument.
        // ArgumentList handles quoting for paths with spaces.
        if (string.Equals(Path.GetFileNameWithoutExtension(executable), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var assemblyPath = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrWhiteSpace(assemblyPath))
                throw new InvalidOperationException("Pad naar CydaTro assembly is onbekend.");
            startInfo = new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory
            };
            startInfo.ArgumentList.Add(assemblyPath);
            startInfo.ArgumentList.Add("--restart-wait");
        }
        else
        {
            // A standalone executable is started directly through the shell with the same flag.
            startInfo = new ProcessStartInfo
            {
                FileName = executable,
                UseShellExecute = true,
                Arguments = "--restart-wait",
                WorkingDirectory = AppContext.BaseDirectory
            };
        }

        // The replacement process is started before shutdown. If it cannot start, an exception is
        // thrown and the current app keeps running.
        using var restarted = Process.Start(startInfo)
            ?? throw new InvalidOperationException("CydaTro kon het vervangende proces niet starten.");
        var application = System.Windows.Application.Current;
        // Shutdown runs on the application's dispatcher, so this call works from a background
        // thread.
        application.Dispatcher.Invoke(application.Shutdown);
    }

    internal static void RestartMachine()
    {
        // Standard shutdown.exe flags: /r restarts, /t 15 waits 15 seconds, and /f closes
        // applications forcibly.
        RunShutdown("/r /t 15 /f");
    }

    internal static void ShutdownMachine()
    {
        // Same as RestartMachine, but /s powers off instead of restarting.
        RunShutdown("/s /t 15 /f");
    }

    private static void RunShutdown(string arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "shutdown.exe",
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var shutdown = Process.Start(startInfo)
            ?? throw new InvalidOperationException("shutdown_not_started");
        // Waits only for shutdown.exe to accept the request, not for the machine to go down. A
        // nonzero exit code, for example 5, becomes "shutdown_exit_5".
        if (!shutdown.WaitForExit(10_000)) throw new InvalidOperationException("shutdown_timeout");
        if (shutdown.ExitCode != 0) throw new InvalidOperationException($"shutdown_exit_{shutdown.ExitCode}");
    }
    public void Dispose() => _httpClient.Dispose();
    /// <summary>
    /// Translates commands API calls into processor envelopes. Authorization refusals become
    /// RemoteAuthRevokedException.
    /// </summary>
    private sealed class Transport(CydaTro.Infrastructure.Networking.CydaTroCommandsApiClient api, Action<string> onServerUnpaired) : IRemoteCommandTransport
    {
        private RemoteAuthRevokedException Refused(DeviceApiException error)
        {
            // When the policy says the refusal means the server unpaired the device, an unpair
            // starts and the exception is marked non-retryable. Otherwise it stays retryable.
            var complete = ServerUnpairPolicy.ShouldBeginServerUnpair(error.StatusCode, error.ResponseBody);
            if (complete) onServerUnpaired("commands");
            return new RemoteAuthRevokedException(error.StatusCode, retryable: !complete);
        }
        public async Task<IReadOnlyList<RemoteCommandEnvelope>> FetchAsync(CancellationToken ct)
        {
            try
            {
                return (await api.GetCommandsAsync(ct)).Commands.Select(ToEnvelope).ToList();
            }
            catch (DeviceApiException ex) when (
                (ex.StatusCode is 401 or 403) && ex.ResponseBody != "device_unpaired")
            {
                throw Refused(ex);
            }
        }

        public async Task<IReadOnlyDictionary<string, string>> GetServerStatusesAsync(
            IReadOnlyList<string> commandIds, CancellationToken ct)
        {
            try
            {
                return await api.GetStatusesAsync(commandIds, ct);
            }
            catch (DeviceApiException ex) when (
                (ex.StatusCode is 401 or 403) && ex.ResponseBody != "device_unpaired")
            {
                throw Refused(ex);
            }
        }

        public async Task AckAsync(RemoteAck ack, CancellationToken ct)
        {
            try
            {
                // Status is non-null-asserted because the request requires it. Result is copied
                // into a fresh dictionary when present.
                await api.AckAsync(new DeviceCommandAckRequest
                {
                    CommandId = ack.CommandId,
                    Status = ack.Status!,
                    Error = ack.Error,
                    Result = ack.Result is null ? null : new Dictionary<string, object?>(ack.Result)
                }, ct);
            }
            catch (DeviceApiException ex) when (
                (ex.StatusCode is 401 or 403) && ex.ResponseBody != "device_unpaired")
            {
                // Ack refusals raise the exception with only the status code and never consult the
                // unpair policy.
                throw new RemoteAuthRevokedException(ex.StatusCode);
            }
        }
    }
    /// <summary>
    /// Persists envelopes through the command store, so pending commands can be reloaded as
    /// envelopes on a later cycle.
    /// </summary>
    private sealed class Queue(DeviceCommandStore store) : IRemoteCommandQueue
    {
        public Task SaveAsync(RemoteCommandEnvelope command, CancellationToken ct) => store.SaveAsync(new DeviceCommandItem
        {
            CommandId = command.CommandId,
            Type = command.Type,
            Params = new Dictionary<string, JsonElement>(command.Params),
            CreatedAt = command.CreatedAt,
            ExpiresAt = command.ExpiresAt
        }, ct);
        public async Task<IReadOnlyList<RemoteCommandEnvelope>> LoadPendingAsync(CancellationToken ct) => (await store.LoadPendingAsync(ct)).Select(ToEnvelope).ToList();
        public Task RemoveAsync(string commandId, CancellationToken ct) => store.RemoveAsync(commandId, ct);
    }

    private sealed class SystemRuntimeClock : IRuntimeClock
    {
        /// <summary>
        /// Read once when the class is first used, then reused for every ProcessStartedUtc call.
        /// </summary>
        private static readonly DateTimeOffset Started =
            Process.GetCurrentProcess().StartTime.ToUniversalTime();

        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
        public DateTimeOffset ProcessStartedUtc => Started;
        /// <summary>
        /// Subtracts the milliseconds since system start from now. A TickCount64 of 3,600,000 gives
        /// one hour before now.
        /// </summary>
        public DateTimeOffset OsBootedUtc => DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
    }
}
