using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using SIPSorcery.Net;

namespace CydaTro.App;

/// <summary>
/// WHIP publishing of one peer: the SDP offer is posted to the endpoint with the viewer token, the
/// answer is applied, and the session resource from the Location header is deleted at the end.
/// </summary>
internal sealed class WhipWhepClient(HttpClient http) : IDisposable
{
    private Uri? _resource;

    internal async Task PublishAsync(RTCPeerConnection peer, string endpoint, string token, CancellationToken ct)
    {
        var offer = peer.createOffer();
        await peer.setLocalDescription(offer);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(offer.sdp, Encoding.UTF8, "application/sdp")
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/sdp");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request, ct);
        // WHIP answers a new session with 201 Created, the answer SDP and the session's Location.
        if (response.StatusCode != HttpStatusCode.Created || response.Headers.Location is not { } location)
            throw new HttpRequestException("whip_publish_refused", null, response.StatusCode);
        _resource = location.IsAbsoluteUri ? location : new Uri(new Uri(endpoint), location);
        var answer = await response.Content.ReadAsStringAsync(ct);
        if (peer.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answer })
            != SetDescriptionResultEnum.OK)
            throw new InvalidOperationException("whip_answer_refused");
    }

    /// <summary>Ends the published session on the server; nothing happens when none was created.</summary>
    internal async Task DeleteAsync(string token, CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _resource, null) is not { } resource) return;
        using var request = new HttpRequestMessage(HttpMethod.Delete, resource);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request, ct);
    }

    /// <summary>The HttpClient belongs to the caller; only the session reference is dropped.</summary>
    public void Dispose() => _resource = null;
}
