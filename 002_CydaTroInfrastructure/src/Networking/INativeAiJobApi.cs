/*
 * Interface that sends one AI job request and awaits its reply.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace CydaTro.Infrastructure.Networking;

public interface INativeAiJobApi
{
    Task<NativeAiJobReply> RequestAsync(NativeAiJobRequest request, CancellationToken ct);
}
