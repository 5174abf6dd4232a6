using System.Net.Http;
using CydaTro.Core.Sync;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;

namespace CydaTro.App;

/// <summary>Credentials and transport of the upload pipeline built by <see cref="EnsureUploadPipelineAsync"/>.</summary>
public partial class BoothWindow
{
    /// <summary>The device key the media API signs with, created on first use.</summary>
    private static async Task<string> UploadAccessTokenAsync(DeviceCredentialService credentials, CancellationToken ct)
        => (await credentials.GetOrCreateAsync(ct)).DeviceKey;

    /// <summary>Every queued item goes through the booth's signed media API.</summary>
    private static IMediaUploadTransport UploadTransportFor(LeasedItem item, HttpClient http, CydaTroMediaApiClient transport)
        => transport;
}
