/*
 * Tests for remote commands. RemoteCommandProcessor fetches commands from the server, keeps them
 * in a local queue and ledger, checks each one's server status, expiry, class and the booth's
 * activity, runs or defers it, and acknowledges the result. A single in-memory Booth object plays
 * the transport, queue, executor and clock, so each test can script server replies and failing
 * acks and then inspect what ran and what was acked. Processors built over the same ledger file
 * act like a booth restart, which the restart test uses to show that an ack is sent only after a
 * newer process is seen.
 */
using System.Text.Json;
using CydaTro.Core.Runtime;

namespace CydaTro.Tests;

public sealed class RemoteCommandTests
{
    /// <summary>The server's command list, the booth's queue and executor, and the clock, in memory.</summary>
    private sealed class Booth : IRemoteCommandTransport, IRemoteCommandQueue, IRemoteCommandExecutor, IRuntimeClock
    {
        /// <summary>
        /// Commands the server still lists; an ack removes the matching command, so later fetches
        /// no longer return it.
        /// </summary>
        public List<RemoteCommandEnvelope> Server { get; } = [];
        /// <summary>
        /// Server-side status per command id, as the processor asks for it before running a
        /// command.
        /// </summary>
        public Dictionary<string, string> Statuses { get; } = [];
        public List<RemoteAck> Acks { get; } = [];
        public List<string> Executed { get; } = [];
        public Dictionary<string, RemoteCommandEnvelope> Queue { get; } = [];
        /// <summary>
        /// While set, every ack throws before anything is recorded, like a lost connection.
        /// </summary>
        public bool AckFails { get; set; }
        public int Restarts { get; private set; }

        /// <summary>
        /// Returns a copy, so acks that remove commands during a cycle do not change a list already
        /// fetched.
        /// </summary>
        public Task<IReadOnlyList<RemoteCommandEnvelope>> FetchAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<RemoteCommandEnvelope>>(Server.ToList());
        /// <summary>
        /// Answers only for the ids asked about.
        /// </summary>
        public Task<IReadOnlyDictionary<string, string>> GetServerStatusesAsync(IReadOnlyList<string> ids, CancellationToken ct) =>
            Task.FromResult<IReadOnlyDictionary<string, string>>(Statuses.Where(s => ids.Contains(s.Key)).ToDictionary());
        public Task AckAsync(RemoteAck ack, CancellationToken ct)
        {
            if (AckFails) throw new HttpRequestException("offline");
            Acks.Add(ack);
            Server.RemoveAll(c => c.CommandId == ack.CommandId);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Keyed by command id, so saving a command twice keeps one entry.
        /// </summary>
        public Task SaveAsync(RemoteCommandEnvelope c, CancellationToken ct) { Queue[c.CommandId] = c; return Task.CompletedTask; }
        public Task<IReadOnlyList<RemoteCommandEnvelope>> LoadPendingAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<RemoteCommandEnvelope>>(Queue.Values.ToList());
        public Task RemoveAsync(string id, CancellationToken ct) { Queue.Remove(id); return Task.CompletedTask; }
        /// <summary>The booth's own classes for these types (BoothWindow.Classify).</summary>
        public RemoteCommandClass Classify(string type) => type switch
        {
            "camera_recheck" => RemoteCommandClass.Immediate, "print_test" => RemoteCommandClass.WhenIdle,
            "app_restart" or "app_force_restart" => RemoteCommandClass.AppRestart, _ => RemoteCommandClass.Unsupported,
        };
        public Task<RemoteCommandOutcome> ExecuteAsync(RemoteCommandEnvelope c, CancellationToken ct)
        {
            Executed.Add(c.CommandId);
            return Task.FromResult(RemoteCommandOutcome.Done(new Dictionary<string, object?> { ["ran"] = c.Type }));
        }
        /// <summary>
        /// No test sends an OS-level command, so reaching this fails the test.
        /// </summary>
        public void ScheduleOs(RemoteCommandClass kind) => throw new NotSupportedException();
        /// <summary>
        /// Only counts calls; the process keeps running, and a restart is shown later by moving
        /// ProcessStartedUtc.
        /// </summary>
        public void RestartApp() => Restarts++;
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;
        public DateTimeOffset ProcessStartedUtc { get; set; } = DateTimeOffset.UtcNow.AddHours(-1);
        public DateTimeOffset OsBootedUtc => DateTimeOffset.UtcNow.AddDays(-1);

        /// <summary>
        /// Each command is created a minute before the clock's now and expires after ttl, one hour
        /// by default. A negative ttl gives a command that has already expired.
        /// </summary>
        public void Send(string id, string type, string status = "created", TimeSpan? ttl = null)
        {
            Server.Add(new RemoteCommandEnvelope(id, type, new Dictionary<string, JsonElement>(), UtcNow.AddMinutes(-1), UtcNow + (ttl ?? TimeSpan.FromHours(1))));
            Statuses[id] = status;
        }
    }

    private static readonly BoothActivitySnapshot Idle = new(0, 0, 0, [], false, false, "idle", null, null);
    /// <summary>
    /// Same as Idle except for one pending print, which a WhenIdle command has to wait for.
    /// </summary>
    private static readonly BoothActivitySnapshot Printing = Idle with { PendingPrint = 1 };

    /// <summary>
    /// The ledger file is named here, so every processor built over the same dir shares what
    /// earlier cycles recorded.
    /// </summary>
    private static RemoteCommandProcessor Processor(Booth b, TempDir dir, BoothActivitySnapshot activity) =>
        new(b, b, b, new RemoteCommandLedger(dir.File("commands.json"), b.UtcNow), b, () => activity);

    [Fact]
    public async Task A_fetched_command_runs_once_and_is_acked_done()
    {
        using var dir = new TempDir();
        var booth = new Booth();
        booth.Send("c1", "camera_recheck");
        var processor = Processor(booth, dir, Idle);

        // The second cycle finds nothing new and does not run c1 again.
        Assert.Equal(RemoteCycleResult.Processed, await processor.RunOnceAsync(default));
        await processor.RunOnceAsync(default);

        Assert.Equal(["c1"], booth.Executed);
        var ack = Assert.Single(booth.Acks);
        // The executor's result is passed through into the ack.
        Assert.Equal(("done", "camera_recheck"), (ack.Status, ack.Result!["ran"]?.ToString()));
        Assert.Empty(booth.Queue);
    }

    [Fact]
    public async Task Withdrawn_expired_unsupported_and_busy_commands_do_not_run()
    {
        using var dir = new TempDir();
        var booth = new Booth();
        booth.Send("w", "camera_recheck", status: "cancelled");
        // A ttl of minus half a minute means the command had already expired when it arrived.
        booth.Send("x", "camera_recheck", ttl: TimeSpan.FromMinutes(-0.5));
        booth.Send("u", "screenshot");
        booth.Send("p", "print_test");
        // Printing is pending, so the print_test command is deferred, while the others are settled
        // without running.
        var processor = Processor(booth, dir, Printing);

        await processor.RunOnceAsync(default);

        Assert.Empty(booth.Executed);
        var acks = booth.Acks.ToDictionary(a => a.CommandId, a => (a.Status, a.Error));
        // A server status of "cancelled" is reported as withdrawn, with that status kept in the
        // error.
        Assert.Equal(("failed", "withdrawn_by_server:cancelled"), acks["w"]);
        Assert.Equal(("expired", "command_expired"), acks["x"]);
        Assert.Equal(("failed", "unsupported:screenshot"), acks["u"]);
        // The deferral names the command type and what it waits for, and the command stays queued
        // for a later cycle.
        Assert.Equal("print_test:print", processor.LastDeferral);
        Assert.True(booth.Queue.ContainsKey("p"));
    }

    [Fact]
    public async Task A_lost_ack_is_resent_without_running_the_command_again()
    {
        using var dir = new TempDir();
        // The first ack fails, so the command has run but its ack is still owed.
        var booth = new Booth { AckFails = true };
        booth.Send("c1", "camera_recheck");
        var processor = Processor(booth, dir, Idle);

        await processor.RunOnceAsync(default);
        booth.AckFails = false;
        // The second cycle only resends the owed ack; the executor list proves the command ran
        // once.
        await processor.RunOnceAsync(default);

        Assert.Equal(["c1"], booth.Executed);
        Assert.Equal("done", Assert.Single(booth.Acks).Status);
    }

    [Fact]
    public async Task An_app_restart_is_acked_only_once_a_newer_process_proves_it()
    {
        using var dir = new TempDir();
        var booth = new Booth();
        booth.Send("r", "app_force_restart");
        // A forced restart runs even while printing, and nothing is acked before a new process
        // exists.
        await Processor(booth, dir, Printing).RunOnceAsync(default);
        Assert.Equal((1, 0), (booth.Restarts, booth.Acks.Count));

        // Moving the process start after the restart request is the proof that a newer process is
        // running.
        booth.ProcessStartedUtc = booth.UtcNow = DateTimeOffset.UtcNow.AddSeconds(5);
        // A new processor over the same ledger sees the newer process and acks the restart as
        // done.
        await Processor(booth, dir, Idle).RunOnceAsync(default);

        var ack = Assert.Single(booth.Acks);
        Assert.Equal(("done", "app_process_restarted"), (ack.Status, ack.Result!["observed"]?.ToString()));
    }
}
