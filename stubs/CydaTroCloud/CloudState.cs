// A plain stand-in for the CydaTro cloud backend, for local runs and tests: the in-memory state
// it keeps per device, built only from what the booths and the operator calls send it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CydaTro.Stubs.Cloud;

public sealed record Command(string Id, string Type, JsonObject Params, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt)
{
    /// <summary>"created" until the booth acks it; then the ack's status. "cancelled" when the operator withdraws it.</summary>
    public string Status { get; set; } = "created";
    public string? Error { get; set; }
    public JsonNode? Result { get; set; }

    public string StatusAt(DateTimeOffset now) => Status == "created" && now >= ExpiresAt ? "expired" : Status;
}

/// <summary>A credit the booth may claim once: from an intent the operator marked paid, or an accepted Nayax pulse.</summary>
public sealed class Credit(string id, string source, int amountCents, DateTimeOffset at, DateTimeOffset? expiresAt)
{
    public string Id { get; } = id;
    public string Source { get; } = source;
    public int AmountCents { get; } = amountCents;
    public DateTimeOffset At { get; } = at;
    public DateTimeOffset? ExpiresAt { get; } = expiresAt;
    /// <summary>claimable, claimed or review.</summary>
    public string State { get; set; } = "claimable";
    public string? StartKey { get; set; }
    public string? SessionId { get; set; }
}

public sealed record RemoteView(string Kind, DateTimeOffset EndsAt, string? Endpoint, string? Token);

public sealed record Offer(string Descriptor, string SessionId, string PlanHash, int AmountCents);

public sealed class Intent(string id, Offer offer)
{
    public string Id { get; } = id;
    public Offer Offer { get; } = offer;
    /// <summary>open, paid or canceled.</summary>
    public string Status { get; set; } = "open";
    public Credit? Credit { get; set; }
}

public sealed record CashRecord(string PayloadSha256, JsonObject Receipt);

public sealed class Upload(string key, long total, string sha256, string role, int? index, string session)
{
    public string Key { get; } = key;
    public long Total { get; } = total;
    public string Sha256 { get; } = sha256;
    public string Role { get; } = role;
    public int? Index { get; } = index;
    public string Session { get; } = session;
    public MemoryStream Data { get; } = new();
    public JsonObject? Receipt { get; set; }
}

public sealed class Device(string deviceKey, byte[] publicKey)
{
    public string DeviceKey { get; } = deviceKey;
    public byte[] PublicKey { get; } = publicKey;
    public string InstallationId { get; set; } = "";
    public string InstallationRole { get; set; } = "";
    public string Platform { get; set; } = "";
    public string AppVersion { get; set; } = "";
    /// <summary>pending until the operator pairs its code, then enrolled.</summary>
    public string Status { get; set; } = "pending";
    public string EnrollmentId { get; } = Guid.NewGuid().ToString("D");
    public string PairingCode { get; set; } = "";
    public DateTimeOffset PairingExpiresAt { get; set; }
    public string? DeviceId { get; set; }
    public string? TenantId { get; set; }
    public Dictionary<string, DateTimeOffset> Nonces { get; } = new(StringComparer.Ordinal);

    // Config: the operator's document, its version and what the booth acked.
    public int Version { get; private set; } = 1;
    public JsonObject Config { get; set; } = new();
    /// <summary>The config reply's other top-level fields (printer, experience, lighting, …); patches and design assignments land here.</summary>
    public JsonObject Extras { get; } = new();
    public string Fingerprint { get; private set; } = "";
    public string? AppliedVersion { get; set; }
    public string? AckStatus { get; set; }
    public string? AckError { get; set; }
    public string? ReportedVersion { get; set; }
    public Dictionary<string, string> Patches { get; } = new(StringComparer.Ordinal);

    public List<Command> Commands { get; } = [];
    public Dictionary<string, CashRecord> Ledger { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> LedgerKeys { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, long> Drawer { get; } = new(StringComparer.Ordinal);
    public bool AcceptPulses { get; set; }
    public Dictionary<string, JsonObject> Pulses { get; } = new(StringComparer.Ordinal);
    public JsonObject? Pin { get; set; }
    public Dictionary<string, DateTimeOffset> Grants { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Offer> Offers { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Intent> Intents { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Credit> Credits { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Sessions { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Shares { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> AiJobs { get; } = new(StringComparer.Ordinal);
    /// <summary>The operator's view lease the remote poll hands out while it lasts, and the commands it hands out once.</summary>
    public RemoteView? View { get; set; }
    public Queue<string> RemoteCommands { get; } = new();
    public string? RemoteRuntime { get; set; }
    /// <summary>Per view (camera, screen): the last frame's seq, which the booth restarts at 1 for each stream.</summary>
    public Dictionary<string, JsonObject> Frames { get; } = new(StringComparer.Ordinal);
    /// <summary>The admin block an operator call sets and lifts.</summary>
    public bool Blocked { get; set; }
    public string? BlockScope { get; set; }
    public List<string> ScreenshotRequests { get; } = [];
    public Dictionary<string, JsonObject> Screenshots { get; } = new(StringComparer.Ordinal);
    public JsonArray Templates { get; set; } = [];
    public JsonArray Screens { get; set; } = [];
    public string? RecoveryKey { get; set; }
    public Dictionary<string, Upload> Uploads { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, JsonNode> SessionPayloads { get; } = new(StringComparer.Ordinal);
    public DateTimeOffset? LastHeartbeatAt { get; set; }

    /// <summary>Raises the config version and recomputes its fingerprint.</summary>
    public void Touch(bool raise = true)
    {
        if (raise) Version++;
        var doc = new JsonObject { ["config"] = Config.DeepClone(), ["extras"] = Extras.DeepClone() };
        Fingerprint = Json.Sha256Hex(doc.ToJsonString());
    }

    public bool Grant(string? grant, DateTimeOffset now) =>
        grant is not null && Grants.TryGetValue(grant, out var until) && now < until;
}

/// <summary>Small JSON helpers; names are looked up in the order given (snake_case, then camelCase).</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = null };

    public static JsonNode? Get(JsonNode? node, params string[] names)
    {
        if (node is not JsonObject o) return null;
        foreach (var name in names)
            if (o.TryGetPropertyValue(name, out var v) && v is not null) return v;
        return null;
    }

    public static string? Str(JsonNode? node, params string[] names) =>
        Get(node, names) is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    public static long? Long(JsonNode? node, params string[] names) =>
        Get(node, names) is JsonValue v && v.GetValueKind() == JsonValueKind.Number
        && long.TryParse(v.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;

    public static bool Flag(JsonNode? node, params string[] names) =>
        Get(node, names) is JsonValue v && v.GetValueKind() == JsonValueKind.True;

    public static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    public static string Code(int length, string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789") =>
        string.Concat(Enumerable.Range(0, length).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]));
}
