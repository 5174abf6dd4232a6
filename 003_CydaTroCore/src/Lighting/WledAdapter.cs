/*
 * Drives a WLED controller through an IWledTransport. Probing reads /json/info and succeeds only
 * on a JSON object with "ver". Setting a colour posts one state document and succeeds only when
 * the transport reports it accepted. Both methods time themselves with a stopwatch and turn the
 * listed I/O, HTTP, parse and timeout exceptions into a failed LightResult instead of throwing.
 * WledLanTransport is the LAN transport: it takes only addresses that LightingValidation accepts
 * as private LAN, and all instances share one HttpClient.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CydaTro.Core.Lighting;

/// <summary>
/// WLED controller through its JSON API (<c>/json/info</c>, <c>/json/state</c>), over LAN or serial.
/// </summary>
public sealed class WledAdapter(IWledTransport transport, LightProviderKind kind) : ILightAdapter
{
    public LightProviderKind Kind => kind;

    /// <summary>Reads <c>/json/info</c>; WLED answers with its version in "ver".</summary>
    public async Task<LightResult> ProbeAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var json = await transport.GetAsync("/json/info", ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("ver", out var ver))
                return new(false, "Geen WLED-antwoord op /json/info.", sw.Elapsed);
            // The count is the element's text as it stands; "?" when "leds" or "count" is absent.
            var leds = doc.RootElement.TryGetProperty("leds", out var l) && l.TryGetProperty("count", out var c)
                ? c.ToString() : "?";
            return new(true, null, sw.Elapsed) { Evidence = $"wled ver={ver} leds={leds}" };
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or JsonException or TimeoutException
                                       or InvalidOperationException)
        {
            return new(false, "WLED niet bereikbaar: " + ex.Message, sw.Elapsed);
        }
    }

    /// <summary>Sets the first segment's primary colour; brightness 0 switches the light off.</summary>
    public async Task<LightResult> SetColorAsync(Rgb color, int brightness, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // Out-of-range input is pinned, e.g. 300 becomes 255 and -5 becomes 0, which also sets
        // "on" to false.
        var bri = Math.Clamp(brightness, 0, 255);
        // For Rgb(255,128,0) at 200 this gives
        // {"on":true,"bri":200,"seg":[{"col":[[255,128,0]]}]}; the first entry of "col" is the
        // primary colour of segment 0.
        var state = new JsonObject
        {
            ["on"] = bri > 0,
            ["bri"] = bri,
            ["seg"] = new JsonArray(new JsonObject
            {
                ["col"] = new JsonArray(new JsonArray(color.R, color.G, color.B)),
            }),
        };
        try
        {
            // JsonException is not caught here because reading WLED's reply is left to the
            // transport.
            return await transport.PostStateAsync(state.ToJsonString(), ct).ConfigureAwait(false)
                ? new(true, null, sw.Elapsed) { Evidence = "wled_state_accepted" }
                : new(false, "WLED weigerde de status.", sw.Elapsed);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or TimeoutException
                                       or InvalidOperationException)
        {
            return new(false, "WLED niet bereikbaar: " + ex.Message, sw.Elapsed);
        }
    }
}

/// <summary>WLED's HTTP JSON API on a private IPv4 LAN address.</summary>
public sealed class WledLanTransport : IWledTransport
{
    /// <summary>
    /// The 3-second timeout applies to every request of every instance, since the client is static.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    readonly Uri _base;

    public WledLanTransport(string address)
    {
        if (!LightingValidation.IsPrivateLanAddress(address))
            throw new ArgumentException("WLED moet in het lokale netwerk staan.", nameof(address));
        // Paths passed to GetAsync start with '/', so new Uri(_base, path) resolves them from the
        // host root.
        _base = new Uri("http://" + address);
    }

    public Task<string> GetAsync(string path, CancellationToken ct) => Http.GetStringAsync(new Uri(_base, path), ct);

    /// <summary>WLED answers <c>{"success":true}</c> when it applied the state.</summary>
    public async Task<bool> PostStateAsync(string json, CancellationToken ct)
    {
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(new Uri(_base, "/json/state"), content, ct).ConfigureAwait(false);
        // A non-success HTTP status counts as refused, not as unreachable.
        if (!response.IsSuccessStatusCode) return false;
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A body that is not JSON, or lacks a true "success", also yields false.
            return doc.RootElement.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }
}
