using System.IO.Pipes;
using CydaTro.App;
using CydaTro.App.Printing;
using CydaTro.Core.Printing;
using CydaTro.Core.Printing.Agent;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.PrintAgent;

/// <summary>
/// The per-user, windowless print agent: the app starts it (EnsurePrintAgentProcess), the
/// watchdog through its scheduled task. It owns the printer driver and serves the user's pipe.
/// <c>--smoke &lt;reportPath&gt; [--spool &lt;dir&gt;]</c> runs the smoke test against the running agent.
/// </summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var pipeName = PrintAgentProtocol.PipeName(PrintAgentPipe.CurrentUser().Value);
        if (args is ["--smoke", var reportPath, .. var rest])
            return await SmokeClient.Run(pipeName, reportPath, rest is ["--spool", var spool, ..] ? spool : null).ConfigureAwait(false);

        // One agent per user: the pipe name carries the user's SID digest.
        using var single = new Mutex(true, @"Local\" + pipeName, out var first);
        if (!first) return 0;

        WindowsPhotoPrinter.DriverCutApplier = PrintTicketCut.Apply;
        var facts = new PreparedPrinterFactsStore(new WindowsPrinterFactsSource(name => PrintTicketCut.Discover(name)));
        var server = new PrintAgentServer(new PrintAgentServerOptions
        {
            Version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0",
            Facts = facts,
            // The agent's own ledger, apart from the app's print-requests.json.
            Ledger = new PrintRequestLedger(Path.Combine(AppPaths.DataDirectory, "print-agent-requests.json")),
            Spooler = new WindowsPrintSpooler(new WindowsPhotoPrinter()),
            Paths = new AgentSpoolPaths(AppPaths.PrintSpoolDirectory),
            PayloadFactory = PrintAgentPayloads.FromAgent,
            Log = Log,
        });
        _ = facts.RefreshInBackground();

        while (true)
        {
            var pipe = PrintAgentPipe.CreateServer(pipeName);
            try { await pipe.WaitForConnectionAsync().ConfigureAwait(false); }
            catch (IOException) { await pipe.DisposeAsync().ConfigureAwait(false); continue; }
            // Each connection is served on its own, so health and prepare answer during a print.
            _ = ServeAsync(server, pipe);
        }
    }

    /// <summary>Appends to the agent's log beside the app's; a failed write never stops a print.</summary>
    private static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.LogsDirectory);
            File.AppendAllText(Path.Combine(AppPaths.LogsDirectory, "print-agent.log"), $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private static async Task ServeAsync(PrintAgentServer server, NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            try { await server.HandleConnectionAsync(pipe, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
        }
    }
}
