// A plain stand-in for the CydaTro cloud backend, for local runs and tests: the operator calls a
// test or a developer makes in place of the back office (pairing, config, commands, remote view,
// admin block, assets, service PIN, payments) and a read-out of the state. They are unsigned and listen on 127.0.0.1 only.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CydaTro.Stubs.Cloud;

public sealed partial class Cloud
{
    /// <summary>Top-level config reply fields an operator may set beside "config".</summary>
    private static readonly string[] ConfigExtras =
    [
        "printer", "experience", "remote_tools", "lighting", "camera", "cash_interface2", "payter_psp",
        "guest_json", "guest_sha256", "event_id",
    ];

    /// <summary>Wraps an operator handler: JSON body in, reply out, under the state lock.</summary>
    public RequestDelegate Operator(Func<JsonNode?, IResult> handler) => async ctx =>
    {
        var raw = await ReadBodyAsync(ctx.Request);
        IResult result;
        try
        {
            var body = raw.Length == 0 ? null : JsonNode.Parse(raw);
            lock (_gate) result = handler(body);
        }
        catch (JsonException) { result = Error(400, "invalid_json"); }
        await result.ExecuteAsync(ctx);
    };

    /// <summary>The device named by device_id, or every enrolled device when none is named.</summary>
    private List<Device> Targets(JsonNode? body)
    {
        var id = Json.Str(body, "device_id");
        return _devices.Values.Where(d => d.Status == "enrolled" && (id is null || d.DeviceId == id)).ToList();
    }

    private IResult ForTargets(JsonNode? body, Func<Device, object> each)
    {
        var targets = Targets(body);
        return targets.Count == 0 ? Error(404, "unknown_device") : Reply(new { devices = targets.Select(each).ToList() });
    }

    public IResult Pair(JsonNode? body)
    {
        var code = new string((Json.Str(body, "pairing_code") ?? "").Where(char.IsDigit).ToArray());
        var device = _devices.Values.FirstOrDefault(d => d.Status == "pending" && d.PairingCode == code);
        if (device is null) return Error(404, "unknown_pairing_code");
        if (DateTimeOffset.UtcNow >= device.PairingExpiresAt) return Error(410, "pairing_code_expired");
        device.Status = "enrolled";
        device.DeviceId = Guid.NewGuid().ToString("D");
        // A GUID, as the booth's screen-asset and branding paths name their tenant.
        device.TenantId = Json.Str(body, "tenant_id") ?? Guid.NewGuid().ToString("D");
        return Reply(new { device_id = device.DeviceId, tenant_id = device.TenantId, enrollment_id = device.EnrollmentId });
    }

    public IResult SetConfig(JsonNode? body) => ForTargets(body, d =>
    {
        if (Json.Get(body, "config") is JsonObject config) d.Config = (JsonObject)config.DeepClone();
        foreach (var name in ConfigExtras)
            if (Json.Get(body, name) is { } value) d.Extras[name] = value.DeepClone();
        if (Json.Str(d.Extras, "guest_json") is { } guest && Json.Get(body, "guest_sha256") is null)
            d.Extras["guest_sha256"] = Json.Sha256Hex(guest);
        d.Touch();
        return new { device_id = d.DeviceId, desired_version = d.Version.ToString(CultureInfo.InvariantCulture), config_fingerprint = d.Fingerprint };
    });

    public IResult QueueCommand(JsonNode? body)
    {
        if (Json.Str(body, "type") is not { Length: > 0 } type) return Error(400, "invalid_command");
        var ttl = TimeSpan.FromSeconds(Json.Long(body, "ttl_seconds") ?? 3600);
        var parameters = Json.Get(body, "params") as JsonObject ?? new JsonObject();
        return ForTargets(body, d =>
        {
            var now = DateTimeOffset.UtcNow;
            var command = new Command(Guid.NewGuid().ToString("D"), type, (JsonObject)parameters.DeepClone(), now, now + ttl);
            d.Commands.Add(command);
            return new { device_id = d.DeviceId, command_id = command.Id };
        });
    }

    public IResult CancelCommand(JsonNode? body)
    {
        var id = Json.Str(body, "command_id");
        var command = _devices.Values.SelectMany(d => d.Commands).FirstOrDefault(x => x.Id == id);
        if (command is null) return Error(404, "unknown_command");
        if (command.Status != "created") return Error(409, "command_finished");
        command.Status = "cancelled";
        return Reply(new { command_id = id, status = command.Status });
    }

    /// <summary>Stores a PBKDF2-SHA256 verifier of the PIN (the hex salt text is the salt); a null PIN clears it.</summary>
    public IResult SetServicePin(JsonNode? body)
    {
        var pin = Json.Str(body, "pin");
        if (pin is not null && pin.Length == 0) return Error(400, "invalid_pin");
        return ForTargets(body, d =>
        {
            if (pin is null) d.Pin = null;
            else
            {
                const int iterations = 120_000;
                var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), Encoding.UTF8.GetBytes(salt), iterations, HashAlgorithmName.SHA256, 32);
                d.Pin = new JsonObject
                {
                    ["algo"] = "pbkdf2-sha256", ["iterations"] = iterations, ["salt"] = salt,
                    ["hash"] = Convert.ToHexString(hash).ToLowerInvariant(),
                };
            }
            d.Grants.Clear();
            return new { device_id = d.DeviceId, pin_set = d.Pin is not null };
        });
    }

    /// <summary>The one way an intent becomes paid: the test's own call.</summary>
    public IResult MarkIntentPaid(JsonNode? body)
    {
        var id = Json.Str(body, "intent_id");
        var device = _devices.Values.FirstOrDefault(d => id is not null && d.Intents.ContainsKey(id));
        if (device is null) return Error(404, "intent_unknown");
        var intent = device.Intents[id!];
        if (intent.Status == "canceled") return Error(409, "intent_canceled");
        if (intent.Credit is null)
        {
            intent.Credit = new Credit(Guid.NewGuid().ToString("D"), "qr", intent.Offer.AmountCents, DateTimeOffset.UtcNow, null);
            device.Credits[intent.Credit.Id] = intent.Credit;
            intent.Status = "paid";
        }
        return Reply(new { intent_id = id, status = intent.Status, credit_id = intent.Credit.Id });
    }

    /// <summary>Whether Nayax pulses of the device become credits; off until a test turns it on.</summary>
    public IResult AcceptPulses(JsonNode? body) => ForTargets(body, d =>
    {
        d.AcceptPulses = Json.Flag(body, "accept");
        return new { device_id = d.DeviceId, accept = d.AcceptPulses };
    });

    public IResult RequestScreenshot(JsonNode? body) => ForTargets(body, d =>
    {
        var id = Guid.NewGuid().ToString("D");
        d.ScreenshotRequests.Add(id);
        return new { device_id = d.DeviceId, request_id = id };
    });

    public IResult SetDesigns(JsonNode? body) => ForTargets(body, d =>
    {
        if (Json.Get(body, "templates") is JsonArray templates) d.Templates = (JsonArray)templates.DeepClone();
        if (Json.Get(body, "screens") is JsonArray screens) d.Screens = (JsonArray)screens.DeepClone();
        return new { device_id = d.DeviceId, templates = d.Templates.Count, screens = d.Screens.Count };
    });

    /// <summary>
    /// Queues a command for the booth's remote poll and/or leases a view: view "camera" or "screen"
    /// for seconds (default 60), with an optional WHIP endpoint and token; end:true ends the lease.
    /// </summary>
    public IResult QueueRemote(JsonNode? body)
    {
        var command = Json.Str(body, "command");
        var kind = Json.Str(body, "view");
        if (command is { Length: 0 } || kind is not (null or "camera" or "screen")) return Error(400, "invalid_remote");
        return ForTargets(body, d =>
        {
            if (command is not null) d.RemoteCommands.Enqueue(command);
            if (Json.Flag(body, "end")) d.View = null;
            if (kind is not null)
                d.View = new RemoteView(kind, DateTimeOffset.UtcNow.AddSeconds(Json.Long(body, "seconds") ?? 60),
                    Json.Str(body, "endpoint"), Json.Str(body, "token"));
            return new { device_id = d.DeviceId, queued = d.RemoteCommands.Count, view = d.View?.Kind, ends_at = d.View?.EndsAt };
        });
    }

    /// <summary>Sets (blocked:true, with a scope) or lifts the admin block the heartbeat and config replies carry.</summary>
    public IResult SetBlock(JsonNode? body) => ForTargets(body, d =>
    {
        d.Blocked = Json.Flag(body, "blocked");
        d.BlockScope = d.Blocked ? Json.Str(body, "scope") : null;
        return new { device_id = d.DeviceId, blocked = d.Blocked, scope = d.BlockScope };
    });

    public IResult State() => Reply(new
    {
        devices = _devices.Values.Select(d => new Dictionary<string, object?>
        {
            ["device_key"] = d.DeviceKey, ["status"] = d.Status, ["enrollment_id"] = d.EnrollmentId,
            ["pairing_code"] = d.Status == "pending" ? d.PairingCode : null,
            ["device_id"] = d.DeviceId, ["tenant_id"] = d.TenantId, ["app_version"] = d.AppVersion,
            ["last_heartbeat_at"] = d.LastHeartbeatAt,
            ["desired_version"] = d.Version.ToString(CultureInfo.InvariantCulture), ["applied_version"] = d.AppliedVersion,
            ["ack_status"] = d.AckStatus, ["ack_error"] = d.AckError, ["extras"] = d.Extras.DeepClone(),
            ["blocked"] = d.Blocked, ["block_scope"] = d.BlockScope, ["remote_runtime"] = d.RemoteRuntime,
            ["view"] = d.View is { } v ? new { kind = v.Kind, ends_at = v.EndsAt } : null,
            ["remote_commands"] = d.RemoteCommands.ToList(), ["frames"] = d.Frames.ToDictionary(f => f.Key, f => f.Value.DeepClone()),
            ["commands"] = d.Commands.Select(x => new { command_id = x.Id, type = x.Type, status = x.StatusAt(DateTimeOffset.UtcNow), error = x.Error, result = x.Result?.DeepClone() }).ToList(),
            ["cash_receipts"] = d.Ledger.Values.Select(r => r.Receipt.DeepClone()).ToList(),
            ["pulses"] = d.Pulses.ToDictionary(p => p.Key, p => p.Value.DeepClone()),
            ["intents"] = d.Intents.Values.Select(i => new { intent_id = i.Id, status = i.Status, amount_cents = i.Offer.AmountCents, credit_id = i.Credit?.Id }).ToList(),
            ["credits"] = d.Credits.Values.Select(x => new { credit_id = x.Id, source = x.Source, amount_cents = x.AmountCents, state = x.State, session_id = x.SessionId }).ToList(),
            ["screenshots"] = d.Screenshots.ToDictionary(s => s.Key, s => s.Value.DeepClone()),
            ["uploads"] = d.Uploads.Values.Select(u => new { key = u.Key, received = u.Data.Length, total = u.Total, complete = u.Receipt is not null }).ToList(),
            ["sessions"] = d.SessionPayloads.Keys.ToList(),
            ["recovery_key"] = d.RecoveryKey,
        }).ToList(),
    });
}
