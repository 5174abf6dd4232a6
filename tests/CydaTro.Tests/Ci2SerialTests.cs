/*
 * Drives the CASH-Interface2 controller over a fake serial link. Board answers commands, and tests
 * can make it push lines or raise a port fault. Till records the first credit the controller
 * grants. Connect wires a controller to a new Board, a Till and a JSON-lines ledger file in the
 * test folder. StartAsync reads and checks the board's settings and configures it.
 * ApplyReadinessAsync then opens or blocks collection through CASH_TOTALBLOCKING. Coins that
 * arrive while blocked, or that disagree with their channel's value, are logged in the ledger with
 * an ambiguity tag and never credited.
 */
using System.Text;
using System.Text.Json;
using CydaTro.Core.Payments;
using CydaTro.Core.Serial;

namespace CydaTro.Tests;

public sealed class Ci2SerialTests
{
    /// <summary>The CASH-Interface2 board at the far end of a loopback serial link.</summary>
    private sealed class Board : ISerialLink
    {
        /// <summary>
        /// A random suffix gives each Board its own port name.
        /// </summary>
        public string PortName { get; } = "COM-" + Guid.NewGuid().ToString("n")[..8];
        public bool IsOpen => true;
        public event Action<ReadOnlyMemory<byte>>? Received;
        public event Action<Exception>? Faulted;
        /// <summary>
        /// These are the values the board reports. COIN2 = 200 matches the shared Config. Writes
        /// update this map, so tests can check what the controller set.
        /// </summary>
        public Dictionary<string, int> Values { get; } = new() { ["COIN1"] = 50, ["COIN2"] = 200, ["CASH_SEND_CHANNEL"] = 0, ["CASH_WATCHDOG"] = 0, ["BILL15"] = 5000 };
        /// <summary>
        /// When true, every NAME VALUE write is answered with ERROR and left unapplied.
        /// </summary>
        public bool Refuse { get; set; }

        /// <summary>
        /// Lines are delivered synchronously on the caller's thread, ending in CR LF, as if they
        /// had been read from the port.
        /// </summary>
        public void Send(string line) => Received?.Invoke(Encoding.ASCII.GetBytes(line + "\r\n"));
        public void Unplug() => Faulted?.Invoke(new IOException("port gone"));

        public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
        {
            var command = Encoding.ASCII.GetString(data.Span).TrimEnd('\r');
            // The settings dump starts with a version banner. Ordering by the bool test puts
            // BILL15 after all other keys.
            if (command == "CASH_READSETTINGS")
            {
                Send("CASH-Interface2 v1.4 (c)");
                foreach (var (k, v) in Values.OrderBy(kv => kv.Key == "BILL15")) Send($"{k}={v}");
            }
            else if (command.Split(' ') is [var name, var value] && !Refuse) { Values[name] = int.Parse(value); Send($"{name}={value}"); }
            else if (command != "CASH_WATCHDOG_RESET") Send(Refuse ? "ERROR" : "UNKNOWN_COMMAND=" + command);
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class Till : ICashCreditSink
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's await from resuming inline inside
        /// GrantAsync, on the thread that delivered the coin line.
        /// </summary>
        public TaskCompletionSource<CashInputEvent> Granted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task<bool> GrantAsync(CashInputEvent e, CancellationToken ct) { Granted.TrySetResult(e); return Task.FromResult(true); }
    }

    /// <summary>
    /// The expected COIN2 value matches Board's default, so the settings check passes. One cent per
    /// unit makes IN=200 worth 200 cents.
    /// </summary>
    private static readonly Ci2Config Config = new()
    { Enabled = true, OperatorActivated = true, CentsPerUnit = 1, ExpectedValues = new Dictionary<string, int> { ["COIN2"] = 200 } };

    private static (Ci2Controller, Board, Till, CashInputLedger) Connect(TempDir dir, Ci2Config? config = null)
    {
        var board = new Board();
        var till = new Till();
        var ledger = new CashInputLedger(dir.File("ci2.jsonl"));
        return (new Ci2Controller(new Ci2Client(board), config ?? Config, ledger, till), board, till, ledger);
    }

    [Fact]
    public async Task A_verified_board_opens_collection_and_a_coin_becomes_credit()
    {
        using var dir = new TempDir();
        var (controller, board, till, _) = Connect(dir);
        await using var _ = controller;

        Assert.True(await controller.StartAsync(default));
        // Starting turned on channel reporting and the watchdog on the board. The firmware v1.4
        // comes from the banner line.
        Assert.Equal((1, 1, "v1.4"), (board.Values["CASH_SEND_CHANNEL"], board.Values["CASH_WATCHDOG"], controller.Settings!.Firmware));
        Assert.Equal(Ci2State.Accepting, await controller.ApplyReadinessAsync(boothReady: true, default));
        Assert.Equal(0, board.Values["CASH_TOTALBLOCKING"]);

        // The board reports 200 units on channel 2, which at one cent per unit is granted as 200
        // cents. The five-second wait fails the test instead of hanging if no credit arrives.
        board.Send("IN=200,2");
        var credit = await till.Granted.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((200L, 2), (credit.AmountCents, credit.Channel));

        Assert.Equal(Ci2State.Blocked, await controller.ApplyReadinessAsync(boothReady: false, default));
        Assert.Equal(1, board.Values["CASH_TOTALBLOCKING"]);
    }

    [Fact]
    public async Task Refused_commands_wrong_settings_blocked_or_mismatched_coins_and_unplugging_fault_safely()
    {
        using var dir = new TempDir();
        var (refused, board, _, _) = Connect(dir);
        board.Refuse = true;
        // With every write refused, blocking is never acknowledged, so start fails and the
        // controller goes to Fault.
        Assert.False(await refused.StartAsync(default));
        Assert.Equal((Ci2State.Fault, "block_not_acknowledged"), (refused.State, refused.LastError));
        await refused.DisposeAsync();

        // Expecting COIN2 = 100 against the board's 200 fails start, and the error names the key.
        var (mismatch, _, _, _) = Connect(dir, Config with { ExpectedValues = new Dictionary<string, int> { ["COIN2"] = 100 } });
        Assert.False(await mismatch.StartAsync(default));
        Assert.Equal("settings_mismatch:COIN2", mismatch.LastError);
        await mismatch.DisposeAsync();

        var (controller, live, till, ledger) = Connect(dir);
        await controller.StartAsync(default);
        // This coin arrives before readiness, so it is logged as received_while_blocked. After
        // accepting, 999 on channel 2, whose value is 200, is logged as channel_value_mismatch.
        // Neither coin reaches the till.
        live.Send("IN=200,2");
        await controller.ApplyReadinessAsync(true, default);
        live.Send("IN=999,2");
        Assert.Equal(["received_while_blocked", "channel_value_mismatch"], ledger.All.Select(e => e.Ambiguity));
        Assert.False(till.Granted.Task.IsCompleted);

        // A port fault moves the controller to Fault at once, with serial_disconnected as the
        // error.
        live.Unplug();
        Assert.Equal((Ci2State.Fault, "serial_disconnected"), (controller.State, controller.LastError));
        // A signed amount with no channel is not parsed as a coin.
        Assert.False(Ci2Client.TryParseIn("IN=+5", out _, out _));
        await controller.DisposeAsync();
    }

    [Fact]
    public void A_config_with_amounts_written_as_text_parses_to_a_disabled_config_instead_of_throwing()
    {
        using var doc = JsonDocument.Parse("""{"enabled":true,"port":"COM3","cents_per_unit":"1","expected_values":{"COIN1":50,"COIN2":"200"},"price_cents":"500"}""");
        var config = Ci2ConfigParser.Parse(doc.RootElement);
        // Even though enabled was true, the config comes out disabled, with price 0 and 1 cent per
        // unit. Only the numeric COIN1 entry of expected_values remains; the text-valued COIN2 is
        // dropped.
        Assert.Equal((false, 1, 0), (config.Enabled, config.CentsPerUnit, config.PriceCents));
        Assert.Equal(["COIN1"], config.ExpectedValues.Keys);
    }
}
