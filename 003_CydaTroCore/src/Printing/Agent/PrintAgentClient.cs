using System.IO;
using System.Security.Cryptography;

namespace CydaTro.Core.Printing.Agent;

/// <summary>One RPC per pipe connection (the agent closes after answering). Every call is
/// time-bounded by the call timeout linked to the caller's token; a hung agent surfaces as a
/// timeout/uncertain, never a silent empty result. Best-effort calls swallow transport errors
/// and return null.</summary>
public sealed class PrintAgentClient
{
    private readonly Func<CancellationToken, Task<Stream>> _connect;
    private readonly TimeSpan _callTimeout;
    /// <summary>The last submission's transport diagnostics, for the stage ledger. Null before
    /// any submission; best-effort observability only — never affects routing or success.</summary>
    public static AgentPrintTiming? LastTiming { get; private set; }
    /// <summary>Why the last best-effort call (<see cref="HealthAsync"/>/<see cref="PrepareAsync"/>)
    /// returned null — <c>"timeout"</c>, <c>"access_denied"</c>, <c>"protocol:&lt;code&gt;"</c>, or
    /// the exception type — so shell-facing diagnostics are not a bare "no-agent". Null while the
    /// last call succeeded.</summary>
    public string? LastError { get; private set; }

    /// <summary>Health probe on the call bound, recording the failure reason for diagnostics.</summary>
    public async Task<AgentHealth?> HealthAsync(CancellationToken ct = default)
    {
        try
        {
            var r = await CallAsync(new AgentRequest { Cmd = AgentCommands.Health }, ct).ConfigureAwait(false);
            // Cleared only on success, so it always describes the most recent call on this
            // instance.
            LastError = null;
            return r.Health;
        }
        catch (Exception e)
        {
            LastError = Describe(e);
            return null;
        }
    }

    /// <summary>Non-printing prepare/refresh; same best-effort shape as <see cref="HealthAsync"/>.</summary>
    public async Task<AgentMessage?> PrepareAsync(bool force = false, CancellationToken ct = default)
    {
        try
        {
            var r = await CallAsync(
                new AgentRequest { Cmd = force ? AgentCommands.Refresh : AgentCommands.Prepare }, ct).ConfigureAwait(false);
            LastError = null;
            return r;
        }
        catch (Exception e)
        {
            LastError = Describe(e);
            return null;
        }
    }

    /// <summary>Stable diagnostic code for why a best-effort agent call failed. Permission
    /// failures stay distinct from timeout or protocol mismatch (no collapsing to a generic
    /// "no-agent").</summary>
    public static string Describe(Exception error) => error switch
    {
        OperationCanceledException or TimeoutException => "timeout",
        UnauthorizedAccessException => "access_denied",
        PrintAgentProtocolException pe => "protocol:" + pe.Message,
        _ => error.GetType().Name,
    };

    /// <summary>Best-effort invalidate RPC — false on any transport failure (never blocks Save on
    /// an agent in an unknown state).</summary>
    public async Task<bool> InvalidateAsync(CancellationToken ct = default)
    {
        try
        {
            var reply = await CallAsync(new AgentRequest { Cmd = AgentCommands.Invalidate }, ct).ConfigureAwait(false);
            // Any reply type other than "ok", including an error reply, reads as false.
            return reply.Type == "ok";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Reads one spooler job through the agent; any transport or reply failure is an
    /// unreadable read, never an exception.</summary>
    public SpoolerJobRead ReadJob(string printer, int jobId)
    {
        try
        {
            var reply = CallAsync(new AgentRequest { Cmd = AgentCommands.JobStatus, Printer = printer, JobId = jobId }).GetAwaiter().GetResult();
            // An unknown reply type or an unparseable read kind becomes Unreadable, carrying the
            // agent's error text when it sent one.
            if (reply.Type != "job" || !Enum.TryParse<SpoolerJobReadKind>(reply.JobReadKind, out var kind))
                return SpoolerJobRead.Unreadable(new PrintFault("print_agent", 0, reply.Error ?? "job_read_invalid", DateTimeOffset.UtcNow));
            // A missing JobStatus reads as 0 and a missing PrinterOffline as false.
            return new SpoolerJobRead(kind, reply.JobStatus.GetValueOrDefault(), reply.Fault, reply.PrinterOffline.GetValueOrDefault());
        }
        catch (Exception e)
        {
            return SpoolerJobRead.Unreadable(new PrintFault("print_agent", 0, "agent_unreachable:" + e.GetType().Name, DateTimeOffset.UtcNow));
        }
    }

    public PrintAgentClient(Func<CancellationToken, Task<Stream>> connect, TimeSpan? callTimeout = null)
    {
        _connect = connect;
        // Default bound of 10 seconds per call; it covers connect, write and read together.
        _callTimeout = callTimeout ?? TimeSpan.FromSeconds(10);
    }

    /// <summary>One request/response RPC. Throws on transport failure or timeout.</summary>
    public async Task<AgentMessage> CallAsync(AgentRequest request, CancellationToken ct = default)
    {
        using var bound = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The one linked source means either the caller's token or the timeout cancels the whole
        // exchange.
        bound.CancelAfter(_callTimeout);
        await using var stream = await _connect(bound.Token).ConfigureAwait(false);
        await PrintAgentProtocol.WriteAsync(stream, request, bound.Token).ConfigureAwait(false);
        // Null means the agent closed before sending any header byte, which is still treated as a
        // failure.
        return await PrintAgentProtocol.ReadAsync<AgentMessage>(stream, bound.Token).ConfigureAwait(false)
            ?? throw new PrintAgentProtocolException("agent_closed");
    }

    /// <summary>Submission is blocking: connect, send, then read events until the terminal
    /// result. <see cref="SpoolerSubmitOutcome.NotStarted"/> is reported when the agent cannot be
    /// reached or explicitly did not start the job; transport loss after a recorded start is
    /// Uncertain.</summary>
    public SpoolerSubmitResult Submit(PrintSubmission submission, Action<int> onJobStarted, CancellationToken ct = default)
    {
        // A payload of the wrong type is refused before any connection, so the agent never sees
        // the request.
        if (submission.Payload is not AgentPayload payload)
            return new SpoolerSubmitResult(SpoolerSubmitOutcome.NotStarted, null, null, "print_agent_payload_invalid");

        var clientSentMs = PrintAgentProtocol.NowMs();
        // Taken before connecting, so the agent's ReceivedMs minus this includes connect and write
        // time as well as pipe latency.
        int? startedJob = null; // set once the `started` job id is durably recorded
        Stream? stream = null;
        try
        {
            try
            {
                using (var connectCt = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Bound the connect itself: with the agent pre-spawned the pipe must accept
                    // in ms — a wedged agent must not hang the Save path before the in-process
                    // fallback.
                    connectCt.CancelAfter(TimeSpan.FromSeconds(3));
                    stream = _connect(connectCt.Token).GetAwaiter().GetResult();
                    PrintAgentProtocol.WriteAsync(stream, new AgentRequest
                    {
                        Cmd = AgentCommands.Submit,
                        Submit = new AgentSubmit
                        {
                            RequestId = submission.RequestId,
                            Printer = submission.Printer,
                            PayloadSha256 = submission.PayloadSha256,
                            JobName = submission.JobName,
                            Kind = submission.Kind.ToString(),
                            Payload = payload.Payload,
                            Photo = payload.Photo,
                            Test = payload.Test,
                            ExpectedDriverSignature = payload.ExpectedDriverSignature,
                            ClientSentMs = clientSentMs,
                        },
                    }, ct).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                // Any failure before the first event is read, cancellation included, counts as not
                // started; no job id can have been recorded yet.
                return new SpoolerSubmitResult(SpoolerSubmitOutcome.NotStarted, null, new PrintFault("print_agent", 0, ex.GetType().Name, DateTimeOffset.UtcNow), "print_agent_unavailable");
            }

            // The loop ends only on a result, an error or a lost stream. Any other message type is
            // skipped and the next frame is read.
            while (true)
            {
                AgentMessage? message;
                // The filter lets caller cancellation escape as an exception while no start is
                // recorded. Once a start is recorded, cancellation becomes a lost stream so the
                // job is reported Uncertain rather than thrown away.
                try
                {
                    message = PrintAgentProtocol.ReadAsync<AgentMessage>(stream, ct).GetAwaiter().GetResult();
                }
                catch (Exception ex) when (ex is not OperationCanceledException || startedJob is not null)
                {
                    message = null;
                }

                if (message is null)
                    return Lost(startedJob);

                // A `started` event carrying another request's id gets no ack and is skipped, so
                // it can never be recorded against this submission.
                if (message.Type == "started" && message.JobId is { } started)
                {
                    if (message.RequestId == submission.RequestId)
                    {
                        // The ledger is written before the claim is acknowledged; if that write
                        // fails the agent is told so through the ack.
                        var ledgerDurable = true;
                        try
                        {
                            onJobStarted(started);
                            // Set only after the ledger write returns. A PrintJobRecordException
                            // leaves it null and sends AckOk=false. Any other exception from the
                            // callback propagates out of Submit.
                            startedJob = started;
                        }
                        catch (PrintJobRecordException) { ledgerDurable = false; }

                        // Bounded ack: the agent is blocked on it; a failed ack leaves the job
                        // Uncertain.
                        try
                        {
                            using var ackCt = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            ackCt.CancelAfter(_callTimeout);
                            PrintAgentProtocol.WriteAsync(stream, new AgentMessage
                            {
                                Type = "startedAck",
                                RequestId = submission.RequestId,
                                JobId = started,
                                AckOk = ledgerDurable,
                            }, ackCt.Token).GetAwaiter().GetResult();
                        }
                        catch
                        {
                            // Falls back to the event's id even when the ledger write failed,
                            // because the agent may already have started that job.
                            return Lost(startedJob ?? started);
                        }
                    }
                    continue;
                }

                if (message.Type == "result" && message.Result is { } result)
                {
                    // Transport diagnostics paired with this job's stage ledger.
                    var agentTiming = result.Timing;
                    // Set only on the result path. Error and lost paths keep the previous value,
                    // and the static is shared by every client instance.
                    LastTiming = new AgentPrintTiming(
                        submission.RequestId, clientSentMs,
                        agentTiming?.ReceivedMs, agentTiming?.JobStartedMs, agentTiming?.CompleteMs,
                        PrintAgentProtocol.NowMs(), result.JobId ?? startedJob);
                    return Map(result, startedJob, onJobStarted);
                }

                // Once a start is recorded, an agent error cannot prove the job never ran, so it
                // maps to Uncertain.
                if (message.Type == "error")
                    return startedJob is { } lost
                        ? Lost(startedJob)
                        : new SpoolerSubmitResult(SpoolerSubmitOutcome.NotStarted, null, null, message.Error ?? "print_agent_error");
            }
        }
        finally
        {
            // Disposed on every exit path, including results returned from inside the loop.
            stream?.Dispose();
        }
    }

    /// <summary>
    /// Uncertain needs a job id to reconcile later; without one, a dropped stream means nothing was
    /// started.
    /// </summary>
    private static SpoolerSubmitResult Lost(int? startedJob) => startedJob is { } job
        ? new SpoolerSubmitResult(SpoolerSubmitOutcome.Uncertain, job, null, "print_agent_lost_after_start")
        : new SpoolerSubmitResult(SpoolerSubmitOutcome.NotStarted, null, null, "print_agent_disconnected");

    /// <summary>
    /// Rejected and conflict are NotStarted only when no start was recorded. After a recorded
    /// start, and for any unknown state or `submitted` without a JobId, the result is Uncertain.
    /// </summary>
    private static SpoolerSubmitResult Map(AgentSubmitResult r, int? startedJob, Action<int> onJobStarted) => r.State switch
    {
        "submitted" when r.JobId is { } id =>
            !OnJobStarted(id, startedJob, onJobStarted)
                ? new SpoolerSubmitResult(SpoolerSubmitOutcome.Uncertain, id, r.Fault, "print_ledger_write_failed")
                : new SpoolerSubmitResult(SpoolerSubmitOutcome.Submitted, id, r.Fault, r.Duplicate ? "duplicate" : "submitted"),
        "rejected" when startedJob is null =>
            new SpoolerSubmitResult(SpoolerSubmitOutcome.NotStarted, null, r.Fault, r.Reason ?? r.State),
        "conflict" when startedJob is null =>
            new SpoolerSubmitResult(SpoolerSubmitOutcome.NotStarted, null, r.Fault, r.Reason ?? r.State),
        _ => new SpoolerSubmitResult(SpoolerSubmitOutcome.Uncertain, r.JobId ?? startedJob, r.Fault, r.Reason ?? "print_outcome_uncertain"),
    };

    /// <summary>Report the submitted job id once, even if the agent's own `started` handoff was
    /// not recorded — the claim may still be the ledger's only reference.</summary>
    /// <returns>True when the ledger write is safe for the caller to rely on (or there was
    /// nothing to write) — false when the durable write failed.</returns>
    private static bool OnJobStarted(int id, int? startedJob, Action<int> onJobStarted)
    {
        // Writing again would record the same job twice; the handoff already did it.
        if (startedJob is not null) return true; // already recorded during the started handoff
        try { onJobStarted(id); return true; }
        catch (PrintJobRecordException) { return false; }
    }
}

/// <summary>The app's <see cref="IPrintSpooler"/> over the agent. Every spooler operation rides
/// the pipe; the agent owns the driver, never the app.</summary>
public sealed class AgentPrintSpooler : IPrintSpooler
{
    private readonly PrintAgentClient _client;
    public AgentPrintSpooler(PrintAgentClient client) => _client = client;

    public SpoolerSubmitResult Submit(PrintSubmission submission, Action<int> onJobStarted, CancellationToken cancellationToken)
        => _client.Submit(submission, onJobStarted, cancellationToken);

    public SpoolerJobRead ReadJob(string printer, int jobId) => _client.ReadJob(printer, jobId);
}
