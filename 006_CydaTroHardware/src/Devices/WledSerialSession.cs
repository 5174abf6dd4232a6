using System.Text.Json;
using System.Text.Json.Nodes;
using CydaTro.Core.Lighting;
using CydaTro.Core.Serial;

namespace CydaTro.Hardware.Devices;

/// <summary>
/// WLED's JSON API over its owner-bound USB-serial port: a JSON object per line; with "v":true WLED
/// answers with one line holding its full state and info.
/// </summary>
public sealed class WledSerialSession : IWledTransport, IAsyncDisposable
{
    public const string Owner = "wled";
    public static readonly TimeSpan ReplyTimeout = TimeSpan.FromMilliseconds(1500);

    private readonly LineProtocolSession _session;

    public WledSerialSession(ISerialLink link) => _session = LineProtocolSession.Open(link, Owner, '\n', 16384);

    /// <summary>Only the WLED JSON documents are served: <c>/json/info</c>, <c>/json/state</c> and <c>/json</c>.</summary>
    public async Task<string> GetAsync(string path, CancellationToken ct)
    {
        var key = path.TrimEnd('/') switch
        {
            "/json/info" => "info",
            "/json/state" => "state",
            "/json" => null,
            _ => throw new NotSupportedException("WLED-serieel kent alleen /json, /json/info en /json/state."),
        };
        var reply = await RequestAsync(new JsonObject(), ct).ConfigureAwait(false)
                    ?? throw new TimeoutException("WLED antwoordt niet op de seriële poort.");
        return key is null ? reply.ToJsonString() : reply[key]?.ToJsonString()
            ?? throw new InvalidOperationException("WLED-antwoord zonder " + key + ".");
    }

    /// <summary>True when WLED echoed a state document after applying <paramref name="json"/>.</summary>
    public async Task<bool> PostStateAsync(string json, CancellationToken ct)
    {
        if (JsonNode.Parse(json) is not JsonObject state) return false;
        var reply = await RequestAsync(state, ct).ConfigureAwait(false);
        return reply?["state"] is JsonObject;
    }

    private async Task<JsonObject?> RequestAsync(JsonObject request, CancellationToken ct)
    {
        request["v"] = true;
        var line = await _session.RequestAsync(request.ToJsonString(), "\n", IsJsonObject, ReplyTimeout, ct)
            .ConfigureAwait(false);
        return line is null ? null : JsonNode.Parse(line) as JsonObject;
    }

    private static bool IsJsonObject(string line)
    {
        if (!line.StartsWith('{')) return false;
        try { return JsonNode.Parse(line) is JsonObject; }
        catch (JsonException) { return false; }
    }

    public ValueTask DisposeAsync() => _session.DisposeAsync();
}
