/*
 * Runs two named-pipe maintenance exchanges for the booth window and sends device-signed config
 * patches to the cloud. The gate handler reads one enter line within five seconds and validates
 * it. It then takes a lock lease on the UI thread and replies with that lease and TTL. It holds
 * the lock until a release line, the TTL, cancellation or a closed pipe, then unlocks on the UI
 * thread. The ticket handler redeems a one-shot ticket against the connecting client's process id
 * and replies with booth activity counts and whether the action is allowed.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using CydaTro.Core.Runtime;
using CydaTro.Core.Tools;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>
    /// Each call opens and initializes a new LocalDatabase and builds a new HttpClient with a
    /// ten-second timeout, so nothing is reused between patches; the identity service and the
    /// request signer both read the same device private key path.
    /// </summary>
    private static async Task<CydaTroConfigPatchApiClient.Result> SendConfigPatchAsync(
        string baseVersion,
        string changeId,
        IReadOnlyDictionary<string, object> changes)
    {
        var database = new LocalDatabase();
        await database.InitializeAsync();
        DeviceIdentityService identityService = new DeviceIdentityService(database, AppPaths.DevicePrivateKeyPath);
        DeviceCredentialService credentialService = new DeviceCredentialService(database, identityService);
        using HttpClient httpClient = new HttpClient
        {
            BaseAddress = CloudApiBase.Resolve(),
            Timeout = TimeSpan.FromSeconds(10.0)
        };
        CydaTroConfigPatchApiClient cydaTroConfigPatchApiClient = new CydaTroConfigPatchApiClient(httpClient, credentialService, new DeviceRequestSigner(AppPaths.DevicePrivateKeyPath));
        return await cydaTroConfigPatchApiClient.SendAsync(baseVersion, changeId, changes);
    }

    private async Task HandleRemoteMaintenanceGateAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        using var reader = new StreamReader(server, leaveOpen: true);
        await using var writer = new StreamWriter(server, leaveOpen: true) { AutoFlush = true };
        // The linked token ends the read either on outer cancellation or when no enter line
        // arrives within five seconds.
        using var enterTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        enterTimeout.CancelAfter(TimeSpan.FromSeconds(5.0));
        var enterLine = await reader.ReadLineAsync(enterTimeout.Token);
        // A refused enter gets a reply with the refusal text, no lease and a TTL of zero, and the
        // booth is never locked.
        if (!RemoteMaintenanceGate.TryValidateEnter(enterLine, out RemoteMaintenanceGate.Request request, out TimeSpan ttl, out string refusal))
        {
            await writer.WriteLineAsync(RemoteMaintenanceGate.Serialize(new RemoteMaintenanceGate.Reply(false, refusal, null, 0)));
            return;
        }

        string? reason = null;
        // Locking runs on the Dispatcher, and the refusal reason comes back through the captured
        // variable; a null lease means the lock was refused.
        string? lease = await Dispatcher.InvokeAsync(() => TryLockForRemoteMaintenance(ttl, out reason));
        if (lease == null)
        {
            AppendRuntimeLog($"Onderhoudspoort: printservice-herstart {request.CommandId} geweigerd ({reason})");
            await writer.WriteLineAsync(RemoteMaintenanceGate.Serialize(new RemoteMaintenanceGate.Reply(false, reason, null, 0)));
            return;
        }

        AppendRuntimeLog("Onderhoudspoort: printservice-herstart " + request.CommandId + " — booth vergrendeld tot uitkomst");
        // The finally unlocks with this lease whatever ends the wait, including a failed reply
        // write or outer cancellation.
        try
        {
            await writer.WriteLineAsync(RemoteMaintenanceGate.Serialize(new RemoteMaintenanceGate.Reply(true, null, lease, (int)ttl.TotalSeconds)));
            using var leaseTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The TTL bounds the whole wait for release; for example, a 90-second TTL unlocks the
            // booth after 90 seconds without a release line.
            leaseTimeout.CancelAfter(ttl);
            try
            {
                string? line;
                // The loop ends on null, meaning the client closed the pipe, or on any line
                // containing the quoted word release; every other line is ignored.
                do
                {
                    line = await reader.ReadLineAsync(leaseTimeout.Token);
                }
                while (line != null && !line.Contains("\"release\"", StringComparison.Ordinal));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // This is logged only when the TTL timer fired; outer cancellation is not caught
                // here and propagates after the finally unlocks.
                AppendRuntimeLog("Onderhoudspoort: lease verlopen (TTL)");
            }
            catch (IOException)
            {
            }
        }
        finally
        {
            await Dispatcher.InvokeAsync(() => UnlockAfterRemoteMaintenance(lease));
        }
    }

    private async Task HandleMaintenanceTicketAsync(NamedPipeServerStream server, MaintenanceTicket ticket, CancellationToken ct)
    {
        await server.WaitForConnectionAsync(ct);
        using var reader = new StreamReader(server, leaveOpen: true);
        await using var writer = new StreamWriter(server, leaveOpen: true) { AutoFlush = true };
        // Up to 50 waits of 100 ms, about five seconds, for the broker to bind the ticket; if it
        // stays unbound the code still continues and Redeem decides.
        for (var attempt = 0; attempt < 50 && !_ticketBroker.IsBound(ticket.Id); attempt++)
        {
            await Task.Delay(100, ct);
        }

        // The client process id comes from the operating system for this pipe handle and is what
        // Redeem checks the ticket against.
        if (!PipeNative.GetNamedPipeClientProcessId(server.SafePipeHandle.DangerousGetHandle(), out uint clientProcessId))
        {
            await writer.WriteLineAsync(JsonSerializer.Serialize(FailedTicket("client_unknown")));
            return;
        }

        var line = await reader.ReadLineAsync(ct);
        // A null line or one of 4096 characters or more yields no request, which leads to
        // BadRequest.
        TicketRequest? ticketRequest = line is { Length: < 4096 } ? JsonSerializer.Deserialize<TicketRequest>(line) : null;
        VirtualDisplayAction? virtualDisplayAction = ticketRequest?.Action switch
        {
            "install" => VirtualDisplayAction.Install,
            "remove" => VirtualDisplayAction.Remove,
            "repair" => VirtualDisplayAction.Repair,
            "vc-runtime" => VirtualDisplayAction.VcRuntimeInstall,
            "spooler-restart" => VirtualDisplayAction.RestartSpooler,
            _ => null,
        };
        // An unknown or missing action skips the broker and is answered as BadRequest; any failure
        // reply carries the enum name as its text.
        TicketRedeemResult ticketRedeemResult = virtualDisplayAction.HasValue
            ? _ticketBroker.Redeem(ticketRequest!.Ticket, virtualDisplayAction.Value, (int)clientProcessId, DateTimeOffset.UtcNow)
            : TicketRedeemResult.BadRequest;
        if (ticketRedeemResult != TicketRedeemResult.Accepted)
        {
            await writer.WriteLineAsync(JsonSerializer.Serialize(FailedTicket(ticketRedeemResult.ToString())));
            return;
        }

        BoothActivitySnapshot activity = ActivitySnapshot();
        var action = virtualDisplayAction.GetValueOrDefault();
        // For a spooler restart, an active print job in the watcher adds one to the pending print
        // count.
        var activePrintJob = action == VirtualDisplayAction.RestartSpooler && (_printWatcher?.HasActiveJobs ?? false) ? 1 : 0;
        // A spooler restart is always allowed; the vc-runtime action uses the OpenRgb admin flag
        // and every other action the virtual display flag.
        var allowed = action == VirtualDisplayAction.RestartSpooler
            || (action == VirtualDisplayAction.VcRuntimeInstall ? OpenRgbAllowedByAdmin : VirtualDisplayAllowedByAdmin);
        // The busy field is true when either a session is active or the renderer is busy.
        await writer.WriteLineAsync(JsonSerializer.Serialize(new TicketReply(
            true,
            null,
            activity.SessionActive || activity.RendererBusy,
            activity.PendingCapture,
            activity.PendingPrint + activePrintJob,
            activity.PendingPayment,
            allowed)));
    }
}
