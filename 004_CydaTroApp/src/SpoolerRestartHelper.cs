/*
 * Runs as a separate helper process started with "--spooler-restart" plus a ticket id, a pipe name
 * and the kiosk process id. It validates the pipe name and the parent process, checking that the
 * parent runs this same executable and is the pipe's server. It then redeems the ticket over the
 * pipe with one JSON line each way and passes the reply, as SpoolerRestartFacts, to
 * PrintSpoolerMaintenance.RestartAsync. The result goes to a shared file, and successes are also
 * copied to a sidecar that LastRestart reads on later runs.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using CydaTro.Core.Printing;
using CydaTro.Infrastructure.Printing;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

/// <summary>Entry point and pipe contract for the scoped elevated helper.</summary>
internal static class SpoolerRestartHelper
{
    public static bool IsHelperInvocation(string[] args) =>
        args.Length == 4 && args[0] == "--spooler-restart";

    public static int Run(string[] args)
    {
        SpoolerRestartResult result;
        // Execute is awaited synchronously here. Any exception becomes a Failed result named after
        // the exception type, with both spooler states Unknown.
        try { result = Execute(args[1], args[2], args[3]).GetAwaiter().GetResult(); }
        catch (Exception exception)
        {
            result = new SpoolerRestartResult(
                SpoolerRestartStatus.Failed, "exception_" + exception.GetType().Name,
                SpoolerState.Unknown, SpoolerState.Unknown);
        }
        // Errors while writing the result are swallowed. The exit code still reflects the status:
        // 0 only on success.
        try
        {
            AppPaths.EnsureSharedCreated();
            File.WriteAllText(AppPaths.SpoolerRestartResultPath,
                JsonSerializer.Serialize(result));
            // A success is also kept beside it, so a later blocked or failed result cannot
            // hide it from LastRestart.
            if (result.Status == SpoolerRestartStatus.Succeeded)
                File.WriteAllText(SucceededPath, JsonSerializer.Serialize(result));
        }
        catch { }
        return result.Status == SpoolerRestartStatus.Succeeded ? 0 : 1;
    }

    private static SpoolerRestartResult Blocked(string reason) =>
        new(SpoolerRestartStatus.Blocked, reason, SpoolerState.Unknown,
            SpoolerState.Unknown);

    private static async Task<SpoolerRestartResult> Execute(
        string ticketId, string pipeName, string kioskPidText)
    {
        // Only "CydaTro.SPL." followed by exactly 16 lowercase hex digits passes. Anything else is
        // refused before any connection is made.
        if (!Regex.IsMatch(pipeName, "^CydaTro\\.SPL\\.[0-9a-f]{16}$"))
            return Blocked("invalid_pipe");
        if (!int.TryParse(kioskPidText, out var kioskPid) || kioskPid <= 0)
            return Blocked("invalid_parent");
        // Elevation is only recorded as a fact here. Whether to proceed is decided inside
        // RestartAsync.
        bool elevated;
        using (var identity = WindowsIdentity.GetCurrent())
            elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        TicketReply? reply;
        try
        {
            // The parent's main module path must equal this process's path, ignoring case. Any
            // lookup error, such as an exited process, gives invalid_parent.
            using var parent = Process.GetProcessById(kioskPid);
            if (!string.Equals(parent.MainModule?.FileName, Environment.ProcessPath,
                    StringComparison.OrdinalIgnoreCase))
                return Blocked("invalid_parent");
        }
        catch { return Blocked("invalid_parent"); }
        using (var client = new System.IO.Pipes.NamedPipeClientStream(
            ".", pipeName, System.IO.Pipes.PipeDirection.InOut,
            System.IO.Pipes.PipeOptions.None))
        {
            // Connect throws after 5 seconds without a server, and Run reports that as a Failed
            // result.
            client.Connect(5_000);
            if (!PipeNative.GetNamedPipeServerProcessId(
                    client.SafePipeHandle.DangerousGetHandle(), out var serverPid)
                || serverPid != kioskPid)
                return Blocked("invalid_parent");
            using var writer = new StreamWriter(client) { AutoFlush = true };
            using var reader = new StreamReader(client);
            writer.WriteLine(JsonSerializer.Serialize(
                new TicketRequest(ticketId, "spooler-restart")));
            // A closed pipe or a reply over 4096 characters is refused. Otherwise the one line is
            // parsed as the reply.
            var line = reader.ReadLine();
            if (line is null || line.Length > 4096)
                return Blocked("unauthorized");
            reply = JsonSerializer.Deserialize<TicketReply>(line);
        }
        // Missing reply fields default to an active session and one pending item each, so an
        // absent answer counts as busy.
        var facts = new SpoolerRestartFacts
        {
            Elevated = elevated,
            TicketRedeemed = reply is { Ok: true },
            SessionActive = reply?.SessionActive ?? true,
            PendingCapture = reply?.PendingCapture ?? 1,
            PendingPrint = reply?.PendingPrint ?? 1,
            PendingPayment = reply?.PendingPayment ?? 1,
            LastRestartAt = LastRestart(),
            Now = DateTimeOffset.UtcNow,
        };
        return await PrintSpoolerMaintenance.RestartAsync(
            new WindowsSpoolerServiceControl(), facts, CancellationToken.None);
    }

    private static string SucceededPath => AppPaths.SpoolerRestartResultPath + ".succeeded";

    /// <summary>
    /// Prefers the success sidecar and falls back to the main result file. It returns the file's
    /// write time only if the stored status is Succeeded. Any read or parse error gives null.
    /// </summary>
    private static DateTimeOffset? LastRestart()
    {
        try
        {
            var file = new FileInfo(SucceededPath);
            // Until a success record exists, the result file holds the last success, if any.
            if (!file.Exists) file = new FileInfo(AppPaths.SpoolerRestartResultPath);
            if (!file.Exists) return null;
            var result = JsonSerializer.Deserialize<SpoolerRestartResult>(
                File.ReadAllText(file.FullName));
            return result?.Status == SpoolerRestartStatus.Succeeded
                ? new DateTimeOffset(file.LastWriteTimeUtc) : null;
        }
        catch { return null; }
    }
}
