/*
 * Serves local HTTP requests on 127.0.0.1. Paths are registered with Map, and Start launches a
 * background accept loop that hands each request to its own task. That task reads the body, builds
 * a BridgeRequest, and checks it with LocalBridgeSecurity unless it is a public path arriving over
 * loopback. It then dispatches on the exact path and writes a JSON reply: 403 refused, 404 unknown
 * path, 200 handler result, 504 timeout or stop, 500 other error. DisposeAsync cancels, stops the
 * listener and awaits the loop.
 */
using System.Net;
using CydaTro.Core.Bridge;

namespace CydaTro.Infrastructure.Networking;

// Luistert alléén op de loopback-interface, dus nooit via de lan.
// Antwoorden gaan maximaal `RequestTimeout` alvorens afgebroken te worden
// (standaard 20 s); verzoeken met een foutieve handtekening krijgen 403.
public sealed class LocalBridgeServer : IAsyncDisposable
{
    private readonly Core.Bridge.LocalBridgeSecurity _security;
    private readonly TimeSpan _requestTimeout;
    private readonly Action<string>? _log;
    // Paden die zonder handtekening beantwoord worden, alleen vanaf loopback.
    private readonly HashSet<string> _publicPaths;
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Request tasks read this plain Dictionary without locking, so register all paths with Map
    /// before Start.
    /// </summary>
    private readonly Dictionary<string, BridgeHandler> _handlers = new(StringComparer.Ordinal);
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public LocalBridgeServer(
        Core.Bridge.LocalBridgeSecurity security,
        int port = 17812,
        TimeSpan? requestTimeout = null,
        Action<string>? log = null,
        IEnumerable<string>? publicPaths = null)
    {
        _security = security;
        Port = port;
        _requestTimeout = requestTimeout ?? TimeSpan.FromSeconds(20);
        _log = log;
        // A null list gives an empty set. Matching is exact and ordinal, so "/bridge/status/" is
        // not the same path as "/bridge/status".
        _publicPaths = new HashSet<string>(publicPaths ?? [], StringComparer.Ordinal);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    /// <summary>
    /// Mapping a path a second time replaces the earlier handler.
    /// </summary>
    public void Map(string path, BridgeHandler handler) => _handlers[path] = handler;

    public void Start()
    {
        _cts = new CancellationTokenSource();
        _listener.Start();
        _loop = Task.Run(() => AcceptAsync(_cts.Token));
    }

    // Eén fout bij GetContextAsync mag de accept-lus niet beëindigen: daarna is
    // de boothbrug weg tot de agent opnieuw start. Alleen bij stop
    // (cancellationToken) eindigt de lus.
    private async Task AcceptAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                // GetContextAsync takes no token. Shutdown ends the wait through _listener.Stop in
                // DisposeAsync, which makes this call throw.
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception error)
            {
                _log?.Invoke($"brug: luisteren mislukt (" + error.GetType().Name + ")");
                continue;
            }
            // Not awaited, so a slow handler never holds up accepting the next request.
            // HandleAsync catches its own exceptions.
            _ = Task.Run(() => HandleAsync(context, cancellationToken), cancellationToken);
        }
    }

    private async Task HandleAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One deadline, 20 s by default, covers both reading the body and running the handler.
        timeout.CancelAfter(_requestTimeout);
        try
        {
            string body = string.Empty;
            if (context.Request.HasEntityBody)
            {
                using StreamReader reader =
                    new(context.Request.InputStream, System.Text.Encoding.UTF8);
                body = await reader.ReadToEndAsync(timeout.Token);
            }

            BridgeRequest request = new()
            {
                Method = context.Request.HttpMethod,
                Path = context.Request.Url?.AbsolutePath ?? "/",
                Origin = context.Request.Headers["Origin"],
                Token = context.Request.Headers["X-Bridge-Token"],
                Signature = context.Request.Headers["X-Bridge-Signature"],
                Timestamp = context.Request.Headers["X-Bridge-Timestamp"],
                Nonce = context.Request.Headers["X-Bridge-Nonce"],
                Body = body,
                IsLoopback = System.Net.IPAddress.IsLoopback(context.Request.RemoteEndPoint.Address)
            };

            // Een pad in de publieke lijst wordt op loopback zonder handtekening
            // beantwoord; in alle andere gevallen geldt de handtekening.
            BridgeVerdict verdict = request.IsLoopback && _publicPaths.Contains(request.Path)
                ? BridgeVerdict.Ok
                : _security.Verify(request);
            if (!verdict.Allowed)
            {
                _log?.Invoke($"brug: geweigerd ({verdict.Reason})");
                // The body is the same for 403, 404, 500 and 504, so callers can only tell these
                // outcomes apart by status code.
                await WriteAsync(context, 403, """{"ok":false}""");
                return;
            }

            if (!_handlers.TryGetValue(request.Path, out BridgeHandler? handler))
            {
                await WriteAsync(context, 404, """{"ok":false}""");
                return;
            }

            // The handler's string is sent unchanged with a JSON content type and status 200.
            string payload = await handler(request, timeout.Token);
            await WriteAsync(context, 200, payload);
        }
        catch (OperationCanceledException)
        {
            // Raised both by the request deadline and by server shutdown through the linked token;
            // both cases become 504.
            await WriteAsync(context, 504, """{"ok":false}""");
        }
        catch (Exception error)
        {
            _log?.Invoke($"brug: fout (" + error.GetType().Name + ")");
            await WriteAsync(context, 500, """{"ok":false}""");
        }
    }

    /// <summary>
    /// Write errors, such as a client that already disconnected, are swallowed. The finally block
    /// always closes the response.
    /// </summary>
    private static async Task WriteAsync(HttpListenerContext context, int status, string payload)
    {
        try
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(payload);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            // The length is the UTF-8 byte count, not the character count: "é" is one char but 2
            // bytes.
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
        }
        catch
        {
        }
        finally
        {
            context.Response.Close();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling before Stop means the exception Stop causes inside the accept loop hits the
        // cancellation filter and breaks the loop, instead of being logged and retried.
        _cts?.Cancel();
        try { _listener.Stop(); } catch { }
        if (_loop is not null)
        {
            // The loop has already broken out after Stop. Any exception from it is ignored, so
            // Close still runs.
            try { await _loop; } catch { }
        }
        _listener.Close();
        _cts?.Dispose();
    }
}
