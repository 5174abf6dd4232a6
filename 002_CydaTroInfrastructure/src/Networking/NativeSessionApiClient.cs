/*
 * Wraps each device-to-server call in a signed JSON POST and turns the JSON replies into typed
 * results for the session flow. Every public method builds a payload and goes through Post. Post
 * serializes the body once, signs that exact string with the device key, sends it under a
 * 15-second deadline and throws DeviceApiException on a non-success status. Guest preparation
 * stores the descriptor and plan hash per start key, and ClaimAsync later attaches them to the
 * claim for that key, so PrepareGuestAsync or SetGuestDescriptor must run before the claim. Str
 * and Flag read replies leniently, treating missing or mistyped fields as null or false.
 */
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;
using CydaTro.Core.Sessions;
using System.Text;
using System.Text.Json;

namespace CydaTro.Infrastructure.Networking;

/// Signed calls to the native session endpoints.
/// Claim returns the start right or the server's sanitized denial.
public sealed class NativeSessionApiClient : INativeSessionApi
{
    private readonly HttpClient _http;
    /// <summary>
    /// Awaited on every request inside the request deadline, so fetching the key counts against the
    /// 15 seconds.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _deviceKey;
    private readonly DeviceRequestSigner _signer;
    /// <summary>
    /// When supplied, this delegate replaces _signer for every request and receives the same key,
    /// method, path and body.
    /// </summary>
    private readonly Func<string, HttpMethod, string, string, SignedDeviceRequest>? _signRequest;
    /// <summary>
    /// Keyed by start key and read only by ClaimAsync; this class never removes entries.
    /// </summary>
    private readonly Dictionary<string, string> _guestDescriptors;
    private readonly Dictionary<string, string> _guestHashes;
    /// <summary>
    /// A later call for the same start key overwrites the descriptor, but a null hash leaves any
    /// hash stored earlier for that key unchanged.
    /// </summary>
    public void SetGuestDescriptor(string startKey, string descriptor, string? hash = null)
    { _guestDescriptors[startKey] = descriptor; if (hash != null) _guestHashes[startKey] = hash; }
    /// <summary>
    /// The claim and the terminal probe share this path; creating, reading, cancelling and
    /// reviewing intents all share IntentPath.
    /// </summary>
    public const string ClaimPath = "/api/public/booth/device/credit-claim";
    public const string IntentPath = "/api/public/booth/device/payment/intent/";
    public const string SharePath = "/api/public/booth/device/share-reserve";
    public const string PaymentServicePath = "/api/public/booth/device/payment/service";

    public NativeSessionApiClient(
        HttpClient http,
        Func<CancellationToken, Task<string>> deviceKey,
        DeviceRequestSigner signer,
        Func<string, HttpMethod, string, string, SignedDeviceRequest>? signRequest = null)
    { _http = http; _deviceKey = deviceKey; _signer = signer; _signRequest = signRequest; _guestDescriptors = new(); _guestHashes = new(); }

    /// <summary>
    /// Accepts only a reply with ok true, the same descriptor id echoed back, a 64-character plan
    /// hash and a positive int amount; anything else throws. Unlike PrepareGuestAsync, a zero
    /// amount is rejected and nothing is stored for a later claim.
    /// </summary>
    public async Task<(string PlanHash, int AmountCents)> PrepareCash2OfferAsync(NativeGuestPlan plan, CancellationToken ct)
    {
        using var doc = await Post("/api/public/booth/device/session", new
        {
            session_id = plan.SessionId,
            submit = true,
            plan
        }, ct);
        var r = doc.RootElement;
        if (!(Flag(r, "ok") && Str(r, "descriptor_id") == plan.DescriptorId &&
            Str(r, "plan_hash") is { Length: 64 } hash &&
            r.TryGetProperty("amount_cents", out var amountValue) &&
            amountValue.TryGetInt32(out var amountCents) && amountCents > 0))
            throw new InvalidOperationException("native_cash2_offer_unconfirmed");
        return (hash, amountCents);
    }

    /// <summary>
    /// Same confirmation as the cash offer except that a zero amount passes. On success the
    /// descriptor and hash are stored under the plan's start key for ClaimAsync.
    /// </summary>
    public async Task<(string PlanHash, int AmountCents)> PrepareGuestAsync(NativeGuestPlan plan, CancellationToken ct)
    {
        using var doc = await Post("/api/public/booth/device/session", new
        {
            session_id = plan.SessionId,
            submit = true,
            plan
        }, ct);
        var root = doc.RootElement;
        if (!(Flag(root, "ok") && Str(root, "descriptor_id") == plan.DescriptorId &&
            Str(root, "plan_hash") is { Length: 64 } planHash &&
            root.TryGetProperty("amount_cents", out var amountValue) &&
            amountValue.TryGetInt32(out var amountCents) && amountCents >= 0))
            throw new InvalidOperationException("native_choice_server_unconfirmed");
        SetGuestDescriptor(plan.StartKey, plan.DescriptorId, planHash);
        return (planHash, amountCents);
    }

    public async Task<NativeQrIntent> GuestIntentAsync(string descriptor, CancellationToken ct)
    {
        // The descriptor is sent as the create value and the reply is mapped without further
        // checks.
        using var doc = await Post(IntentPath, new { create = descriptor }, ct);
        return ParseIntent(doc.RootElement);
    }

    public async Task<NativeQrIntent> ReadRetainedGuestIntentAsync(
        string descriptor, string planHash, CancellationToken ct)
    {
        using var doc = await Post(IntentPath, new { create = descriptor, guest_descriptor = descriptor, guest_plan_hash = planHash }, ct);
        var result = ParseIntent(doc.RootElement);
        // An ok reply must echo the same guestDescriptor and guestPlanHash. A reply that is not ok
        // skips this check and goes straight to the mapping below.
        if (result.Ok && (Str(doc.RootElement, "guestDescriptor") != descriptor ||
                          Str(doc.RootElement, "guestPlanHash") != planHash))
            throw new InvalidOperationException("native_checkout_recovery_mismatch");
        // Some replies are reported as not_created with a null IntentId: the intent id equals the
        // descriptor itself, CanRetire accepts it, it is unpaid and canceled, and it has no
        // provider id or checkout URL. Every other reply is returned as parsed.
        return result.IntentId == descriptor &&
               NativeQrMonitor.CanRetire(result, descriptor) &&
               !result.Paid && result.Status == "canceled" &&
               result.ProviderId == null && result.CheckoutUrl == null
            ? result with { IntentId = null, Status = "not_created" }
            : result;
    }

    // Server-confirmed free session registration.
    public async Task RegisterFreeAsync(
        NativeSessionToken token, int photoCount,
        string templateId, string templateName, string mode,
        CancellationToken ct, NativeGuestPlan? plan = null)
    {
        // A free right must carry neither a credit id nor an intent id; either one throws before
        // any request is made.
        if (token.CreditId != null || token.IntentId != null)
            throw new InvalidOperationException("native_free_right_invalid");
        // template_version comes from an integer version property in the plan's template. A null
        // plan, a missing property or a non-integer value sends null.
        using var doc = await Post("/api/public/booth/device/session", new
        {
            session_id = token.SessionId,
            submit = true,
            start_key = token.StartKey,
            config_version = token.Scope.ConfigVersion,
            tenant_id = token.Scope.TenantId,
            device_id = token.Scope.DeviceId,
            plan,
            started_at = token.StartedAt,
            photo_count = photoCount,
            template_id = templateId,
            template_name = templateName,
            template_version = plan?.Template.TryGetProperty("version", out var version) == true &&
                version.TryGetInt32(out var templateVersion) ? templateVersion : (int?)null,
            settings = new { platform = "windows-native", mode }
        }, ct);
        // Registration counts as confirmed only when ok is true and the reply echoes the token's
        // session id.
        if (!Flag(doc.RootElement, "ok") ||
            Str(doc.RootElement, "session_id") != token.SessionId)
            throw new InvalidOperationException("native_free_registration_unconfirmed");
    }

    // Signed request with a 15s deadline.
    private async Task<JsonDocument> Post(string path, object payload, CancellationToken ct)
    {
        // The linked source cancels when the caller cancels or after 15 seconds, whichever comes
        // first. It covers fetching the key, sending the request and reading the body.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        // The body is serialized once, and that same string is both signed and sent, so the
        // signature covers exactly the sent body.
        var body = JsonSerializer.Serialize(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var key = await _deviceKey(deadline.Token);
        var signed = _signRequest is null
            ? _signer.Sign(key, HttpMethod.Post, path, body)
            : _signRequest(key, HttpMethod.Post, path, body);
        // A client without BaseAddress falls back to a fixed host. Because every path starts with
        // a slash, it replaces any path on the base address.
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_http.BaseAddress ?? new Uri("https://app.kiosk-service.example"), path));
        // TryAddWithoutValidation adds the four signature values without header format checks.
        req.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
        req.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
        req.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
        req.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var res = await _http.SendAsync(req, deadline.Token);
        var text = await res.Content.ReadAsStringAsync(deadline.Token);
        // A non-success status throws with the status code and raw body. A success body that is
        // not JSON makes Parse throw.
        if (!res.IsSuccessStatusCode)
            throw new DeviceApiException((int)res.StatusCode, text);
        // The caller owns and disposes the returned document.
        return JsonDocument.Parse(text);
    }

    /// <summary>
    /// Missing properties and non-string values, including numbers and JSON null, read as null.
    /// </summary>
    private static string? Str(JsonElement e, string prop)
        => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Only a JSON true literal counts; a string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Flag(JsonElement e, string prop)
        => e.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns the grant only when ok is true. That grant is what ReadPaymentServiceAsync and
    /// ResumePaymentFromServiceAsync send.
    /// </summary>
    public async Task<string?> AuthorizePaymentServiceAsync(string pin, CancellationToken ct)
    {
        using var doc = await Post("/api/public/booth/device/service-pin", new { pin }, ct);
        return Flag(doc.RootElement, "ok") ? Str(doc.RootElement, "grant") : null;
    }

    public async Task<ServicePaymentHistory?> ReadPaymentServiceAsync(string grant, CancellationToken ct)
    {
        // Reading history and resuming share PaymentServicePath; only the presence of
        // resume_credit_id separates the two requests.
        using var doc = await Post(PaymentServicePath, new { grant }, ct);
        // When ok is true, the whole reply root is deserialized with web defaults, so property
        // names match case-insensitively.
        return Flag(doc.RootElement, "ok")
            ? doc.RootElement.Deserialize<ServicePaymentHistory>(new JsonSerializerOptions(JsonSerializerDefaults.Web))
            : null;
    }

    public async Task<string?> ResumePaymentFromServiceAsync(string grant, string creditId, CancellationToken ct)
    {
        using var doc = await Post(PaymentServicePath,
            new { grant, resume_credit_id = creditId }, ct);
        // Returns the server's result string, or null when ok is not true or result is absent.
        return Flag(doc.RootElement, "ok") ? Str(doc.RootElement, "result") : null;
    }

    // Maps the server's intent payload.
    private static NativeQrIntent ParseIntent(JsonElement x) =>
        new(
            Ok: Flag(x, "ok"),
            IntentId: Str(x, "intentId"),
            ProviderId: Str(x, "providerId"),
            CheckoutUrl: Str(x, "checkoutUrl"),
            Paid: Flag(x, "paid"),
            CreditState: Str(x, "creditState"),
            Reason: Str(x, "reason"),
            Status: Str(x, "status"),
            RetirementConfirmed: Flag(x, "retirementConfirmed"),
            Blocks: x.TryGetProperty("blocks", out var blocks) &&
                    blocks.ValueKind == JsonValueKind.Array
                ? blocks.EnumerateArray()
                    .Where(v => v.ValueKind == JsonValueKind.String)
                    .Select(v => v.GetString()!)
                    .Take(32)
                    .ToArray()
                : null,
            Presentation: Str(x, "presentation"),
            QrImageSrc: x.TryGetProperty("qrImage", out var qr) && qr.ValueKind == JsonValueKind.Object
                ? Str(qr, "src") : null,
            AmountCents: x.TryGetProperty("amountCents", out var amount) &&
                amount.ValueKind == JsonValueKind.Number && amount.TryGetInt32(out var cents) && cents > 0
                    ? cents : null);

    // Creates (or returns the server's live mirror of) the PSP request.
    public Task<NativeQrIntent> IntentAsync(string? intent, CancellationToken ct)
        => ReadIntentAsync(intent, cancel: false, ct);

    /// <summary>
    /// Cancelling uses the same read path with cancel set to true, and the reply is mapped exactly
    /// like a plain read.
    /// </summary>
    public Task<NativeQrIntent> CancelIntentAsync(string intent, CancellationToken ct)
        => ReadIntentAsync(intent, cancel: true, ct);

    /// <summary>
    /// review_creditless is sent together with the intent, and the reply is mapped like any other
    /// intent read.
    /// </summary>
    public async Task<NativeQrIntent> ReviewStalledIntentAsync(string intent, CancellationToken ct)
    {
        using var doc = await Post(IntentPath, new { intent, review_creditless = true }, ct);
        return ParseIntent(doc.RootElement);
    }

    /// <summary>
    /// A null intent sends an empty object and leaves out cancel entirely; otherwise both intent
    /// and cancel are sent.
    /// </summary>
    private async Task<NativeQrIntent> ReadIntentAsync(string? intent, bool cancel, CancellationToken ct)
    {
        using var doc = await Post(IntentPath,
            intent == null ? new { } : (object)new { intent, cancel }, ct);
        return ParseIntent(doc.RootElement);
    }

    // Settled purchase/prepaid right claim (amount_cents, credit_id,
    // or sanitized refusal).
    public async Task<NativeClaimReply> ClaimAsync(NativeSessionToken token, CancellationToken ct)
    {
        // Runtime idempotency keys are UUIDs.
        var terminalCredit = token.CreditId != null && !Guid.TryParse(token.IntentId, out _);
        // terminalCredit holds when a credit id exists and the intent id is not a GUID; a null
        // intent id also counts as not a GUID. In that case the credit goes as terminal_credit_id,
        // otherwise the intent id goes as qr_intent_id. For example, CreditId set with IntentId
        // null sends terminal_credit_id, while a GUID IntentId sends qr_intent_id even when
        // CreditId is set.
        var payload = new Dictionary<string, object?>
        {
            ["start_key"] = token.StartKey,
            ["session_id"] = token.SessionId,
            [terminalCredit ? "terminal_credit_id" : "qr_intent_id"] =
                terminalCredit ? token.CreditId : token.IntentId,
        };
        // The descriptor and hash are looked up independently, so either one can be sent without
        // the other.
        if (_guestDescriptors.TryGetValue(token.StartKey, out var guestDescriptor))
            payload["guest_descriptor"] = guestDescriptor;
        if (_guestHashes.TryGetValue(token.StartKey, out var guestHash))
            payload["guest_plan_hash"] = guestHash;
        using var doc = await Post(ClaimPath, payload, ct);
        var r = doc.RootElement;
        // amount_cents is kept only when it is a number that fits an int. Zero and negative values
        // pass through here, unlike in ParseIntent.
        int? amountCents = r.TryGetProperty("amount_cents", out var a) &&
            a.ValueKind == JsonValueKind.Number && a.TryGetInt32(out var n)
            ? n : null;
        // The remaining fields are copied as read, so a refusal arrives with ok false and its
        // reason.
        return new NativeClaimReply(Flag(r, "ok"), Str(r, "credit_id"),
                                    Str(r, "start_idempotency"),
                                    Str(r, "reason"), amountCents);
    }

    // A deliberately non-matching key probe; the all-zero UUID cannot match
    // a real credit.
    public async Task<bool> TerminalCapabilityAsync(CancellationToken ct)
    {
        using var doc = await Post(ClaimPath,
            new { start_key = "native-terminal-capability-probe",
                  terminal_credit_id = "00000000-0000-0000-0000-000000000000" }, ct);
        // Capability depends only on terminal_protocol being the integer 1, and the ok flag is
        // ignored. A non-success status throws from Post instead of returning false.
        return doc.RootElement.TryGetProperty("terminal_protocol", out var p) &&
               p.TryGetInt32(out var n) && n == 1;
    }

    // Reserves a share link for the session.
    public async Task<NativeShareReply> ReserveAsync(NativeSessionToken token, CancellationToken ct)
    {
        // Only the session id is sent. A missing status becomes unknown, while linkId and code may
        // be null.
        using var doc = await Post(SharePath, new { session_id = token.SessionId }, ct);
        var r = doc.RootElement;
        return new NativeShareReply(Str(r, "status") ?? "unknown",
                                    Str(r, "linkId"), Str(r, "code"));
    }
}
