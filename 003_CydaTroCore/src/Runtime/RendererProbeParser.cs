/*
 * Builds a JavaScript probe that reads the page clock, the 'booth:health' localStorage entry, a
 * blank-body check and the visibility state, all tagged with a nonce, and turns the JSON it
 * returns into a verdict. Parse checks shape, nonce, clock, heartbeat, timestamp range and skew,
 * freshness, blankness and then health, and the first failing check decides the result. A reply
 * for another nonce becomes Ignored rather than Malformed. Page times become host times by taking
 * page-relative ages from the host's current UTC time, so an offset between the two clocks does
 * not shift the sample.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace CydaTro.Core.Runtime;

public static class RendererProbeParser
{
    /// <summary>
    /// The body counts as blank when it is missing or has no trimmed text and no img, video,
    /// canvas, svg or button. If the script throws, it returns only the nonce and an error string,
    /// which Parse reports as no_clock because now is absent.
    /// </summary>
    public const string ScriptTemplate = """(function(){try{var n=Date.now();var h=null;try{h=localStorage.getItem('booth:health');}catch(e){}var b=document.body;var blank=!b||((b.innerText||'').trim().length===0&&b.querySelectorAll('img,video,canvas,svg,button').length===0);var v=document.visibilityState||'visible';return {nonce:'__NONCE__',now:n,health:h,blank:blank,vis:v};}catch(e){return {nonce:'__NONCE__',error:String(e)};}})()""";

    /// <summary>
    /// A page timestamp may lead the page's own clock by up to this many milliseconds, and anything
    /// beyond that is timestamp_in_future.
    /// </summary>
    private const long FutureSkewMs = 2000;
    private const long MinEpochMs = 1577836800000;
    private const long MaxEpochMs = 4102444800000;

    /// <summary>
    /// Every placeholder is replaced, so the success object and the error object both carry the
    /// nonce.
    /// </summary>
    public static string Script(string nonce) => ScriptTemplate.Replace("__NONCE__", nonce, StringComparison.Ordinal);

    public static RendererProbeVerdict Parse(string? raw, string expectedNonce)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new(RendererProbeKind.Malformed, null, "empty");
        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return new(RendererProbeKind.Malformed, null, "not_object");
            if (!root.TryGetProperty("nonce", out var nonceNode) || nonceNode.ValueKind != JsonValueKind.String)
                return new(RendererProbeKind.Malformed, null, "no_nonce");
            // A reply meant for another probe yields Ignored, which the coordinator and the
            // tracker treat as a no-op.
            if (!string.Equals(nonceNode.GetString(), expectedNonce, StringComparison.Ordinal))
                return new(RendererProbeKind.Ignored, null, "stale_nonce");
            if (!root.TryGetProperty("now", out var nowNode) || !nowNode.TryGetInt64(out var now))
                return new(RendererProbeKind.Malformed, null, "no_clock");
            // A null health value, whether the item was missing or localStorage threw, gives Stale
            // with no sample.
            if (!root.TryGetProperty("health", out var healthNode) || healthNode.ValueKind is not JsonValueKind.String)
                return new(RendererProbeKind.Stale, null, "no_heartbeat");
            // The health entry is itself JSON and is parsed a second time, so invalid content
            // there ends as invalid_json.
            using var health = JsonDocument.Parse(healthNode.GetString()!);
            var healthRoot = health.RootElement;
            if (healthRoot.ValueKind != JsonValueKind.Object
                || !healthRoot.TryGetProperty("lastBeat", out var beatNode)
                || !beatNode.TryGetInt64(out var lastBeat)
                || lastBeat <= 0)
                return new(RendererProbeKind.Stale, null, "no_heartbeat");
            var state = healthRoot.TryGetProperty("state", out var stateNode) && stateNode.ValueKind == JsonValueKind.String
                ? stateNode.GetString()!
                : "unknown";
            // stateSince falls back to lastBeat when it is absent, not an integer, or zero or
            // less.
            var stateSince = healthRoot.TryGetProperty("stateSince", out var sinceNode) && sinceNode.TryGetInt64(out var since) && since > 0
                ? since
                : lastBeat;
            var pending = healthRoot.TryGetProperty("pending", out var pendingNode) && pendingNode.TryGetInt32(out var p) ? p : 0;
            // Only a literal JSON false means offline, so a missing value or any other value
            // counts as online.
            var online = !healthRoot.TryGetProperty("online", out var onlineNode) || onlineNode.ValueKind is not JsonValueKind.False;

            // All three values must lie within the MinEpochMs and MaxEpochMs bounds.
            if (!PlausibleEpochMs(now) || !PlausibleEpochMs(lastBeat) || !PlausibleEpochMs(stateSince))
                return new(RendererProbeKind.Malformed, null, "timestamp_out_of_range");
            if (lastBeat > now + FutureSkewMs || stateSince > now + FutureSkewMs)
                return new(RendererProbeKind.Malformed, null, "timestamp_in_future");

            // For example, with now at 10000 and lastBeat at 9000 the beat time is UtcNow minus 1
            // s, and Math.Max turns a permitted future skew into an age of zero.
            var observedUtc = DateTimeOffset.UtcNow;
            var sample = new WebHealthSample(
                state,
                observedUtc - TimeSpan.FromMilliseconds(Math.Max(0, now - stateSince)),
                observedUtc - TimeSpan.FromMilliseconds(Math.Max(0, now - lastBeat)),
                pending,
                online);

            // A missing vis counts as visible, and hidden only changes the detail text.
            var hidden = root.TryGetProperty("vis", out var visibilityNode)
                && visibilityNode.ValueKind == JsonValueKind.String
                && !string.Equals(visibilityNode.GetString(), "visible", StringComparison.Ordinal);
            // A stale heartbeat takes precedence over the blank check, and the sample is still
            // returned.
            if (now - lastBeat > BoothActivityMonitor.HeartbeatFresh.TotalMilliseconds)
                return new(RendererProbeKind.Stale, sample, hidden ? "heartbeat_stale_hidden" : "heartbeat_stale");

            // A blank page is not flagged while the reported state is one BoothActivityMonitor
            // treats as renderer-busy.
            if (root.TryGetProperty("blank", out var blankNode) && blankNode.ValueKind == JsonValueKind.True && !BoothActivityMonitor.IsRendererBusyState(state))
                return new(RendererProbeKind.Blank, sample, "blank");

            return new(RendererProbeKind.Healthy, sample, "ok");
        }
        catch (JsonException) { return new(RendererProbeKind.Malformed, null, "invalid_json"); }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or OverflowException or InvalidOperationException or FormatException)
        {
            // Value conversion errors of these types become invalid_values, and any other
            // exception propagates to the caller.
            return new(RendererProbeKind.Malformed, null, "invalid_values");
        }
    }

    private static bool PlausibleEpochMs(long value) => value >= MinEpochMs && value <= MaxEpochMs;
}
