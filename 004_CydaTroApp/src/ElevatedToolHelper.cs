using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using CydaTro.Core.Tools;
using CydaTro.Core.Tools.Windows;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

/// <summary>
/// Entry point of the elevated tool helpers the service menu launches with "runas":
/// <c>--virtual-display install|remove|repair &lt;ticket&gt; &lt;pipe&gt; &lt;pid&gt;</c> and
/// <c>--vc-runtime install &lt;ticket&gt; &lt;pipe&gt; &lt;pid&gt;</c>. Like SpoolerRestartHelper, it
/// redeems its ticket on the kiosk's pipe, runs the action under the guard and writes the result
/// file the kiosk reads back.
/// </summary>
internal static class ElevatedToolHelper
{
    public static bool IsHelperInvocation(string[] args) =>
        args.Length == 5
        && ((args[0] == "--virtual-display" && args[1] is "install" or "remove" or "repair")
            || (args[0] == "--vc-runtime" && args[1] == "install"));

    /// <summary>Any exception becomes a Failed result; the exit code is 0 only on success.</summary>
    public static int Run(string[] args)
    {
        if (args[0] == "--vc-runtime")
        {
            VcRedistResult runtime;
            try { runtime = InstallVcRuntime(args[2], args[3], args[4]); }
            catch (Exception exception)
            {
                runtime = new VcRedistResult(VcRedistResultStatus.Failed, false, ["exception_" + exception.GetType().Name], "mislukt");
            }
            Write(AppPaths.VcRuntimeResultPath, runtime);
            return runtime.Status is VcRedistResultStatus.AlreadyOk or VcRedistResultStatus.Done ? 0 : 1;
        }
        VirtualDisplayResult display;
        try { display = RunVirtualDisplay(Enum.Parse<VirtualDisplayAction>(args[1], ignoreCase: true), args[2], args[3], args[4]); }
        catch (Exception exception)
        {
            display = new VirtualDisplayResult(VirtualDisplayResultStatus.Failed, false, ["exception_" + exception.GetType().Name], "mislukt");
        }
        Write(AppPaths.VirtualDisplayResultPath, display);
        return display.Status == VirtualDisplayResultStatus.Done ? 0 : 1;
    }

    private static VirtualDisplayResult RunVirtualDisplay(VirtualDisplayAction action, string ticketId, string pipeName, string kioskPid)
    {
        var (facts, refusal) = Redeem(ticketId, "CydaTro.VDD.", pipeName, kioskPid, action.ToString().ToLowerInvariant());
        if (facts is null)
            return new VirtualDisplayResult(VirtualDisplayResultStatus.Blocked, false, [refusal!], "geblokkeerd");
        return new VirtualDisplayService(new WindowsVirtualDisplayRunner(), new WindowsPackageFileInspector(),
                AppContext.BaseDirectory, ElevatedFileAcl.ProtectedStore(JsonFileOwnershipStore.DefaultPath))
            .Execute(action, facts);
    }

    private static VcRedistResult InstallVcRuntime(string ticketId, string pipeName, string kioskPid)
    {
        var (facts, refusal) = Redeem(ticketId, "CydaTro.VCR.", pipeName, kioskPid, "vc-runtime");
        if (facts is null)
            return new VcRedistResult(VcRedistResultStatus.Blocked, false, [refusal!], "geblokkeerd");
        using var http = new HttpClient();
        // The kiosk issues a runtime ticket only after the operator accepted the Microsoft licence,
        // so a redeemed ticket carries that acceptance.
        return new VcRuntimeService(new WindowsVcRedistRunner(http, new WindowsPackageFileInspector()), WindowsVcRuntimeDetector.Detect)
            .InstallAsync(facts, licenseAccepted: true, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Checks the pipe name and that both the parent and the pipe server are the kiosk running
    /// this executable, then redeems the ticket. A redeemed ticket stands for the PIN-unlocked
    /// service menu, the operator's confirmation and the kiosk's maintenance lock; the activity
    /// facts and the admin switch come from the kiosk's reply. Null facts carry the refusal.
    /// </summary>
    private static (VirtualDisplayGuardFacts? Facts, string? Refusal) Redeem(
        string ticketId, string pipePrefix, string pipeName, string kioskPidText, string action)
    {
        if (!Regex.IsMatch(pipeName, "^" + Regex.Escape(pipePrefix) + "[0-9a-f]{16}$"))
            return (null, "invalid_pipe");
        if (!int.TryParse(kioskPidText, out var kioskPid) || kioskPid <= 0)
            return (null, "invalid_parent");
        try
        {
            using var parent = Process.GetProcessById(kioskPid);
            if (!string.Equals(parent.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                return (null, "invalid_parent");
        }
        catch { return (null, "invalid_parent"); }
        TicketReply? reply;
        using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None))
        {
            client.Connect(5_000);
            if (!PipeNative.GetNamedPipeServerProcessId(client.SafePipeHandle.DangerousGetHandle(), out var serverPid)
                || serverPid != kioskPid)
                return (null, "invalid_parent");
            using var writer = new StreamWriter(client) { AutoFlush = true };
            using var reader = new StreamReader(client);
            writer.WriteLine(JsonSerializer.Serialize(new TicketRequest(ticketId, action)));
            var line = reader.ReadLine();
            reply = line is { Length: <= 4096 } ? JsonSerializer.Deserialize<TicketReply>(line) : null;
        }
        if (reply is not { Ok: true })
            return (null, reply?.Reason ?? "unauthorized");
        return (new VirtualDisplayGuardFacts
        {
            IsWindows = OperatingSystem.IsWindows(),
            IsX64 = RuntimeInformation.OSArchitecture == Architecture.X64,
            Role = InstallationRole.Resolve(),
            PinAuthorized = true,
            ExplicitConsent = true,
            MaintenanceLock = true,
            SessionActive = reply.SessionActive,
            PendingCapture = reply.PendingCapture,
            PendingPrint = reply.PendingPrint,
            PendingPayment = reply.PendingPayment,
            AllowedByAdmin = reply.Allowed
        }, null);
    }

    /// <summary>A failed write is ignored so the exit code is still returned.</summary>
    private static void Write<T>(string path, T result)
    {
        try
        {
            AppPaths.EnsureSharedCreated();
            File.WriteAllText(path, JsonSerializer.Serialize(result));
        }
        catch { }
    }
}
