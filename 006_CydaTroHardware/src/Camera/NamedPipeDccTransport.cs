using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text;
using CydaTro.Core.Cameras;

namespace CydaTro.Hardware.Camera;

/// <summary>
/// Talks to a running digiCamControl over its "DCCPipe" named pipe: one connection per command,
/// the command written as one line and the answer read as one line.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NamedPipeDccTransport(string pipeName = "DCCPipe") : IDccTransport
{
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Throws TimeoutException when connecting and answering take longer than
    /// <paramref name="timeout"/>; cancellation by the caller stays an OperationCanceledException.
    /// </summary>
    public async Task<string> SendAsync(string command, TimeSpan timeout, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try
        {
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(limit.Token);
            using var reader = new StreamReader(pipe, Utf8, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, Utf8, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(command.AsMemory(), limit.Token);
            return await reader.ReadLineAsync(limit.Token)
                ?? throw new IOException("DCCPipe closed without an answer");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"DCCPipe gave no answer within {timeout.TotalSeconds:0} s");
        }
    }
}
