// A plain stand-in for the CydaTro cloud backend, for local runs and tests: the service PIN,
// sessions, payment intents, credits, Nayax pulses, share links and AI jobs. It is no payment
// provider: an intent stays unpaid and a pulse grants nothing until an operator call says so.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CydaTro.Stubs.Cloud;

public sealed partial class Cloud
{
    public static readonly TimeSpan GrantTtl = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan PulseCreditTtl = TimeSpan.FromMinutes(10);

    /// <summary>An empty body fetches the verifier; a body with a PIN trades it for a service grant.</summary>
    public IResult ServicePin(Call c)
    {
        var d = c.Device;
        if (c.Raw.Length == 0)
            return d.Pin is null ? Reply(new { ok = false, reason = "not_set" }) : Reply(new { ok = true, verifier = d.Pin.DeepClone() });
        if (d.Pin is null) return Reply(new { ok = false, reason = "not_set" });
        var pin = Json.Str(c.Body, "pin");
        var expected = Convert.FromHexString(Json.Str(d.Pin, "hash")!);
        var actual = string.IsNullOrEmpty(pin) ? [] : Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin),
            Encoding.UTF8.GetBytes(Json.Str(d.Pin, "salt")!), (int)Json.Long(d.Pin, "iterations")!, HashAlgorithmName.SHA256, 32);
        if (!CryptographicOperations.FixedTimeEquals(actual, expected)) return Reply(new { ok = false, reason = "wrong_pin" });
        var grant = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        d.Grants[grant] = c.Now + GrantTtl;
        return Reply(new { ok = true, grant });
    }

    public IResult PaymentService(Call c)
    {
        var d = c.Device;
        if (!d.Grant(Json.Str(c.Body, "grant"), c.Now)) return Reply(new { ok = false, reason = "grant_invalid" });
        if (Json.Str(c.Body, "resume_credit_id") is { } resume)
        {
            if (!d.Credits.TryGetValue(resume, out var credit)) return Reply(new { ok = false, reason = "credit_unknown" });
            if (credit.State == "claimed") return Reply(new { ok = true, result = "already_started" });
            credit.State = "claimable";
            return Reply(new { ok = true, result = "ready" });
        }
        var today = c.Now.UtcDateTime.Date;
        var rows = d.Credits.Values.Where(x => x.At.UtcDateTime.Date == today).OrderBy(x => x.At).ToList();
        return Reply(new
        {
            ok = true,
            totalCents = rows.Sum(x => x.AmountCents),
            day = today.ToString("yyyy-MM-dd"),
            timeZone = "UTC",
            payments = rows.Select(x => new
            {
                creditId = x.Id, source = x.Source, amountCents = x.AmountCents, at = x.At,
                status = x.State, canResume = x.State != "claimed",
            }).ToList(),
        });
    }

    /// <summary>
    /// A body with a "session" object queues the session's metadata for its media; one with a
    /// start_key registers a free session; otherwise it prices a guest plan.
    /// </summary>
    public IResult Session(Call c)
    {
        var d = c.Device;
        var sessionId = Json.Str(c.Body, "session_id");
        if (string.IsNullOrWhiteSpace(sessionId)) return Error(400, "invalid_session");
        if (Json.Get(c.Body, "session") is JsonObject payload)
        {
            if (Json.Str(payload, "sessionId") != sessionId) return Error(400, "invalid_session");
            if (d.SessionPayloads.TryGetValue(sessionId, out var known) && ImmutableFacts(known) != ImmutableFacts(payload))
                return Error(409, "session_conflict");
            d.SessionPayloads[sessionId] = payload.DeepClone();
            return Reply(new { ok = true, session_id = sessionId });
        }
        if (Json.Str(c.Body, "start_key") is { } startKey)
        {
            if (d.Sessions.TryGetValue(sessionId, out var known) && known != startKey)
                return Reply(new { ok = false, reason = "session_conflict" });
            d.Sessions[sessionId] = startKey;
            return Reply(new { ok = true, session_id = sessionId });
        }
        if (Json.Get(c.Body, "plan") is not JsonObject plan || Json.Str(plan, "descriptorId", "DescriptorId") is not { } descriptor)
            return Error(400, "invalid_plan");
        var productId = Json.Str(Json.Get(plan, "selection", "Selection"), "productId", "ProductId");
        var product = (Json.Get(Json.Get(plan, "catalog", "Catalog"), "products", "Products") as JsonArray)?
            .FirstOrDefault(p => Json.Str(p, "id", "Id") == productId);
        if (product is null || Json.Long(product, "priceCents", "PriceCents") is not { } price || price < 0)
            return Reply(new { ok = false, reason = "product_unknown" });
        var offer = new Offer(descriptor, sessionId, Json.Sha256Hex(plan.ToJsonString()), (int)price);
        d.Offers[descriptor] = offer;
        return Reply(new { ok = true, descriptor_id = descriptor, plan_hash = offer.PlanHash, amount_cents = offer.AmountCents });
    }

    public IResult SessionStatus(Call c)
    {
        var sessionId = c.Request.Query["session_id"].ToString();
        var found = c.Device.SessionPayloads.TryGetValue(sessionId, out var payload);
        return Reply(new { session_id = sessionId, found, immutable_facts = found ? ImmutableFacts(payload!) : "" });
    }

    /// <summary>The facts of a queued session that may never change, in the order and spelling SessionReceiptRules uses.</summary>
    private static string ImmutableFacts(JsonNode session)
    {
        JsonNode? Copy(string name) => Json.Get(session, name)?.DeepClone();
        var plan = Json.Get(session, "guestPlan");
        return new JsonArray(Copy("photoCount"), 1, Copy("templateId"), Copy("templateVersion"), Copy("kind"),
            Copy("styleId"), Copy("styleVersion"), plan is null ? null : new JsonObject
            {
                ["descriptorId"] = Json.Get(plan, "descriptorId")?.DeepClone(),
                ["serverHash"] = Json.Get(plan, "serverHash")?.DeepClone(),
                ["selection"] = Json.Get(plan, "selection")?.DeepClone(),
            }).ToJsonString(Json.Options);
    }

    public IResult MediaStatus(Call c)
    {
        var key = c.Request.Query["key"].ToString();
        var upload = c.Device.Uploads.GetValueOrDefault(key);
        return Reply(new { received = upload?.Data.Length ?? 0, complete = upload?.Receipt is not null, receipt = upload?.Receipt?.DeepClone() });
    }

    /// <summary>Appends one chunk at the offset the server holds; a complete file must match its SHA-256.</summary>
    public IResult MediaChunk(Call c)
    {
        var d = c.Device;
        string? H(string name) => c.Request.Headers.TryGetValue(name, out var v) && !string.IsNullOrEmpty(v) ? v.ToString() : null;
        if (H("x-upload-key") is not { } key || !long.TryParse(H("x-upload-offset"), out var offset)
            || !long.TryParse(H("x-upload-total"), out var total) || total <= 0 || H("x-upload-sha256") is not { } sha
            || H("x-upload-role") is not { } role || H("x-upload-session") is not { } session)
            return Error(400, "invalid_upload_headers");
        int? index = role is "photo" or "filtered" && int.TryParse(H("x-upload-index"), out var n) ? n : null;
        if (!d.Uploads.TryGetValue(key, out var upload))
            d.Uploads[key] = upload = new Upload(key, total, sha, role, index, session);
        if (upload.Total != total || !string.Equals(upload.Sha256, sha, StringComparison.OrdinalIgnoreCase)
            || upload.Role != role || upload.Session != session)
            return Error(400, "upload_identity_changed");
        if (upload.Receipt is not null)
            return Reply(new { received = upload.Data.Length, complete = true, receipt = upload.Receipt.DeepClone() });
        if (offset != upload.Data.Length)
            return Error(409, "offset_mismatch", new JsonObject { ["received"] = upload.Data.Length, ["complete"] = false });
        if (offset + c.Raw.Length > total) return Error(400, "chunk_exceeds_total");
        upload.Data.Write(c.Raw);
        if (upload.Data.Length == total)
        {
            var actual = Convert.ToHexString(SHA256.HashData(upload.Data.ToArray()));
            if (!string.Equals(actual, sha, StringComparison.OrdinalIgnoreCase))
            {
                d.Uploads.Remove(key);
                return Error(422, "media_hash_mismatch", new JsonObject { ["received"] = 0, ["complete"] = false });
            }
            // A primary file publishes the session's share: under the code reserved for it, else
            // under the booth's code, else a new one. A code other than the reserved one publishes nothing.
            var published = false;
            if (H("x-upload-primary") == "1")
            {
                var code = H("x-upload-share-code");
                if (!d.Shares.TryGetValue(session, out var reserved)) d.Shares[session] = reserved = code ?? Json.Code(6);
                published = code is null || code == reserved;
            }
            upload.Receipt = new JsonObject
            {
                ["key"] = key, ["session_id"] = session, ["role"] = role, ["index"] = index, ["sha256"] = sha,
                ["size"] = total, ["share_published"] = published, ["guard"] = null,
            };
        }
        return Reply(new { received = upload.Data.Length, complete = upload.Receipt is not null, receipt = upload.Receipt?.DeepClone() });
    }

    private JsonObject IntentReply(Intent i, string baseUrl)
    {
        var paid = i.Credit is not null;
        var creditState = i.Credit?.State ?? "none";
        return new JsonObject
        {
            ["ok"] = true, ["intentId"] = i.Id, ["providerId"] = "local-" + i.Id[..8],
            ["checkoutUrl"] = $"{baseUrl}/checkout/{i.Id}", ["paid"] = paid, ["creditState"] = creditState,
            ["reason"] = null, ["status"] = i.Status,
            ["retirementConfirmed"] = i.Status == "canceled" || (paid && creditState == "review"),
            ["blocks"] = new JsonArray(), ["presentation"] = "qr", ["amountCents"] = i.Offer.AmountCents,
            ["guestDescriptor"] = i.Offer.Descriptor, ["guestPlanHash"] = i.Offer.PlanHash,
        };
    }

    public IResult PaymentIntent(Call c)
    {
        var d = c.Device;
        var baseUrl = $"{c.Request.Scheme}://{c.Request.Host}";
        if (Json.Str(c.Body, "create") is { } descriptor)
        {
            var existing = d.Intents.Values.FirstOrDefault(i => i.Offer.Descriptor == descriptor && i.Status != "canceled");
            if (Json.Str(c.Body, "guest_descriptor") is { } guest)
            {
                // Reading a retained intent: the plan must be the one priced, and nothing is created.
                if (guest != descriptor || !d.Offers.TryGetValue(descriptor, out var offer)
                    || offer.PlanHash != Json.Str(c.Body, "guest_plan_hash"))
                    return Reply(new { ok = false, reason = "guest_plan_mismatch" });
                return existing is not null ? Reply(IntentReply(existing, baseUrl)) : Reply(new
                {
                    ok = true, intentId = descriptor, providerId = (string?)null, checkoutUrl = (string?)null,
                    paid = false, creditState = "none", status = "canceled", retirementConfirmed = true,
                    guestDescriptor = descriptor, guestPlanHash = offer.PlanHash,
                });
            }
            if (existing is not null) return Reply(IntentReply(existing, baseUrl));
            if (!d.Offers.TryGetValue(descriptor, out var priced)) return Reply(new { ok = false, reason = "descriptor_unknown" });
            if (priced.AmountCents <= 0) return Reply(new { ok = false, reason = "nothing_to_pay" });
            var intent = new Intent(Guid.NewGuid().ToString("D"), priced);
            d.Intents[intent.Id] = intent;
            return Reply(IntentReply(intent, baseUrl));
        }
        if (Json.Str(c.Body, "intent") is not { } id)
            return Reply(new { ok = true, intentId = (string?)null, paid = false, creditState = "none", status = "not_created", retirementConfirmed = true });
        if (!d.Intents.TryGetValue(id, out var found)) return Reply(new { ok = false, reason = "intent_unknown" });
        if (Json.Flag(c.Body, "review_creditless"))
        {
            if (found.Credit is null) found.Status = "canceled";
            else if (found.Credit.State != "claimed") found.Credit.State = "review";
        }
        else if (Json.Flag(c.Body, "cancel") && found.Credit is null)
            found.Status = "canceled";
        return Reply(IntentReply(found, baseUrl));
    }

    public IResult CreditClaim(Call c)
    {
        var d = c.Device;
        var startKey = Json.Str(c.Body, "start_key");
        var sessionId = Json.Str(c.Body, "session_id");
        Credit? credit;
        if (Json.Str(c.Body, "terminal_credit_id") is { } terminalId)
        {
            if (!d.Credits.TryGetValue(terminalId, out credit) || credit.Source != "nayax")
                return Reply(new { ok = false, reason = "credit_unknown", terminal_protocol = 1 });
        }
        else if (Json.Str(c.Body, "qr_intent_id") is { } intentId && d.Intents.TryGetValue(intentId, out var intent))
        {
            if (intent.Credit is null) return Reply(new { ok = false, reason = "not_paid" });
            if (Json.Str(c.Body, "guest_descriptor") is { } g && g != intent.Offer.Descriptor
                || Json.Str(c.Body, "guest_plan_hash") is { } h && h != intent.Offer.PlanHash)
                return Reply(new { ok = false, reason = "guest_plan_mismatch" });
            credit = intent.Credit;
        }
        else
            return Reply(new { ok = false, reason = "intent_unknown" });
        if (startKey is null || sessionId is null) return Reply(new { ok = false, reason = "invalid_claim" });
        if (credit.ExpiresAt is { } until && c.Now >= until && credit.State != "claimed")
            return Reply(new { ok = false, reason = "credit_expired" });
        string idempotency;
        if (credit.State == "claimed")
        {
            if (credit.StartKey != startKey || credit.SessionId != sessionId) return Reply(new { ok = false, reason = "credit_already_claimed" });
            idempotency = "replayed";
        }
        else if (credit.State == "review")
            return Reply(new { ok = false, reason = "credit_in_review" });
        else
        {
            (credit.State, credit.StartKey, credit.SessionId) = ("claimed", startKey, sessionId);
            idempotency = "recorded";
        }
        return Reply(new { ok = true, credit_id = credit.Id, start_idempotency = idempotency, amount_cents = credit.AmountCents, terminal_protocol = 1 });
    }

    public IResult ShareReserve(Call c)
    {
        var d = c.Device;
        var sessionId = Json.Str(c.Body, "session_id");
        if (sessionId is null || !d.Sessions.ContainsKey(sessionId) && !d.SessionPayloads.ContainsKey(sessionId)
            && d.Credits.Values.All(x => x.SessionId != sessionId))
            return Error(404, "session_unknown");
        if (!d.Shares.TryGetValue(sessionId, out var code)) d.Shares[sessionId] = code = Json.Code(6);
        var published = d.Uploads.Values.Any(u => u.Session == sessionId && Json.Flag(u.Receipt, "share_published"));
        return Reply(new { status = published ? "published" : "reserved", linkId = sessionId, code });
    }

    public IResult NayaxPulse(Call c)
    {
        var d = c.Device;
        if (Json.Long(c.Body, "sequence") is not { } sequence) return Error(400, "invalid_pulse");
        var key = Json.Str(c.Body, "bridge_session") + "#" + sequence;
        if (d.Pulses.TryGetValue(key, out var seen))
        {
            var again = (JsonObject)seen.DeepClone();
            again["duplicate"] = true;
            return Reply(again);
        }
        var amount = Json.Long(c.Body, "amount_cents") ?? 0;
        JsonObject reply;
        if (amount <= 0) reply = new JsonObject { ["ok"] = false, ["reason"] = "invalid_amount" };
        else if (Json.Flag(c.Body, "test_mode")) reply = new JsonObject { ["ok"] = true, ["reason"] = "test_mode" };
        else if (!d.AcceptPulses) reply = new JsonObject { ["ok"] = false, ["reason"] = "terminal_not_enabled" };
        else
        {
            var credit = new Credit(Guid.NewGuid().ToString("D"), "nayax", (int)amount, c.Now, c.Now + PulseCreditTtl);
            d.Credits[credit.Id] = credit;
            reply = new JsonObject { ["ok"] = true, ["reason"] = null, ["credit_id"] = credit.Id, ["expires_at"] = credit.ExpiresAt!.Value.ToString("O") };
        }
        reply["duplicate"] = false;
        d.Pulses[key] = (JsonObject)reply.DeepClone();
        return Reply(reply);
    }

    /// <summary>Checks the job against its claimed credit and source; this stand-in runs no AI, so jobs stay accepted.</summary>
    public IResult AiJob(Call c)
    {
        var d = c.Device;
        var sessionId = Json.Str(c.Body, "session_id");
        var creditId = Json.Str(c.Body, "credit_id");
        JsonObject Refuse(string reason) => new() { ["job_id"] = null, ["state"] = "rejected", ["reason"] = reason, ["retryable"] = false };
        if (creditId is null || !d.Credits.TryGetValue(creditId, out var credit) || credit.State != "claimed" || credit.SessionId != sessionId)
            return Reply(Refuse("credit_not_bound"), 403);
        var sha = Json.Str(c.Body, "source_sha256");
        if (Json.Str(c.Body, "source_b64") is { } source)
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(source); }
            catch (FormatException) { return Reply(Refuse("source_invalid"), 400); }
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha, StringComparison.OrdinalIgnoreCase))
                return Reply(Refuse("source_sha256_mismatch"), 400);
        }
        var jobKey = string.Join("|", sessionId, Json.Long(c.Body, "capture_index"), Json.Long(c.Body, "capture_round"), Json.Str(c.Body, "style_id"));
        if (!d.AiJobs.TryGetValue(jobKey, out var jobId)) d.AiJobs[jobKey] = jobId = Guid.NewGuid().ToString("D");
        return Reply(new { job_id = jobId, state = "accepted", reason = "queued", retryable = false });
    }

    /// <summary>What the local checkout link shows: the intent's state, unpaid until an operator call marks it paid.</summary>
    public IResult Checkout(string id)
    {
        lock (_gate)
        {
            var intent = _devices.Values.SelectMany(d => d.Intents.Values).FirstOrDefault(i => i.Id == id);
            return intent is null ? Error(404, "intent_unknown")
                : Reply(new { intentId = intent.Id, status = intent.Status, paid = intent.Credit is not null, amountCents = intent.Offer.AmountCents });
        }
    }
}
