using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CydaTro.Core.Printing.Agent;

/// <summary>
/// The same-user named-pipe server. One request per connection. Print commands run under a
/// process-wide print gate, off the pipe command thread, so health/prepare/invalidate stay
/// answerable while a job waits on the spooler.
/// </summary>
public sealed class PrintAgentServer
{
    private readonly PrintAgentServerOptions _o;
    private readonly PrintSubmissionCoordinator _coordinator;
    private readonly SemaphoreSlim _printGate = new(1, 1);
    private int _activeJobs;
    private string? _lastError;

    public PrintAgentServer(PrintAgentServerOptions options)
    {
        _o = options;
        // Constructed once — the coordinator is shared by every connection.
        _coordinator = new PrintSubmissionCoordinator(options.Ledger, new AckingSpooler(this));
    }

    public int ActiveJobCount => Volatile.Read(ref _activeJobs);

    public AgentHealth Health() => new()
    {
        Version = _o.Version,
        Ready = _o.Facts.WarmedAt != null && _o.Ledger.BlockedReason == null,
        WarmedAt = _o.Facts.WarmedAt,
        PrinterCount = _o.Facts.PrinterCount,
        PreparedQueues = _o.Facts.All().Select(f => new AgentPreparedQueue(f.Name, f.DriverSignature, _o.Facts.Generation)).ToArray(),
        Generation = _o.Facts.Generation,
        SpoolerRunning = _o.Facts.SpoolerRunning,
        ActiveJobCount = ActiveJobCount,
        LastError = _lastError ?? _o.Facts.LastError ?? _o.Ledger.BlockedReason,
        ProcessId = Environment.ProcessId,
        Discoveries = _o.Facts.Discoveries
    };

    /// <summary>Serve exactly one request on an accepted pipe connection.</summary>
    public async Task HandleConnectionAsync(Stream stream, CancellationToken ct)
    {
        AgentRequest? req;
        try
        {
            req = await PrintAgentProtocol.ReadAsync<AgentRequest>(stream, ct).ConfigureAwait(false);
        }
        catch (PrintAgentProtocolException ex)
        {
            await TryWrite(stream, new AgentMessage { Type = "error", Error = ex.Code }, ct).ConfigureAwait(false);
            return;
        }
        // A null request gets no reply; the connection just ends.
        if (req == null) return;
        // The protocol version must match exactly. Unknown commands get the same error.
        if (req.V != PrintAgentProtocol.Version || !AgentCommands.All.Contains(req.Cmd))
        {
            await TryWrite(stream, new AgentMessage { Type = "error", Error = "unsupported_command" }, ct).ConfigureAwait(false);
            return;
        }

        switch (req.Cmd)
        {
            case AgentCommands.Health:
                await PrintAgentProtocol.WriteAsync(stream, new AgentMessage { Type = "health", Health = Health() }, ct).ConfigureAwait(false);
                break;
            case AgentCommands.Prepare:
            case AgentCommands.Refresh:
                // A first Prepare or any Refresh waits up to PrepareWait for warmup. A Prepare
                // after warmup answers at once from current facts while the refresh runs.
                if (req.Cmd == AgentCommands.Refresh || _o.Facts.WarmedAt == null)
                {
                    var warm = _o.Facts.RefreshInBackground();
                    // Prepare answers inside its deadline either way.
                    await Task.WhenAny(warm, Task.Delay(_o.PrepareWait, ct)).ConfigureAwait(false);
                }
                else
                {
                    _o.Facts.RefreshInBackground();
                }
                await PrintAgentProtocol.WriteAsync(stream, Prepared(), ct).ConfigureAwait(false);
                break;
            case AgentCommands.Invalidate:
                _o.Facts.Invalidate();
                _o.Facts.RefreshInBackground();
                await PrintAgentProtocol.WriteAsync(stream, new AgentMessage { Type = "ok", Generation = _o.Facts.Generation }, ct).ConfigureAwait(false);
                break;
            case AgentCommands.JobStatus:
                await PrintAgentProtocol.WriteAsync(stream, ReadJob(req), ct).ConfigureAwait(false);
                break;
            case AgentCommands.Submit:
                await SubmitAsync(stream, req.Submit, ct).ConfigureAwait(false);
                break;
            case AgentCommands.Shutdown:
            {
                // A null token or one shorter than 32 characters refuses every shutdown. While
                // jobs are active the error is "busy", whatever token was sent.
                var shutdownToken = _o.ShutdownToken();
                // Shutdown needs the agent's shutdown token and refuses while jobs are active.
                bool allow = shutdownToken is { Length: >= 32 }
                    && req.ShutdownToken == shutdownToken
                    && ActiveJobCount == 0;
                await PrintAgentProtocol.WriteAsync(stream,
                    allow ? new AgentMessage { Type = "ok" }
                        : new AgentMessage { Type = "error", Error = ActiveJobCount > 0 ? "busy" : "shutdown_refused" }, ct)
                    .ConfigureAwait(false);
                // OnShutdown runs only after the ok reply has been written.
                if (allow) _o.OnShutdown?.Invoke();
                break;
            }
        }
    }

    private AgentMessage Prepared() => new()
    {
        Type = "prepared",
        Facts = _o.Facts.All(),
        Generation = _o.Facts.Generation,
        Health = Health()
    };

    private AgentMessage ReadJob(AgentRequest req)
    {
        // A JobId that is null, zero or negative is refused before the spooler is queried.
        if (string.IsNullOrWhiteSpace(req.Printer) || req.JobId is not > 0)
            return new AgentMessage { Type = "error", Error = "job_query_invalid" };
        var job = _o.Spooler.ReadJob(req.Printer!, req.JobId!.Value);
        return new AgentMessage
        {
            Type = "job",
            Printer = req.Printer,
            JobId = req.JobId!.Value,
            JobReadKind = job.Kind.ToString(),
            JobStatus = job.Status,
            PrinterOffline = job.PrinterOffline,
            Fault = job.Fault
        };
    }

    /// <summary>
    /// Send-time validation, BEFORE a printer gate is taken or a spooler job opens. A missing
    /// or changed printer refreshes the printer set in the background without blocking on it.
    /// </summary>
    public string? Validate(AgentSubmit s)
    {
        if (s == null) return "submit_missing";
        if (!PrintRequestLedger.IsValidId(s.RequestId)) return "print_invalid_request";
        if (!Enum.TryParse<PrintKind>(s.Kind, out _)) return "kind_invalid";
        AgentPrinterFacts? facts;
        switch (s.Payload)
        {
            case "photo":
                if (s.Photo == null || s.Test != null) return "payload_invalid";
                // The copy count is inclusive at both ends, so 1 and 10 pass and 0 or 11 is
                // refused.
                if (s.Photo.Settings.Copies is < 1 or > 10) return "copies_invalid";
                if (!Enum.TryParse<PhotoScaleName>(s.Photo.Settings.ScaleMode, out _))
                    return "scale_invalid";
                if (_o.Paths.Check(s.Photo.ImagePath, s.Photo.ImageSha256) is { } imageReason)
                    return imageReason;
                break;
            case "test_page":
                if (s.Test == null || s.Photo != null) return "payload_invalid";
                break;
            default:
                return "payload_invalid";
        }
        // Printer facts are checked only after the payload passes, so payload errors take
        // precedence over not_prepared.
        facts = _o.Facts.TryGet(s.Printer);
        if (facts == null)
        {
            _o.Facts.RefreshInBackground();
            return "not_prepared";
        }
        var expected = s.ExpectedDriverSignature;
        // A null or empty expected signature skips the driver-change check.
        if (!string.IsNullOrEmpty(expected) && expected != facts!.DriverSignature)
        {
            _o.Facts.RefreshInBackground();
            return "printer_changed";
        }
        return null;
    }

    private async Task SubmitAsync(Stream stream, AgentSubmit? s, CancellationToken ct)
    {
        var received = PrintAgentProtocol.NowMs();
        // A null submit is handled by Validate as "submit_missing", and the reply below uses s?.
        // for that case.
        string? reject = Validate(s!);
        if (reject != null)
        {
            await PrintAgentProtocol.WriteAsync(stream, new AgentMessage
            {
                Type = "result",
                RequestId = s?.RequestId,
                Result = new AgentSubmitResult
                {
                    State = "rejected",
                    Reason = reject,
                    Printer = s?.Printer,
                    Timing = new AgentTiming(received, null, PrintAgentProtocol.NowMs())
                }
            }, ct);
            return;
        }

        PrintSubmitReport report;
        // The gate is awaited before the try, so a wait cancelled by the connection token never
        // decrements the count or releases the gate, and that submission's image is not deleted.
        await _printGate.WaitAsync(ct).ConfigureAwait(false);
        // This counts only the submission holding the gate. Submissions still waiting on it are
        // not included, so ActiveJobCount is 0 or 1.
        Interlocked.Increment(ref _activeJobs);
        double? started = null;
        try
        {
            var kind = Enum.Parse<PrintKind>(s!.Kind);
            // started stays null in the reply timing unless the spooler reached the job-started
            // callback.
            var envelope = new AgentEnvelope(s, _o.PayloadFactory(s), stream, ct, () => started = PrintAgentProtocol.NowMs());
            var submission = new PrintSubmission(s.RequestId, s.Printer, s.PayloadSha256, s.JobName, kind, envelope);
            // Never on this command thread: the pipe command loop must stay answerable
            // (health/prepare/invalidate) for the whole spooler wait. The task itself is
            // started with CancellationToken.None so a queued submission always runs.
            report = await Task.Run(() => _coordinator.Submit(submission, ct), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _lastError = "submit_failed:" + ex.GetType().Name;
            // The coordinator may have failed after the spooler opened a job, so a thrown
            // exception is reported as uncertain, never as rejected.
            report = new PrintSubmitReport(s!.RequestId, "uncertain", null, s.Printer, s.JobName,
                "print_outcome_uncertain");
        }
        finally
        {
            Interlocked.Decrement(ref _activeJobs);
            _printGate.Release();
            // The agent-owned image file is best-effort removed here; the spooler copy is
            // the durable handoff.
            if (s!.Photo is { } photo)
            {
                // Only submissions that passed validation reach this delete. It runs whatever the
                // outcome.
                try { File.Delete(photo.ImagePath); } catch { /* best-effort */ }
            }
        }

        // Only rejected or uncertain results overwrite _lastError. A later success leaves the
        // previous error in place.
        if (report.State is "rejected" or "uncertain")
            _lastError = report.Reason;
        _o.Log?.Invoke($"submit {report.RequestId}: {report.State} job {report.JobId?.ToString() ?? "-"} dup={report.Duplicate}");

        // A bounded best-effort delivery: the result write is linked to the connection token
        // and capped by its own timeout.
        using var resultWrite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The result write gets at most ResultWriteTimeout. If delivery fails, it is swallowed by
        // TryWrite.
        resultWrite.CancelAfter(_o.ResultWriteTimeout);
        await TryWrite(stream, new AgentMessage
        {
            Type = "result",
            RequestId = report.RequestId,
            Result = new AgentSubmitResult
            {
                State = report.State,
                JobId = report.JobId,
                Printer = report.Printer,
                JobName = report.JobName,
                Reason = report.Reason,
                Fault = report.Fault,
                Duplicate = report.Duplicate,
                Timing = new AgentTiming(received, started, PrintAgentProtocol.NowMs())
            }
        }, resultWrite.Token);
    }

    /// <summary>Best-effort write: a failed delivery is swallowed.</summary>
    private static async Task TryWrite(Stream s, AgentMessage m, CancellationToken ct)
    {
        try { await PrintAgentProtocol.WriteAsync(s, m, ct).ConfigureAwait(false); }
        catch { }
    }

    private sealed record AgentEnvelope(AgentSubmit Submit, object Payload, Stream Stream, CancellationToken Ct, Action MarkStarted);

    private enum PhotoScaleName
    {
        Fit = 0,
        Fill = 1
    }

    /// <summary>
    /// Interposes on the job-started callback: reports the started job, sends the assigned job
    /// id to the client and requires its ack. A failed send or a lost, timed-out or mismatched
    /// ack is a job record failure, not an actionable submitted result.
    /// </summary>
    private sealed class AckingSpooler : IPrintSpooler
    {
        private readonly PrintAgentServer _owner;
        public AckingSpooler(PrintAgentServer owner) => _owner = owner;

        public SpoolerSubmitResult Submit(PrintSubmission submission, Action<int>? onJobStarted, CancellationToken cancellationToken)
        {
            // Only submissions built in SubmitAsync reach the shared coordinator, so the payload
            // is always an AgentEnvelope.
            var env = (AgentEnvelope)submission.Payload!;
            // The envelope payload is routing, not a print object — the inner spooler
            // receives the actual print payload.
            var inner = submission with { Payload = env.Payload };
            return _owner._o.Spooler.Submit(inner, jobId =>
            {
                // Order matters: the coordinator's own callback sees the job id before the started
                // time is stamped and before the client is told.
                onJobStarted?.Invoke(jobId);
                env.MarkStarted();
                using var ack = CancellationTokenSource.CreateLinkedTokenSource(env.Ct);
                // One timeout covers both the started write and the ack read, so the client gets
                // StartedAckTimeout in total, not per step.
                ack.CancelAfter(_owner._o.StartedAckTimeout);
                try
                {
                    PrintAgentProtocol.WriteAsync(env.Stream,
                        new AgentMessage { Type = "started", RequestId = submission.RequestId, JobId = jobId, Printer = submission.Printer },
                        ack.Token).GetAwaiter().GetResult();
                    // The callback is a synchronous Action<int>, so the pipe I/O blocks here. It
                    // runs on the Task.Run thread from SubmitAsync, not the pipe command thread.
                    var r = PrintAgentProtocol.ReadAsync<AgentMessage>(env.Stream, ack.Token).GetAwaiter().GetResult();
                    // Any reply other than a positive startedAck echoing this exact job id is a
                    // record failure. A null read, a wrong type, an AckOk of false or null, or
                    // another job id all count.
                    if (r == null || r.Type != "startedAck" || r.AckOk != true || r.JobId != jobId)
                        throw new PrintJobRecordException("client_job_record_failed");
                }
                catch (PrintJobRecordException) { throw; }
                catch (Exception)
                {
                    // The client is gone or slow: the ack, not the close, is the commit signal.
                    throw new PrintJobRecordException("client_unreachable_after_start");
                }
            }, cancellationToken);
        }

        public SpoolerJobRead ReadJob(string printer, int jobId) => _owner._o.Spooler.ReadJob(printer, jobId);
    }
}

/// <summary>Pure watch decision policy — kept static and spooler-free so it is testable.</summary>
public static class PrintAgentWatchPolicy
{
    public static readonly TimeSpan HeartbeatStale = TimeSpan.FromSeconds(30);

    /// <summary>Decides whether to do nothing, report a stale agent (a running agent without a
    /// fresh heartbeat), defer while the booth is busy, or start the agent via the scheduled
    /// task.</summary>
    public static PrintAgentWatchAction Decide(bool processRunning, TimeSpan? heartbeatAge, bool boothBusy, bool inStartupGrace)
    {
        // A running process is fresh only with a known heartbeat no older than 30 s. A heartbeat
        // exactly 30 s old is fresh, 31 s is ReportStale, and a null age is stale.
        if (processRunning)
            return heartbeatAge is { } age && age <= HeartbeatStale
                ? PrintAgentWatchAction.None
                : PrintAgentWatchAction.ReportStale;
        // Startup grace applies only when no process is running, and it wins over the busy check.
        if (inStartupGrace) return PrintAgentWatchAction.None;
        return boothBusy ? PrintAgentWatchAction.DeferBusy : PrintAgentWatchAction.StartViaTask;
    }
}
