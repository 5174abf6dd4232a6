using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Core.Bridge;

/// <summary>
/// De watchdog-statusfile zoals de booth-kant die controleert. <c>BlockPayments</c> is het
/// afgeleide betalings-oordeel.
/// <para>
/// <b>Fail-closed:</b> een ontbrekend of onparseerbaar verdict betekent blokkeren.
/// </para>
/// <para>
/// <b>Leesplicht:</b> enkel een vers, gezond verdict met <c>block_payments=false</c>
/// geeft vrijgave. De standaard <c>BlockPayments = true</c> is het fail-closed-vangnet voor
/// een verdict dat het veld niet bevat.
/// </para>
/// </summary>
public sealed record WatchdogStatusFile
{
    /// <summary>Versheidsvenster: wat blokkeert moet snel z'n geldigheid verliezen.</summary>
    public static readonly TimeSpan Lease = TimeSpan.FromSeconds(120);

    /// <summary>Klok-skew-tolerantie vooruit.</summary>
    public static readonly TimeSpan MaxFutureSkew = TimeSpan.FromMinutes(5);

    [JsonPropertyName("at_utc")]
    public DateTimeOffset AtUtc { get; init; }

    [JsonPropertyName("healthy")]
    public bool Healthy { get; init; }

    /// <summary>
    /// Stays true when the JSON omits the field, so a verdict without an explicit
    /// block_payments=false keeps blocking.
    /// </summary>
    [JsonPropertyName("block_payments")]
    public bool BlockPayments { get; init; } = true;

    [JsonPropertyName("reason")]
    public string? Reason { get; init; } = "onbekend";

    [JsonPropertyName("faults")]
    public IReadOnlyList<string>? Faults { get; init; } = [];

    [JsonPropertyName("step")]
    public string? Step { get; init; } = "None";

    [JsonPropertyName("watchdog_version")]
    public string? WatchdogVersion { get; init; }

    public string ToJson() => JsonSerializer.Serialize(this, BridgeJson.Options);

    /// <summary>Geblokkeerd zodra er een blokkeerreden is.</summary>
    public static bool PaymentsBlocked(WatchdogStatusFile? status, DateTimeOffset nowUtc)
        => BlockReason(status, nowUtc) is not null;

    /// <summary>Reden om betalingen te blokkeren, of <c>null</c> als het verdict vrijgave geeft.</summary>
    public static string? BlockReason(WatchdogStatusFile? status, DateTimeOffset nowUtc)
    {
        if (status is null)
        {
            return "watchdog_no_verdict";
        }

        // A missing at_utc deserializes to the default value. Naming it here gives a clearer
        // reason than the stale check it would otherwise hit.
        if (status.AtUtc == default)
        {
            return "watchdog_verdict_without_time";
        }

        // Must run before the stale check, because a future timestamp gives a negative age and
        // would pass it. For example, 3 minutes ahead is accepted but 6 minutes ahead blocks.
        if (status.AtUtc - nowUtc > MaxFutureSkew)
        {
            return "watchdog_verdict_in_future";
        }

        // The comparison is strictly greater, so a verdict exactly 120 s old still counts as fresh
        // and one at 121 s blocks.
        if (nowUtc - status.AtUtc > Lease)
        {
            return "watchdog_verdict_stale";
        }

        // Health and the payment flag are both required. An unhealthy verdict reports that reason
        // even if it also blocks payments.
        if (!status.Healthy)
        {
            return "watchdog_unhealthy";
        }

        if (status.BlockPayments)
        {
            return "watchdog_blocks_payments";
        }

        return null;
    }

    /// <summary>Leest een verdict; leeg of onparseerbaar geeft <c>null</c> (en dus blokkeren).</summary>
    public static WatchdogStatusFile? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // The literal JSON null yields null here, which blocks just like a parse error.
            return JsonSerializer.Deserialize<WatchdogStatusFile>(json, BridgeJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

internal static class BridgeJson
{
    // De veldnamen staan per property expliciet op [JsonPropertyName]; lezen is
    // case-ongevoelig voor de zekerheid.
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}

/// <summary>
/// Pad-beslissing van het bridge-oppervlak.
/// Publieke paden worden lokaal beantwoord; de rest moet op de allow-list staan.
/// </summary>
public static class BridgeRouting
{
    public static readonly IReadOnlyCollection<string> PublicPaths = ["/healthz"];
    public const string AppOfflinePayload = """{"ok":false,"reason":"booth-app-offline"}""";

    /// <summary>
    /// Beslissing voor een request-pad. <c>allowedPaths</c> = wat de server open maakt.
    /// Whitelist, nooit blacklist: onbekend => afwijzen.
    /// </summary>
    public static BridgeRoute Decide(string path, IReadOnlyCollection<string> allowedPaths)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return BridgeRoute.Reject;
        }

        // Checked before the allow-list, so public paths answer even when allowedPaths omits them.
        // Matching is exact and ordinal, so a difference in case, a trailing slash or a query
        // string prevents a match.
        if (PublicPaths.Contains(path, StringComparer.Ordinal))
        {
            return BridgeRoute.LocalPublic;
        }

        if (!allowedPaths.Contains(path, StringComparer.Ordinal))
        {
            return BridgeRoute.Reject;
        }

        return BridgeRoute.ForwardToApp;
    }
}

/// <summary>
/// Eén binnenkomend verzoek, zoals de transport-laag het binnenbrengt.
/// Alleen strings en vlaggen.
/// </summary>
public sealed record BridgeRequest
{
    public required string Method { get; init; }

    /// <summary>Pad inclusief evt. querystring, precies zoals de remote ze stuurde.</summary>
    public required string Path { get; init; }

    /// <summary>Origin-header; leeg/null betekent "geen header gestuurd".</summary>
    public string? Origin { get; init; }

    public string? Token { get; init; }
    public string? Signature { get; init; }
    public string? Timestamp { get; init; }
    public string? Nonce { get; init; }
    public string Body { get; init; } = "";

    /// <summary>Verzoek kwam over een loopback-socket binnen?</summary>
    public bool IsLoopback { get; init; } = true;
}
