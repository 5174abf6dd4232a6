/*
 * Runs and watches a bundled OpenRGB server process one tick at a time. Each TickAsync call is
 * serialised by a one-slot semaphore. It checks whether the owned process died, probes the SDK
 * endpoint, and asks OpenRgbToolPolicy for a plan. It then starts, keeps, stops or backs off from
 * its own process and, when a server answers, reads its controllers. Crash times inside a rolling
 * ten-minute window drive a growing backoff and a give-up limit, and a config fingerprint change
 * resets them. StopAsync sets a flag that turns later ticks into reports only, and stops the owned
 * process.
 */
using CydaTro.Core.Lighting;

namespace CydaTro.Core.Tools;

/// <summary>
/// Own OpenRGB-server lifecycle. One per process; every mutating call is behind one semaphore.
/// </summary>
public sealed class OpenRgbSupervisor
{
    /// <summary>
    /// More crashes than this inside RestartWindow means giving up: with 4 recorded crashes the
    /// tick reports GaveUp instead of starting again.
    /// </summary>
    public const int MaxRestartsPerWindow = 3;
    /// <summary>
    /// The own process must answer the SDK probe within this time after its start; otherwise it is
    /// stopped and counted as a crash.
    /// </summary>
    public static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Per-tick limit on the SDK probe; a probe that runs longer counts as no server.
    /// </summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan ControllerReadTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Crash timestamps older than this are pruned on each tick.
    /// </summary>
    public static readonly TimeSpan RestartWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Wait after the latest crash, chosen by crash count: 1 crash waits 5 s, 2 wait 15 s, 3 or
    /// more wait 45 s.
    /// </summary>
    public static readonly TimeSpan[] Backoff =
        {
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(45),
        };

    private readonly IOpenRgbProcessHost _host;
    /// <summary>
    /// The result is used as the answering server's SDK protocol, and null means nothing answered.
    /// </summary>
    private readonly Func<CancellationToken, Task<int?>> _probeSdk;
    private readonly Func<CancellationToken, Task<IReadOnlyList<OpenRgbControllerInfo>>> _readControllers;
    private readonly string _installFolder;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Single-slot lock that serialises TickAsync and StopAsync, so process state is changed by one
    /// call at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    private OwnedProcess? _own;
    /// <summary>
    /// Set only when a start succeeds; ReadyTimeout is measured from this time.
    /// </summary>
    private DateTimeOffset _startedAt;
    /// <summary>
    /// Times of own-process exits, ready timeouts and failed starts; these drive the backoff and
    /// the give-up limit.
    /// </summary>
    private readonly List<DateTimeOffset> _crashes;
    private OpenRgbRuntimeInfo _info;
    /// <summary>
    /// Last seen config fingerprint; a different value clears the crash history.
    /// </summary>
    private string _configFingerprint;
    /// <summary>
    /// Set by StopAsync before it takes the lock, so a tick already running sees it after its
    /// controller read.
    /// </summary>
    private bool _stopped;

    /// <summary>
    /// The clock defaults to UtcNow; a supplied clock replaces it for every timing rule.
    /// </summary>
    public OpenRgbSupervisor(
        IOpenRgbProcessHost host,
        Func<CancellationToken, Task<int?>> probeSdk,
        Func<CancellationToken, Task<IReadOnlyList<OpenRgbControllerInfo>>> readControllers,
        string installFolder,
        Func<DateTimeOffset>? clock = null)
    {
        _host = host;
        _probeSdk = probeSdk;
        _readControllers = readControllers;
        _installFolder = installFolder;
        _now = clock ?? (() => DateTimeOffset.UtcNow);
        _gate = new SemaphoreSlim(1, 1);
        _crashes = new List<DateTimeOffset>();
        _info = new OpenRgbRuntimeInfo { State = OpenRgbRuntimeState.Off };
        _configFingerprint = "";
    }

    public OpenRgbRuntimeInfo Info => _info;
    public OwnedProcess? Own => _own;

    /// <summary>
    /// Returns the policy plan together with the new runtime info. Cancellation of ct propagates as
    /// OperationCanceledException, while other probe and read failures become a null SDK or a
    /// LastError entry instead.
    /// </summary>
    public async Task<(OpenRgbPlan Plan, OpenRgbRuntimeInfo Info)> TickAsync(
        OpenRgbFacts facts, string configFingerprint, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // After StopAsync, each tick only reports a disabled plan and the current info, and
            // never touches the process.
            if (_stopped)
                return (OpenRgbToolPolicy.Plan(facts with { Enabled = false }), _info);

            ct.ThrowIfCancellationRequested();
            var now = _now();
            if (configFingerprint != _configFingerprint)
            {
                _configFingerprint = configFingerprint;
                _crashes.Clear();
            }

            var alive = _own != null && _host.IsAlive(_own);
            // The own process died since the last tick, so a crash and its exit code are recorded
            // before probing.
            if (_own != null && !alive)
            {
                var code = _host.ExitCode(_own);
                _own = null;
                _crashes.Add(now);
                _info = _info with { LastExitUtc = now, LastExitCode = code,
                    LastError = $"OpenRGB-server gestopt (exitcode {code?.ToString() ?? "onbekend"})." };
            }

            int? sdk;
            // The probe gets its own 2 s deadline linked to ct. Only caller cancellation is
            // rethrown, so a timeout or any other failure becomes sdk = null.
            using (var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                probeCts.CancelAfter(ProbeTimeout);
                try { sdk = await _probeSdk(probeCts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e) when (e is not OutOfMemoryException) { sdk = null; }
            }
            ct.ThrowIfCancellationRequested();

            // OwnServerRunning needs both a live own process and an SDK answer, so the policy sees
            // a live but silent process as not running.
            var planFacts = facts with { SdkProtocolOnLoopback = sdk,
                OwnServerRunning = alive && sdk.HasValue };
            var plan = OpenRgbToolPolicy.Plan(planFacts);

            // Pruning happens after this tick's crash was added, so that crash always counts. For
            // example, crashes at 0 and 11 min leave one entry.
            _crashes.RemoveAll(t => now - t > RestartWindow);
            // The own process is kept only when the plan wants the bundled server, or when the
            // plan wants nothing while ours is alive, enabled and error-free; in any other case it
            // is stopped below.
            var supervised = plan.Action == OpenRgbServerAction.StartBundled
                || (plan.Action == OpenRgbServerAction.None && alive && facts.Enabled && plan.Status.LastError == null);

            if (_own != null && !supervised)
            {
                _host.Stop(_own);
                _own = null;
                alive = false;
            }

            OpenRgbRuntimeInfo next;
            // Live and answering means Ready; ReadySinceUtc keeps its first value across
            // consecutive Ready ticks.
            if (alive && sdk.HasValue)
            {
                next = _info with { State = OpenRgbRuntimeState.Ready, OwnProcess = true, SdkProtocol = sdk,
                    ReadySinceUtc = _info.State == OpenRgbRuntimeState.Ready ? _info.ReadySinceUtc : now,
                    LastError = null };
            }
            else if (alive)
            {
                // Alive but silent: once more than 20 s have passed since the start, the process
                // is stopped and counted as a crash; before that it stays Starting.
                if (now - _startedAt > ReadyTimeout)
                {
                    _host.Stop(_own!);
                    _own = null;
                    _crashes.Add(now);
                    next = _info with { State = OpenRgbRuntimeState.Backoff, OwnProcess = false,
                        LastError = "OpenRGB-server gaf geen SDK-antwoord binnen 20 s; gestopt.", LastExitUtc = now };
                }
                else
                {
                    next = _info with { State = OpenRgbRuntimeState.Starting, OwnProcess = true };
                }
            }
            else if (plan.Action == OpenRgbServerAction.UseExisting
                || (plan.Action == OpenRgbServerAction.None && sdk.HasValue && facts.Enabled))
            {
                // Another server answers, so the state is reported as External without owning it.
                next = _info with { State = OpenRgbRuntimeState.External, OwnProcess = false,
                    SdkProtocol = sdk, LastError = null, ReadySinceUtc = null };
            }
            else if (plan.Action == OpenRgbServerAction.StartBundled)
            {
                if (_crashes.Count > MaxRestartsPerWindow)
                {
                    next = _info with { State = OpenRgbRuntimeState.GaveUp, OwnProcess = false,
                        LastError = $"OpenRGB-server stopte {_crashes.Count}× binnen 10 min; niet opnieuw gestart. Controleer in het servicemenu." };
                }
                else if (_crashes.Count > 0 && now - _crashes[^1] < Backoff[Math.Min(_crashes.Count - 1, Backoff.Length - 1)])
                {
                    // Example: with 2 crashes and the last one 10 s ago, Backoff[1] is 15 s, so
                    // the tick still waits; at 16 s a start is tried.
                    next = _info with { State = OpenRgbRuntimeState.Backoff, OwnProcess = false };
                }
                else
                {
                    try
                    {
                        // Launches the package executable with ServerArguments, using the package
                        // directory as the working directory.
                        _own = _host.Start(OpenRgbPackage.ExePath(_installFolder), OpenRgbPackage.ServerArguments, OpenRgbPackage.PackageDirectory(_installFolder));
                        _startedAt = now;
                        // Restarts grows only when a crash is on record, so the first start does
                        // not count.
                        next = _info with { State = OpenRgbRuntimeState.Starting, OwnProcess = true,
                            Restarts = _info.Restarts + (_crashes.Count > 0 ? 1 : 0) };
                    }
                    catch (Exception e) when (e is not OutOfMemoryException)
                    {
                        // A failed start is recorded as a crash, so the backoff above spaces out
                        // the retries.
                        _crashes.Add(now);
                        next = _info with { State = OpenRgbRuntimeState.Backoff, OwnProcess = false,
                            LastError = "Starten mislukt (" + e.GetType().Name + ")." };
                    }
                }
            }
            else
            {
                // refused / no endpoint: never write to an unowned server
                next = _info with
                {
                    State = plan.Action == OpenRgbServerAction.Refuse ? OpenRgbRuntimeState.NotAllowed : OpenRgbRuntimeState.Off,
                    OwnProcess = false, SdkProtocol = sdk, ReadySinceUtc = null,
                    LastError = plan.Action == OpenRgbServerAction.Refuse ? plan.Status.LastError ?? plan.Status.Detail : _info.LastError,
                };
            }

            // Controllers are read only from an answering server, owned or external, with protocol
            // 6 or higher; every other state clears the list.
            if ((next.State is OpenRgbRuntimeState.Ready or OpenRgbRuntimeState.External) && sdk is >= 6)
            {
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                readCts.CancelAfter(ControllerReadTimeout);
                try
                {
                    var readTask = _readControllers(readCts.Token);
                    // The delay ends only when readCts is cancelled, after 5 s or through ct.
                    // ContinueWith turns that cancellation into a completed task, so WhenAny
                    // reports it as the winner instead of faulting.
                    var winner = await Task.WhenAny(
                        readTask,
                        Task.Delay(Timeout.InfiniteTimeSpan, readCts.Token)
                            .ContinueWith(static _ => { }, TaskScheduler.Default)
                    ).ConfigureAwait(false);

                    if (!ReferenceEquals(winner, readTask))
                    {
                        // If the caller cancelled, that cancellation propagates; otherwise the
                        // read deadline was hit.
                        ct.ThrowIfCancellationRequested();
                        // The abandoned read may still fault later, and observing its exception
                        // keeps it from going unobserved.
                        _ = readTask.ContinueWith(static t => t.Exception, TaskScheduler.Default);
                        throw new TimeoutException("controller read deadline");
                    }

                    var controllers = await readTask.ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    // Data read while StopAsync ran, or while the own process died, is discarded.
                    // The resulting cancellation is caught below and reported like a timeout.
                    if (_stopped || _own is { } ownForRead && _host.IsAlive(ownForRead) == false)
                        throw new OperationCanceledException("openrgb_controller_owner_changed");
                    next = next with { Controllers = controllers.Select(c =>
                        new OpenRgbControllerSummary(c.Identity.Key, c.Identity.Name, c.Identity.Vendor, c.Identity.Location, c.LedCount, c.DirectMode?.Name)).ToList() };
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    // A failure leaves no controllers; timeouts and discarded reads get the
                    // deadline message, and other errors name their type.
                    next = next with { Controllers = Array.Empty<OpenRgbControllerSummary>(),
                        LastError = e is TimeoutException or OperationCanceledException
                            ? $"Controllerdata niet binnen {ControllerReadTimeout.TotalSeconds:0} s gelezen."
                            : $"Controllerdata niet leesbaar ({e.GetType().Name})." };
                }
            }
            else
            {
                next = next with { Controllers = Array.Empty<OpenRgbControllerSummary>() };
            }

            // The computed state becomes the reported info only when the tick completes without
            // throwing.
            _info = next;
            return (plan, next);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        // Set before waiting on the lock, so a tick in flight sees it and later ticks do nothing.
        _stopped = true;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_own != null)
                _host.Stop(_own);
            _own = null;
            _info = _info with { State = OpenRgbRuntimeState.Off, OwnProcess = false, ReadySinceUtc = null,
                Controllers = Array.Empty<OpenRgbControllerSummary>() };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Blocks the calling thread until StopAsync finishes.
    /// </summary>
    public void StopOwn() => StopAsync().GetAwaiter().GetResult();
}
