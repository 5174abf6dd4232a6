// A plain stand-in for the CydaTro cloud backend, for local runs and tests: enrollment, the
// signature check every device call passes, and the config, command, heartbeat, cash-ledger,
// remote and screen calls. Every reply is computed from what was sent and from the operator calls.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CydaTro.Stubs.Cloud;

/// <summary>One authenticated device call: the enrolled device, the raw body and its JSON, if any.</summary>
public sealed record Call(Device Device, byte[] Raw, JsonNode? Body, HttpRequest Request, DateTimeOffset Now);

public sealed partial class Cloud
{
    public static readonly TimeSpan PairingTtl = TimeSpan.FromMinutes(15);
    private readonly object _gate = new();
    private readonly Dictionary<string, Device> _devices = new(StringComparer.Ordinal);

    public static IResult Reply(object? body, int status = 200) => Results.Json(body, Json.Options, statusCode: status);

    public static IResult Error(int status, string code, JsonObject? extra = null)
    {
        var o = extra ?? new JsonObject();
        o["error"] = code;
        return Reply(o, status);
    }

    private static async Task<byte[]> ReadBodyAsync(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Wraps a handler so it runs only for a correctly signed call of an enrolled device. Media
    /// chunks are signed over an empty body (their file is bound by x-upload-sha256), so
    /// <paramref name="bodySigned"/> is false for them.
    /// </summary>
    public RequestDelegate Signed(Func<Call, IResult> handler, bool bodySigned = true) => async ctx =>
    {
        var raw = await ReadBodyAsync(ctx.Request);
        IResult result;
        lock (_gate) result = Authenticate(ctx.Request, raw, bodySigned, out var call) ?? handler(call!);
        await result.ExecuteAsync(ctx);
    };

    private IResult? Authenticate(HttpRequest request, byte[] raw, bool bodySigned, out Call? call)
    {
        call = null;
        var now = DateTimeOffset.UtcNow;
        var headers = DeviceHeaders.Read(request);
        if (headers is null) return Error(401, "signature_headers_missing");
        if (headers.ShapeError(now) is { } shape) return Error(401, shape);
        if (!_devices.TryGetValue(headers.DeviceKey, out var device)) return Error(401, "unknown_device");
        if (!headers.Verify(device.PublicKey, request, bodySigned ? raw : [])) return Error(401, "bad_signature");
        if (!TakeNonce(device, headers.Nonce, now)) return Error(401, "replay");
        if (device.Status != "enrolled") return Error(403, "not_enrolled", new JsonObject { ["status"] = device.Status });
        JsonNode? body = null;
        if (raw.Length > 0 && request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
        {
            try { body = JsonNode.Parse(raw); }
            catch (JsonException) { return Error(400, "invalid_json"); }
        }
        call = new Call(device, raw, body, request, now);
        return null;
    }

    /// <summary>False when this nonce was already used by the device within the replay window.</summary>
    private static bool TakeNonce(Device device, string nonce, DateTimeOffset now)
    {
        foreach (var old in device.Nonces.Where(n => now - n.Value > 2 * DeviceHeaders.MaxSkew).Select(n => n.Key).ToList())
            device.Nonces.Remove(old);
        return device.Nonces.TryAdd(nonce, now);
    }

    public async Task EnrollAsync(HttpContext ctx)
    {
        var raw = await ReadBodyAsync(ctx.Request);
        IResult result;
        lock (_gate) result = Enroll(ctx.Request, raw);
        await result.ExecuteAsync(ctx);
    }

    private IResult Enroll(HttpRequest request, byte[] raw)
    {
        var now = DateTimeOffset.UtcNow;
        var headers = DeviceHeaders.Read(request);
        if (headers is null) return Error(401, "signature_headers_missing");
        if (headers.ShapeError(now) is { } shape) return Error(401, shape);
        JsonNode? body;
        try { body = JsonNode.Parse(raw); }
        catch (JsonException) { return Error(400, "invalid_json"); }
        if (Json.Str(body, "device_key") != headers.DeviceKey) return Error(401, "device_key_mismatch");
        if ((Json.Str(body, "algo") ?? "ed25519") != "ed25519") return Error(400, "unsupported_algo");
        if (DeviceHeaders.DecodePublicKey(Json.Str(body, "public_key")) is not { } publicKey)
            return Error(400, "invalid_public_key");
        string[] required = ["installation_id", "platform", "installation_role", "app_version"];
        if (required.Any(name => string.IsNullOrWhiteSpace(Json.Str(body, name))))
            return Error(400, "invalid_enroll_request");
        if (!headers.Verify(publicKey, request, raw)) return Error(401, "bad_signature");
        if (_devices.TryGetValue(headers.DeviceKey, out var device) && !device.PublicKey.SequenceEqual(publicKey))
            return Error(409, "key_conflict");
        device ??= new Device(headers.DeviceKey, publicKey);
        if (!TakeNonce(device, headers.Nonce, now)) return Error(401, "replay");
        if (_devices.TryAdd(device.DeviceKey, device)) device.Touch(raise: false);
        device.InstallationId = Json.Str(body, "installation_id")!;
        device.Platform = Json.Str(body, "platform")!;
        device.InstallationRole = Json.Str(body, "installation_role")!;
        device.AppVersion = Json.Str(body, "app_version")!;
        if (device.Status == "pending" && (device.PairingCode.Length == 0 || now >= device.PairingExpiresAt))
        {
            // Six digits, as the pairing screen shows and its QR encodes them; unique among pending booths.
            do device.PairingCode = Json.Code(6, "0123456789");
            while (_devices.Values.Any(x => x != device && x.Status == "pending" && x.PairingCode == device.PairingCode));
            device.PairingExpiresAt = now + PairingTtl;
        }
        var pending = device.Status == "pending";
        return Reply(new Dictionary<string, object?>
        {
            ["status"] = device.Status,
            ["enrollment_id"] = device.EnrollmentId,
            ["pairing_code"] = pending ? device.PairingCode : null,
            ["pairing_expires_at"] = pending ? device.PairingExpiresAt : null,
            ["device_id"] = device.DeviceId,
            ["tenant_id"] = device.TenantId,
            // This stand-in holds no licences, so any code the booth hands in is refused.
            ["license_error"] = Json.Str(body, "license_code") is null ? null : "license_invalid",
        });
    }

    private static JsonObject Block(Device d, DateTimeOffset now) =>
        new() { ["blocked"] = d.Blocked, ["scope"] = d.Blocked ? d.BlockScope : null, ["checked_at"] = now };

    public IResult Heartbeat(Call c)
    {
        var d = c.Device;
        d.LastHeartbeatAt = c.Now;
        d.AppVersion = Json.Str(c.Body, "app_version") ?? d.AppVersion;
        d.ReportedVersion = Json.Str(Json.Get(c.Body, "config"), "applied_version") ?? d.ReportedVersion;
        var applied = d.ReportedVersion ?? d.AppliedVersion;
        return Reply(new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["heartbeat_seconds"] = 30,
            ["desired_version"] = d.Version.ToString(CultureInfo.InvariantCulture),
            ["config_stale"] = applied != d.Version.ToString(CultureInfo.InvariantCulture),
            ["server_time"] = c.Now,
            ["block"] = Block(d, c.Now),
        });
    }

    public IResult Config(Call c)
    {
        var d = c.Device;
        var version = d.Version.ToString(CultureInfo.InvariantCulture);
        var o = new JsonObject
        {
            ["desired_version"] = version,
            ["config"] = d.Config.DeepClone(),
            ["config_fingerprint"] = d.Fingerprint,
            ["apply_status"] = d.AppliedVersion == version ? "applied" : "pending",
            ["issued_at"] = c.Now,
            ["block"] = Block(d, c.Now),
        };
        foreach (var (name, value) in d.Extras)
            if (name != "event_id") o[name] = value?.DeepClone();
        // The licence this stand-in reports never grants guest use.
        o["license"] = new JsonObject
        {
            ["applies"] = true,
            ["guest_allowed"] = false,
            ["block"] = "no_license",
            ["message"] = "Geen licentie: lokale stand-in van de cloud.",
            ["checked_at"] = c.Now,
        };
        return Reply(o);
    }

    public IResult ConfigAck(Call c)
    {
        var d = c.Device;
        var version = d.Version.ToString(CultureInfo.InvariantCulture);
        var status = Json.Str(c.Body, "status");
        var received = Json.Str(c.Body, "received_version");
        var fingerprint = Json.Str(c.Body, "config_fingerprint");
        bool conflict;
        if (status == "applied")
        {
            var appliedVersion = Json.Str(c.Body, "applied_version");
            conflict = appliedVersion != version || (fingerprint is not null && fingerprint != d.Fingerprint);
            if (!conflict) d.AppliedVersion = appliedVersion;
        }
        else if (status == "pending")
            conflict = received != version;
        else
            return Error(400, "invalid_status");
        d.AckStatus = status;
        d.AckError = Json.Str(c.Body, "error");
        return Reply(new Dictionary<string, object?>
        {
            ["ok"] = true, ["desired_version"] = version, ["applied_version"] = d.AppliedVersion, ["conflict"] = conflict,
        });
    }

    public IResult ConfigPatch(Call c)
    {
        var d = c.Device;
        var changeId = Json.Str(c.Body, "change_id");
        if (string.IsNullOrWhiteSpace(changeId) || Json.Get(c.Body, "changes") is not JsonObject changes)
            return Error(400, "invalid_patch");
        if (d.Patches.TryGetValue(changeId, out var stored))
            return Reply(new { status = "stored", desired_version = stored });
        var current = d.Version.ToString(CultureInfo.InvariantCulture);
        if (Json.Str(c.Body, "base_version") != current)
            return Reply(new { status = "conflict", desired_version = current }, 409);
        if (changes.FirstOrDefault(p => !PatchTargets.ContainsKey(p.Key)) is { Key: { } unknown })
            return Error(400, "unknown_change", new JsonObject { ["change"] = unknown });
        foreach (var (name, value) in changes)
        {
            SetPath(d.Extras, PatchTargets[name], value?.DeepClone());
            if (name == "lighting_openrgb" && Json.Flag(changes, name)) SetPath(d.Extras, ["lighting", "provider"], "openrgb_sdk");
        }
        d.Touch();
        d.Patches[changeId] = d.Version.ToString(CultureInfo.InvariantCulture);
        return Reply(new { status = "stored", desired_version = d.Patches[changeId] });
    }

    /// <summary>Where each change the booth's service menu sends lands in the config reply it reads.</summary>
    private static readonly Dictionary<string, string[]> PatchTargets = new(StringComparer.Ordinal)
    {
        ["print_copies"] = ["printer", "copies"],
        ["print_cut_mode"] = ["printer", "cut_mode"],
        ["printer_name"] = ["printer", "selected_name"],
        ["pay_mode"] = ["experience", "payment", "mode"],
        ["lighting_openrgb"] = ["lighting", "enabled"],
    };

    /// <summary>Sets root.a.b.c = value, making the objects on the way.</summary>
    private static void SetPath(JsonObject root, string[] path, JsonNode? value)
    {
        foreach (var name in path[..^1])
        {
            if (root[name] is not JsonObject next) root[name] = next = new JsonObject();
            root = next;
        }
        root[path[^1]] = value;
    }

    public IResult Commands(Call c)
    {
        var open = c.Device.Commands.Where(x => x.StatusAt(c.Now) == "created").Select(x => new Dictionary<string, object?>
        {
            ["command_id"] = x.Id, ["type"] = x.Type, ["params"] = x.Params.DeepClone(),
            ["created_at"] = x.CreatedAt, ["expires_at"] = x.ExpiresAt,
        });
        return Reply(new { commands = open.ToList() });
    }

    public IResult CommandAck(Call c)
    {
        var id = Json.Str(c.Body, "command_id");
        var status = Json.Str(c.Body, "status");
        if (string.IsNullOrWhiteSpace(status)) return Error(400, "invalid_ack");
        if (c.Device.Commands.FirstOrDefault(x => x.Id == id) is not { } command) return Error(404, "unknown_command");
        // A command already finished with another outcome keeps its first one.
        if (command.Status is not ("created" or "running") && command.Status != status) return Error(409, "ack_conflict");
        command.Status = status;
        command.Error = Json.Str(c.Body, "error");
        command.Result = Json.Get(c.Body, "result")?.DeepClone();
        return Reply(new { ok = true, command_id = command.Id, status });
    }

    public IResult CommandStatus(Call c)
    {
        if (Json.Get(c.Body, "command_ids") is not JsonArray ids || ids.Count > 20) return Error(400, "invalid_command_ids");
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var id in ids.Select(i => i?.GetValueKind() == JsonValueKind.String ? i.GetValue<string>() : null).OfType<string>())
            if (c.Device.Commands.FirstOrDefault(x => x.Id == id) is { } command)
                map[id] = command.StatusAt(c.Now);
        return Reply(map);
    }

    public IResult CashLedger(Call c)
    {
        if (Json.Get(c.Body, "items") is not JsonArray items) return Error(400, "invalid_items");
        var receipts = new JsonArray();
        foreach (var item in items)
            receipts.Add(CashItem(c.Device, item));
        return Reply(new JsonObject { ["receipts"] = receipts });
    }

    /// <summary>The receipt for one ledger item; the payload hash is recomputed the way CashLedgerPayload does.</summary>
    private static JsonObject CashItem(Device d, JsonNode? item)
    {
        var payload = Json.Get(item, "payload") as JsonObject;
        var id = Json.Str(payload, "id");
        var sha = Json.Str(item, "payload_sha256");
        var key = Json.Str(payload, "idempotency_key");
        JsonObject Receipt(string status, string? reason, long? effect = null, long? after = null) => new()
        {
            ["id"] = id, ["status"] = status, ["reason"] = reason,
            ["signed_effect_minor"] = effect, ["expected_after_minor"] = after,
            ["payload_sha256"] = sha, ["idempotency_key"] = key,
            ["booth_seq"] = Json.Long(item, "booth_seq"), ["booth_ref"] = Json.Str(payload, "booth_ref"),
        };
        if (payload is null || id is null || key is null || Json.Long(payload, "amount_minor") is not { } amount)
            return Receipt("rejected", "invalid_item");
        if (CashSha256(payload) != sha) return Receipt("rejected", "payload_sha256_mismatch");
        if (d.Ledger.TryGetValue(id, out var known))
        {
            if (known.PayloadSha256 != sha) return Receipt("conflict", "payload_changed");
            var again = (JsonObject)known.Receipt.DeepClone();
            again["status"] = "duplicate";
            return again;
        }
        if (d.LedgerKeys.TryGetValue(key, out var other) && other != id) return Receipt("conflict", "idempotency_key_reused");
        var kind = Json.Str(payload, "kind");
        long? effect = kind switch
        {
            "Opening" or "CashIn" or "Correction" => amount,
            "CashOut" or "Refund" => -amount,
            "Count" or "Closing" or "Credit" or "PaymentCaptured" or "RefundOut" or "VoidReceipt" => 0,
            _ => null,
        };
        if (effect is null) return Receipt("rejected", "unknown_kind");
        var drawer = Json.Str(payload, "booth_ref") + "|" + Json.Str(payload, "currency");
        var after = kind == "Opening" ? amount : d.Drawer.GetValueOrDefault(drawer) + effect.Value;
        d.Drawer[drawer] = after;
        var receipt = Receipt("accepted", null, effect, after);
        d.Ledger[id] = new CashRecord(sha!, (JsonObject)receipt.DeepClone());
        d.LedgerKeys[key] = id;
        return receipt;
    }

    /// <summary>Length-prefixed canonical form of a ledger payload, as the booth hashes it.</summary>
    public static string CashSha256(JsonObject payload)
    {
        string[] fields = ["id", "idempotency_key", "kind", "amount_minor", "currency", "booth_ref", "event_id",
            "operator_id", "operator_source", "reason", "corrects_entry_id", "created_utc"];
        var sb = new StringBuilder();
        foreach (var name in fields)
        {
            var value = name == "amount_minor"
                ? Json.Long(payload, name)?.ToString(CultureInfo.InvariantCulture)
                : Json.Str(payload, name);
            sb.Append(value is null ? "-\n" : $"{Encoding.UTF8.GetByteCount(value)}:{value}\n");
        }
        return Json.Sha256Hex(sb.ToString());
    }

    public IResult ScreenshotPending(Call c) => Reply(new { ids = c.Device.ScreenshotRequests.Take(5).ToList() });

    public IResult ScreenshotUpload(Call c)
    {
        var d = c.Device;
        var id = Json.Str(c.Body, "request_id");
        if (id is null || !d.ScreenshotRequests.Contains(id)) return Error(404, "unknown_request");
        var error = Json.Str(c.Body, "error");
        var image = Json.Str(c.Body, "image_base64");
        if (error is null)
        {
            if (image is null) return Error(400, "invalid_image");
            try { Convert.FromBase64String(image); }
            catch (FormatException) { return Error(400, "invalid_image"); }
        }
        d.ScreenshotRequests.Remove(id);
        d.Screenshots[id] = new JsonObject
        {
            ["width"] = Json.Long(c.Body, "width"), ["height"] = Json.Long(c.Body, "height"),
            ["bytes"] = image is null ? 0 : image.Length / 4 * 3, ["route"] = Json.Str(c.Body, "route"),
            ["error"] = error, ["at"] = c.Now,
        };
        return Reply(new { ok = true, result = error is null ? "stored" : "error_recorded" });
    }

    /// <summary>
    /// A poll gets the command an operator queued (once) and the view lease while it lasts; a frame
    /// is taken only for the leased view, numbered from 1 per stream as the booth numbers it.
    /// </summary>
    public IResult Remote(Call c)
    {
        var d = c.Device;
        var view = d.View is { } v && c.Now < v.EndsAt ? v : null;
        switch (Json.Str(c.Body, "kind"))
        {
            case "poll":
                d.RemoteRuntime = Json.Get(c.Body, "runtime")?.ToJsonString();
                return Reply(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["command"] = d.RemoteCommands.TryDequeue(out var command) ? command : null,
                    ["view"] = view is null ? null : new Dictionary<string, object?>
                    {
                        ["kind"] = view.Kind, ["endsAt"] = view.EndsAt.ToUnixTimeMilliseconds(),
                        ["endpoint"] = view.Endpoint, ["token"] = view.Token,
                    },
                });
            case "frame":
                var kind = Json.Str(c.Body, "view");
                if (Json.Long(c.Body, "seq") is not { } seq || seq < 1 || Json.Str(c.Body, "image") is not { } image)
                    return Error(400, "invalid_frame");
                if (view is null || view.Kind != kind) return Error(409, "no_view");
                var last = Json.Long(d.Frames.GetValueOrDefault(kind), "seq") ?? 0;
                if (seq != 1 && seq <= last) return Reply(new { ok = false, reason = "stale_frame", seq = last });
                d.Frames[kind] = new JsonObject
                {
                    ["seq"] = seq, ["frameId"] = Json.Str(c.Body, "frameId"), ["bytes"] = image.Length / 4 * 3,
                    ["screenshotedAt"] = Json.Long(c.Body, "screenshotedAt"), ["at"] = c.Now,
                };
                return Reply(new { ok = true, frameId = Json.Str(c.Body, "frameId"), seq });
            default:
                return Error(400, "unsupported_kind");
        }
    }

    public IResult DesignsGet(Call c) => Reply(new JsonObject
    {
        ["templates"] = c.Device.Templates.DeepClone(), ["screens"] = c.Device.Screens.DeepClone(),
    });

    public IResult DesignsSave(Call c)
    {
        var d = c.Device;
        static string? Id(JsonNode? n) => Json.Str(n, "id");
        var template = d.Templates.FirstOrDefault(t => Id(t) == Json.Str(c.Body, "templateId"));
        if (Json.Str(c.Body, "kind") == "assign")
        {
            if (template is null || d.Screens.All(s => Id(s) != Json.Str(c.Body, "screenId"))) return Error(404, "unknown_design");
            // The booth reads its start screen and strip from the config's experience.
            SetPath(d.Extras, ["experience", "screen"], d.Screens.First(s => Id(s) == Json.Str(c.Body, "screenId"))!.DeepClone());
            SetPath(d.Extras, ["experience", "template"], template.DeepClone());
            d.Touch();
            return Reply(new { status = "stored", desired_version = d.Version.ToString(CultureInfo.InvariantCulture) });
        }
        if (Json.Str(c.Body, "mode") == "copy" && Json.Str(c.Body, "copyId") is { Length: > 0 } copyId)
        {
            if (template is null) return Error(404, "unknown_design");
            if (d.Templates.All(t => Id(t) != copyId))
            {
                var copy = (JsonObject)template.DeepClone();
                copy["id"] = copyId;
                copy["name"] = Json.Str(c.Body, "name") ?? Json.Str(template, "name");
                copy["title"] = Json.Str(c.Body, "title");
                d.Templates.Add(copy);
            }
            return Reply(new { status = "stored" });
        }
        return Error(400, "invalid_design_payload");
    }

    /// <summary>
    /// The event set: event/config.json (the booth's identity, config fingerprint and asset_map,
    /// with the config document) and the tenant's assets under event/assets/. Every file also comes
    /// inline, since this server speaks plain http and the booth fetches relative asset URLs over https only.
    /// </summary>
    public IResult OfflineSet(Call c)
    {
        var d = c.Device;
        var assets = TenantAssets(d.TenantId).DistinctBy(a => a.LocalPath).ToList();
        var assetMap = new JsonObject();
        foreach (var asset in TenantAssets(d.TenantId)) assetMap[asset.Source] = "/" + asset.LocalPath;
        var config = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["tenant_id"] = d.TenantId, ["device_id"] = d.DeviceId, ["config_fingerprint"] = d.Fingerprint,
            ["asset_map"] = assetMap, ["config"] = d.Config.DeepClone(), ["extras"] = d.Extras.DeepClone(),
        }.ToJsonString());
        static Dictionary<string, object?> File(string path, byte[] bytes, string? url) => new()
        {
            ["path"] = path, ["size"] = bytes.Length,
            ["sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant(),
            ["url"] = url, ["inline_base64"] = Convert.ToBase64String(bytes),
        };
        var version = d.Version.ToString(CultureInfo.InvariantCulture);
        return Reply(new Dictionary<string, object?>
        {
            ["ok"] = true, ["schema"] = 1, ["version"] = version,
            ["tenant_id"] = d.TenantId, ["device_id"] = d.DeviceId,
            ["event_id"] = Json.Str(d.Extras, "event_id") ?? "event-" + version,
            ["config_fingerprint"] = d.Fingerprint,
            ["files"] = assets.Select(a => File(a.LocalPath, a.Bytes, a.Source.StartsWith("/api/public/booth/", StringComparison.Ordinal) ? a.Source : null))
                .Prepend(File("event/config.json", config, null)).ToList(),
        });
    }

    public IResult RecoveryKey(Call c)
    {
        var key = Json.Str(c.Body, "public_key");
        if (key is not { Length: 43 } || DeviceHeaders.DecodePublicKey(key) is null) return Error(400, "invalid_public_key");
        c.Device.RecoveryKey = key;
        return Reply(new { device_id = c.Device.DeviceId });
    }

    public IResult BrowserSession(Call c) =>
        Reply(new { ok = true, device_id = c.Device.DeviceId, tenant_id = c.Device.TenantId });
}
