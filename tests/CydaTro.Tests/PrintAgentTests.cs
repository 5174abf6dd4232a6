/*
 * Tests for the print agent: an in-process server handles a named pipe, one connection per
 * request, in front of a fake spooler. The app's PrintSubmissionCoordinator reaches that spooler
 * through PrintAgentClient. Both sides keep their own request ledger, so the tests can show that a
 * repeated request id is answered from a ledger and not printed again, even when only the agent's
 * ledger remains. Further tests send jobs straight through the client to check the agent's
 * refusals of a foreign image path, a changed hash, a changed printer signature and an unprepared
 * printer.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using CydaTro.Core.Printing;
using CydaTro.Core.Printing.Agent;

namespace CydaTro.Tests;

public sealed class PrintAgentTests
{
    private const string Printer = "DNP DS620";
    /// <summary>
    /// The signature the agent expects for the printer, built from its name, driver, port and media
    /// list; a job carrying any other signature is refused as printer_changed.
    /// </summary>
    private static readonly string Signature = AgentPrinterFacts.Signature(Printer, "DS620 Driver", "USB001", ["4x6"]);

    /// <summary>The Windows spooler and printer discovery the agent host would hand in.</summary>
    private sealed class Spooler : IPrintSpooler, IPrinterFactsSource
    {
        /// <summary>
        /// Job ids are 41 plus the number of jobs so far, so the first submission gets 42. Refused
        /// jobs never reach Submit, so they take no id.
        /// </summary>
        public List<PrintSubmission> Jobs { get; } = [];
        public PrinterFactsSnapshot Discover() => new([new AgentPrinterFacts { Name = Printer, DriverSignature = Signature }], true);
        public SpoolerSubmitResult Submit(PrintSubmission submission, Action<int> onJobStarted, CancellationToken ct)
        {
            Jobs.Add(submission);
            onJobStarted(41 + Jobs.Count);
            return new(SpoolerSubmitOutcome.Submitted, 41 + Jobs.Count, null, "submitted");
        }
        /// <summary>
        /// No test reads a job back; a call here would fail the test.
        /// </summary>
        public SpoolerJobRead ReadJob(string printer, int jobId) => throw new NotSupportedException();
    }

    /// <summary>The agent serving its named pipe, one connection per request, and the app's coordinator over it.</summary>
    private sealed class Agent : IAsyncDisposable
    {
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _serving;
        public Spooler Spooler { get; } = new();
        public PrintRequestLedger AppLedger { get; }
        public PrintAgentClient Client { get; }
        public PrintSubmissionCoordinator App { get; }

        public Agent(TempDir dir)
        {
            // Each Agent gets a fresh, unique pipe name, so agents in different tests never share
            // a server.
            var name = PrintAgentProtocol.PipeName("S-1-5-21-" + Guid.NewGuid());
            // Facts are refreshed before the server starts, so the test printer is already
            // prepared; a printer missing from discovery, such as "Ghost", is not_prepared.
            var facts = new PreparedPrinterFactsStore(Spooler);
            facts.RefreshNow();
            var server = new PrintAgentServer(new PrintAgentServerOptions
            {
                Version = "test", Facts = facts, Ledger = new PrintRequestLedger(dir.File("agent-ledger.json")), Spooler = Spooler,
                Paths = new AgentSpoolPaths(dir.File("spool")), PayloadFactory = s => s,
            });
            // Each pass creates a new server instance, waits for one client, and hands it to its
            // own task, so the next client can connect while one is being served. Cancelling the
            // wait disposes the unused pipe and ends the loop.
            _serving = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    try { await pipe.WaitForConnectionAsync(_stop.Token); }
                    catch (OperationCanceledException) { await pipe.DisposeAsync(); return; }
                    // An IOException from a client that goes away mid-exchange is dropped, so it
                    // cannot fault the task.
                    _ = Task.Run(async () => { await using (pipe) try { await server.HandleConnectionAsync(pipe, _stop.Token); } catch (IOException) { } });
                }
            });
            // The client opens a new connection for every call, matching the server's one
            // connection per request.
            Client = new PrintAgentClient(async ct =>
            {
                var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(ct);
                return pipe;
            });
            AppLedger = new PrintRequestLedger(dir.File("app-ledger.json"));
            // App submissions go through the pipe client, so the app ledger and the agent ledger
            // both record each job.
            App = new PrintSubmissionCoordinator(AppLedger, new AgentPrintSpooler(Client));
        }

        /// <summary>
        /// Cancelling stops the accept loop, and awaiting it ensures the server has stopped before
        /// the temp directory is removed.
        /// </summary>
        public async ValueTask DisposeAsync() { _stop.Cancel(); await _serving; }
    }

    /// <summary>
    /// Writes the test JPEG into the spool directory under the request id. Its real path, hash and
    /// signature make a valid job unless an override replaces one of them.
    /// </summary>
    private static PrintSubmission Photo(TempDir dir, string requestId, string? sha = null, string? path = null, string? signature = null)
    {
        Directory.CreateDirectory(dir.File("spool"));
        var image = dir.File("spool/" + requestId + ".jpg");
        File.WriteAllBytes(image, NativeSessionTests.Jpeg);
        var job = new AgentPhotoJob { ImagePath = path ?? image, ImageSha256 = sha ?? Convert.ToHexString(SHA256.HashData(NativeSessionTests.Jpeg)), Settings = new() };
        return new PrintSubmission(requestId, Printer, PrintPayloadHash.Of(NativeSessionTests.Jpeg), "CydaTro " + requestId, PrintKind.Photo,
            new AgentPayload("photo", job, null, signature ?? Signature));
    }

    [Fact]
    public async Task A_guest_print_crosses_the_pipe_once_and_both_ledgers_hold_its_job()
    {
        using var dir = new TempDir();
        await using var agent = new Agent(dir);
        Assert.True((await agent.Client.HealthAsync())!.Ready);

        // Submit is synchronous and reaches the pipe, so it runs on a worker thread.
        var report = await Task.Run(() => agent.App.Submit(Photo(dir, "print-0001"), default));
        Assert.Equal(("submitted", 42), (report.State, report.JobId));
        Assert.Equal(42, agent.AppLedger.Claim("print-0001", Printer).Entry!.JobId);
        // After a successful submit the spooled image file no longer exists.
        Assert.False(File.Exists(dir.File("spool/print-0001.jpg")));

        // The same request id is answered from the app ledger as a duplicate with job 42, and the
        // spooler still holds a single job.
        var again = await Task.Run(() => agent.App.Submit(Photo(dir, "print-0001"), default));
        Assert.Equal((true, 42), (again.Duplicate, again.JobId));
        Assert.Single(agent.Spooler.Jobs);
    }

    [Fact]
    public async Task The_agent_refuses_foreign_changed_or_unprepared_jobs_and_never_prints_a_request_twice()
    {
        using var dir = new TempDir();
        await using var agent = new Agent(dir);
        // Bypasses the app coordinator and its ledger, so only the agent's checks and ledger
        // apply.
        SpoolerSubmitResult Direct(PrintSubmission s) => agent.Client.Submit(s, _ => { });

        Assert.Equal("image_path_not_allowed", (await Task.Run(() => Direct(Photo(dir, "print-0002", path: "/etc/passwd")))).Message);
        // Sixty zeros stand in for a hash that cannot match the image.
        Assert.Equal("image_hash_mismatch", (await Task.Run(() => Direct(Photo(dir, "print-0003", sha: new string('0', 64))))).Message);
        Assert.Equal("printer_changed", (await Task.Run(() => Direct(Photo(dir, "print-0004", signature: "old-driver")))).Message);
        Assert.Equal("not_prepared", (await Task.Run(() => Direct(Photo(dir, "print-0005") with { Printer = "Ghost" }))).Message);

        // The app lost its ledger, but the agent's own ledger still answers with the first job.
        Assert.Equal(SpoolerSubmitOutcome.Submitted, (await Task.Run(() => Direct(Photo(dir, "print-0006")))).Outcome);
        // Without an app ledger the agent's own ledger answers the replay with the first job id
        // and does not print again.
        var replay = await Task.Run(() => Direct(Photo(dir, "print-0006")));
        Assert.Equal(("duplicate", 42), (replay.Message, replay.JobId));
        Assert.Single(agent.Spooler.Jobs);
        // Same request id with a different payload hash is a conflict, not a duplicate.
        var other = Photo(dir, "print-0006") with { PayloadSha256 = PrintPayloadHash.Of("another image") };
        Assert.Equal("print_request_conflict", (await Task.Run(() => Direct(other))).Message);
    }
}
