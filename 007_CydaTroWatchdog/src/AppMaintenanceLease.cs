using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using CydaTro.Core.Runtime;

namespace CydaTro.Watchdog;

/// <summary>
/// The watchdog's hold on the App's remote-maintenance slot over the pipe
/// <see cref="RemoteMaintenanceGate.PipeName"/>: one "enter" line, one reply. The App keeps the
/// booth locked until this lease sends "release", the pipe closes or the TTL ends.
/// </summary>
internal sealed class AppMaintenanceLease : IDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private readonly NamedPipeClientStream _pipe;

    private AppMaintenanceLease(NamedPipeClientStream pipe) => _pipe = pipe;

    /// <summary>Asks the App for the slot. Gives the lease, or null with the App's refusal reason.</summary>
    public static async Task<(AppMaintenanceLease? Lease, string? Refusal)> AcquireAsync(
        string commandId, TimeSpan ttl, CancellationToken ct)
    {
        var pipe = new NamedPipeClientStream(".", RemoteMaintenanceGate.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectTimeout, ct);
            // The pipe server must be the installed app image, not another process serving this pipe name.
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var serverPid)
                || !RemoteMaintenanceGate.IsTrustedAppPath(ImagePath((int)serverPid), AppContext.BaseDirectory,
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)))
            {
                await pipe.DisposeAsync();
                return (null, "app_untrusted");
            }
            var request = new RemoteMaintenanceGate.Request(
                "enter", RemoteMaintenanceGate.PurposeSpoolerRestart, commandId, (int)ttl.TotalSeconds);
            await WriteLineAsync(pipe, RemoteMaintenanceGate.Serialize(request), ct);
            using var reader = new StreamReader(pipe, leaveOpen: true);
            // The App answers right after taking (or refusing) the lock on its UI thread.
            using var replyTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            replyTimeout.CancelAfter(ConnectTimeout);
            var line = await reader.ReadLineAsync(replyTimeout.Token);
            var reply = line is null ? null : JsonSerializer.Deserialize<RemoteMaintenanceGate.Reply>(line);
            if (reply is { Ok: true })
                return (new AppMaintenanceLease(pipe), null);
            await pipe.DisposeAsync();
            return (null, reply?.Reason ?? "app_gate_no_reply");
        }
        catch (Exception ex) when ((ex is IOException or TimeoutException or UnauthorizedAccessException
                                       or JsonException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            await pipe.DisposeAsync();
            return (null, "app_gate_unavailable");
        }
    }

    /// <summary>Sends "release" and closes the pipe; closing alone also releases the slot.</summary>
    public void Dispose()
    {
        try
        {
            WriteLineAsync(_pipe, RemoteMaintenanceGate.Serialize(new { op = "release" }), CancellationToken.None)
                .GetAwaiter().GetResult();
        }
        catch (IOException)
        {
        }
        _pipe.Dispose();
    }

    /// <summary>The executable of the process, or null when it is gone or unreadable.</summary>
    private static string? ImagePath(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return process.MainModule?.FileName; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return null; }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint serverProcessId);

    /// <summary>One UTF-8 line ended by exactly one "\n".</summary>
    private static async Task WriteLineAsync(Stream pipe, string line, CancellationToken ct)
    {
        await pipe.WriteAsync(System.Text.Encoding.UTF8.GetBytes(line + "\n"), ct);
        await pipe.FlushAsync(ct);
    }
}
