/*
 * Tests the loopback HTTP bridge. LocalBridgeServer serves the mapped paths, lets public paths
 * through unsigned and answers 403 to other unsigned requests. LocalBridgeSecurity.Verify checks
 * each request's signature, timestamp, nonce, origin and loopback flag, and returns a reason when
 * it denies one. The signing key is the SHA-256 of the token, and both tests share one Options
 * instance.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CydaTro.Core.Bridge;
using CydaTro.Infrastructure.Networking;

namespace CydaTro.Tests;

public sealed class LocalBridgeTests
{
    private const string Token = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private static readonly LocalBridgeOptions Options = new() { Token = Token, SigningKey = SHA256.HashData(Encoding.UTF8.GetBytes(Token)) };

    private static async Task<LocalBridgeServer> StartAsync()
    {
        // Binding port 0 lets the OS pick a free port, which is read and then released for the
        // server to use.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // Only /healthz is public; /bridge/status requires a signed request.
        var server = new LocalBridgeServer(new LocalBridgeSecurity(Options), port, publicPaths: ["/healthz"]);
        server.Map("/bridge/status", (_, _) => Task.FromResult("""{"ok":true}"""));
        server.Map("/healthz", (_, _) => Task.FromResult("""{"ok":true}"""));
        server.Start();
        await Task.Yield();
        return server;
    }

    [Fact]
    public async Task The_status_probe_proves_the_signed_bridge_answers_on_loopback()
    {
        await using var server = await StartAsync();
        using var http = new HttpClient();

        // The probe signs with the token it is given, so a token with its zeros changed to ones
        // fails against the server's key.
        Assert.True(await LocalBridgeStatusProbe.ReadAsync(http, server.Port, Token, default));
        Assert.False(await LocalBridgeStatusProbe.ReadAsync(http, server.Port, Token.Replace('0', '1'), default));
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync($"http://127.0.0.1:{server.Port}/healthz")).StatusCode);
        // The same unsigned GET that reached /healthz is refused with 403 on a non-public path.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync($"http://127.0.0.1:{server.Port}/bridge/status")).StatusCode);
    }

    [Fact]
    public void Replayed_stale_foreign_or_remote_requests_are_denied()
    {
        var security = new LocalBridgeSecurity(Options);
        var now = DateTimeOffset.UtcNow;
        // Signs the canonical string of method, path, timestamp in Unix seconds, nonce and body,
        // just as a client must.
        BridgeRequest Signed(string nonce, DateTimeOffset at, string? origin = null, bool loopback = true)
        {
            var ts = at.ToUnixTimeSeconds().ToString();
            return new BridgeRequest
            {
                Method = "POST", Path = "/bridge/print", Body = "{}", Origin = origin, Token = Token, Timestamp = ts, Nonce = nonce, IsLoopback = loopback,
                Signature = LocalBridgeSecurity.Sign(Options.SigningKey, LocalBridgeSecurity.CanonicalString("POST", "/bridge/print", ts, nonce, "{}")),
            };
        }

        Assert.True(security.Verify(Signed("n1", now), now).Allowed);
        // Sending the same nonce again counts as a replay, even though its signature is valid.
        Assert.Equal(BridgeDenyReason.ReplayedNonce, security.Verify(Signed("n1", now), now).Reason);
        // A timestamp three minutes old is stale, so the accepted window is shorter than that.
        Assert.Equal(BridgeDenyReason.StaleTimestamp, security.Verify(Signed("n2", now.AddMinutes(-3)), now).Reason);
        // A request that carries an origin not on the allowed list is refused.
        Assert.Equal(BridgeDenyReason.OriginNotAllowed, security.Verify(Signed("n3", now, "https://evil.example"), now).Reason);
        Assert.Equal(BridgeDenyReason.NotLoopback, security.Verify(Signed("n4", now, loopback: false), now).Reason);
        // Changing the body after signing breaks the signature, because the body is part of the
        // canonical string.
        Assert.Equal(BridgeDenyReason.BadSignature, security.Verify(Signed("n5", now) with { Body = "{\"copies\":9}" }, now).Reason);
    }
}
