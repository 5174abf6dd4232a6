/*
 * Tests the Payter payment path over a scripted serial link: bytes are framed and decoded, the
 * client matches replies to requests and wakes on link faults, the journal survives a torn write,
 * and start-up recovery and commit handling end in Fault when the terminal or the journal fails.
 * Replies come back inside each write, so the client sees them before WriteAsync returns.
 */
using CydaTro.Core.Payments;
using CydaTro.Core.Serial;

namespace CydaTro.Tests;

public sealed class PayterFrameTests
{
    /// <summary>The terminal end of the link: answers each booth frame with a reply the test scripts.</summary>
    private sealed class Terminal : ISerialLink
    {
        public string PortName => "tcp:payter";
        public bool IsOpen => true;
        public event Action<ReadOnlyMemory<byte>>? Received;
        public event Action<Exception>? Faulted;
        public List<PayterMessage> Heard { get; } = [];
        /// <summary>
        /// The default script answers nothing, so a request waits until its timeout or a fault.
        /// </summary>
        public Func<PayterMessage, byte[][]> Reply { get; set; } = _ => [];
        private readonly PayterFrameDecoder _decoder = new();

        /// <summary>
        /// Decodes what the booth writes, records each message in Heard, then raises Received for
        /// every scripted chunk of the reply.
        /// </summary>
        public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
        {
            foreach (var m in _decoder.Push(data.Span))
            {
                Heard.Add(m);
                foreach (var chunk in Reply(m)) Received?.Invoke(chunk);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Break raises Faulted the way a dropped connection would, with no reply. Send instead
        /// injects a frame the terminal starts on its own.
        /// </summary>
        public void Break() => Faulted?.Invoke(new IOException("reset"));
        public void Send(byte[] frame) => Received?.Invoke(frame);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class Sink : IPayterPaymentSink
    {
        public Task<bool> PaidAsync(PayterPayment payment, CancellationToken ct) => Task.FromResult(true);
    }

    /// <summary>
    /// Builds frames with the terminal-to-host preamble, the direction the booth's decoder reads.
    /// </summary>
    private static byte[] FromTerminal(byte header, params byte[] payload) => PayterFrame.Encode(header, payload, PayterFrame.ApolloToHost);
    private static readonly byte[] Ok = FromTerminal(0x00, 0x00);
    private static readonly PayterConfig Enabled = new() { Enabled = true, PriceCents = 500 };

    [Fact]
    public async Task Get_status_round_trips_through_framed_bytes_split_across_reads()
    {
        var terminal = new Terminal();
        var reply = FromTerminal(0x26, 1, 1);
        // Two loose bytes come ahead of the frame, then the frame is cut after its third byte. The
        // client still gets one whole answer, so the decoder skips the leading bytes and joins the
        // split reads.
        terminal.Reply = _ => [[0x00, 0x13], reply[..3], reply[3..]];
        await using var client = new PayterPspClient(terminal);

        Assert.Equal((PayterStatus.Enabled, true), await client.GetStatusAsync(TimeSpan.FromSeconds(2), default));
        var sent = Assert.Single(terminal.Heard);
        Assert.Equal((PayterFrame.ToTerminal, (byte)0x26), (sent.Preamble, sent.Header));
    }

    [Fact]
    public async Task Corrupt_frames_are_skipped_and_a_broken_link_wakes_the_waiter()
    {
        var decoder = new PayterFrameDecoder();
        var bad = FromTerminal(0x00, 0x00);
        // Flipping the last byte breaks this frame. The decoder drops it, counts one checksum
        // error and still yields the good frame after it.
        bad[^1] ^= 0xFF;
        var messages = decoder.Push([.. bad, .. FromTerminal(0x00, 0x05)]);
        Assert.Equal((byte)0x05, Assert.Single(messages).Payload[0]);
        Assert.Equal(1, decoder.ChecksumErrors);
        // A reply carrying 0x05, rather than the 0x00 of Ok, is not counted as success.
        Assert.False(PayterPspClient.ResultOk(messages[0]));

        var terminal = new Terminal();
        await using var client = new PayterPspClient(terminal);
        var pending = client.SimpleAsync(0x01, [], TimeSpan.FromSeconds(30), default);
        // The fault must end the wait with null within 5 seconds, long before the 30-second
        // timeout.
        terminal.Break();
        Assert.Null(await pending.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void A_record_marked_after_a_torn_final_line_survives_a_restart()
    {
        using var dir = new TempDir();
        var path = dir.File("payter.jsonl");
        // A half-written last line with no newline: the new record must land on its own line and
        // be found by a fresh journal.
        File.WriteAllText(path, "{\"SessionId\":3,\"Amou");
        Assert.True(new PayterJournal(path).Mark(7, 500, 1, "approved", DateTimeOffset.UtcNow));
        Assert.Equal("approved", new PayterJournal(path).Get(7)?.State);
    }

    [Fact]
    public async Task A_booth_ready_during_start_up_recovery_arms_no_session_over_the_payment_being_committed()
    {
        using var dir = new TempDir();
        var journal = new PayterJournal(dir.File("payter.jsonl"));
        journal.Mark(7, 500, journal.NextReference(), "approved", DateTimeOffset.UtcNow);
        // RunContinuationsAsynchronously keeps the test's continuation off the client's write
        // path, where Reply runs.
        var committing = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var terminal = new Terminal();
        terminal.Reply = m =>
        {
            // The terminal never answers the commit, so recovery retries it until it gives up.
            if (m.Header == 0x35) { committing.TrySetResult(); return []; }
            return m.Header == 0x24 ? [FromTerminal(0x24)] : [Ok];
        };
        await using var payter = new PayterTerminal(new PayterPspClient(terminal), Enabled, journal, new Sink(),
            commitTimeout: TimeSpan.FromMilliseconds(200));

        var init = payter.InitializeAsync(default);
        await committing.Task;
        // Readiness arrives while recovery is still committing payment 7. No 0x12 request may go
        // out, and the terminal must end in Fault with init returning false.
        var state = await payter.ApplyReadinessAsync(true, default);
        Assert.DoesNotContain(terminal.Heard, m => m.Header == 0x12);
        Assert.Equal((false, PayterTerminalState.Fault), (await init, state));
    }

    [Fact]
    public async Task A_commit_that_fails_to_journal_faults_the_terminal_instead_of_leaving_it_committing()
    {
        using var dir = new TempDir();
        var path = dir.File("payter.jsonl");
        var terminal = new Terminal();
        terminal.Reply = m =>
        {
            // The journal can no longer be written once the terminal takes the commit.
            if (m.Header == 0x35) { File.Delete(path); Directory.CreateDirectory(path); }
            return m.Header switch
            {
                0x24 => [FromTerminal(0x24)],
                0x36 => [FromTerminal(0x31, 0, 0, 0, 7)],
                _ => [Ok],
            };
        };
        await using var payter = new PayterTerminal(new PayterPspClient(terminal), Enabled, new PayterJournal(path), new Sink());
        Assert.True(await payter.InitializeAsync(default));
        Assert.Equal(PayterTerminalState.WaitCard, await payter.ApplyReadinessAsync(true, default));

        terminal.Send(FromTerminal(0x34));
        // Polls for up to 250 × 20 ms = 5 s. It also stops early on Enabled, so a wrong outcome
        // fails fast.
        for (int i = 0; i < 250 && payter.State is not (PayterTerminalState.Fault or PayterTerminalState.Enabled); i++)
            await Task.Delay(20);
        Assert.Equal(PayterTerminalState.Fault, payter.State);
        Assert.StartsWith("commit_failed:", payter.LastError);
    }

    [Fact]
    public async Task Start_up_recovery_retries_an_unconfirmed_partial_void_instead_of_committing_it()
    {
        using var dir = new TempDir();
        var journal = new PayterJournal(dir.File("payter.jsonl"));
        // A record with amount 0 left unresolved; recovery must mark it voided and never send the
        // 0x35 commit.
        journal.Mark(9, 0, journal.NextReference(), "unresolved", DateTimeOffset.UtcNow);
        var terminal = new Terminal { Reply = m => m.Header == 0x24 ? [FromTerminal(0x24)] : [Ok] };
        await using var payter = new PayterTerminal(new PayterPspClient(terminal), Enabled, journal, new Sink());

        Assert.True(await payter.InitializeAsync(default));
        Assert.DoesNotContain(terminal.Heard, m => m.Header == 0x35);
        Assert.Equal("voided", journal.Get(9)?.State);
    }
}
