/*
 * In-memory fakes for smoke runs of the booth window: an HTTP handler that imitates the backend's
 * credit-claim, payment-intent, session, share-reserve and chunked upload endpoints by path, plus
 * stub session, AI, screenshot and print-spooler services. ProductFlowHttp keeps state across
 * requests: the claim owner and count, uploaded bytes per key, and receipts for finished uploads.
 * Upload chunks must therefore arrive in order, and a GET on an upload key reports what was
 * stored. PayterOutboxSink turns a Payter payment into an entry in the window's pulse outbox and
 * starts its send loop.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using CydaTro.Core.Payments;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using CydaTro.Core.Printing;
namespace CydaTro.App
{
    public partial class BoothWindow : Window, IRemoteCommandExecutor
    {
        private sealed partial class ProductFlowHttp : HttpMessageHandler
        {
            /// <summary>
            /// Routes by request path; a GET on an unlisted path is an upload status query, and any
            /// other unlisted request is an upload chunk.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
            {
                string path = req.RequestUri?.AbsolutePath;
                string body = req.Content == null ? "" : await req.Content.ReadAsStringAsync(ct);
                object reply;
                if (path == "/api/public/booth/device/credit-claim")
                {
                    using JsonDocument doc = JsonDocument.Parse(body);
                    JsonElement root = doc.RootElement;
                    string start = root.GetProperty("start_key").GetString();
                    string session = root.GetProperty("session_id").GetString();
                    // The first claim fixes the start key and session; a later claim with either
                    // value different throws, while the same pair is accepted again.
                    if (Start != null && (Start != start || Session != session))
                        throw new IOException("second_claim_owner");
                    Start = start;
                    Session = session;
                    Claims++;
                    // The first accepted claim reports "recorded" and every later one "replayed";
                    // for example, a retry after a lost reply sees Claims == 2 and gets
                    // "replayed".
                    reply = new { ok = true, credit_id = Credit, start_idempotency = Claims == 1 ? "recorded" : "replayed", amount_cents = 500 };
                }
                else if (path == "/api/public/booth/device/payment/intent/")
                {
                    PaymentRequests++;
                    // While PaymentOpen is set the intent is unpaid with credit "none"; otherwise
                    // it is paid, with credit "held" or "claimable" depending on PaymentHeld.
                    reply = new
                    {
                        ok = true,
                        intentId = Intent,
                        paid = !PaymentOpen,
                        creditState = PaymentOpen ? "none" : PaymentHeld ? "held" : "claimable",
                        status = PaymentOpen ? "open" : "paid",
                        amountCents = 500,
                        checkoutUrl = "https://synthetic.invalid/checkout"
                    };
                }
                else if (path == "/api/public/booth/device/session")
                {
                    using JsonDocument doc = JsonDocument.Parse(body);
                    JsonElement root = doc.RootElement;
                    // A body with a plan but no start_key counts as a preparation; any other body
                    // must carry session_id, which is echoed back.
                    if (!root.TryGetProperty("start_key", out _) && root.TryGetProperty("plan", out JsonElement plan))
                    {
                        Preparations++;
                        // The flag is cleared before the 409 reply is returned, so only one
                        // preparation is rejected and the next attempt succeeds.
                        if (RejectNextPreparationAsStale)
                        {
                            RejectNextPreparationAsStale = false;
                            return new HttpResponseMessage(System.Net.HttpStatusCode.Conflict)
                            {
                                Content = new StringContent("{\"error\":\"native_choice_config_changed\"}", Encoding.UTF8, "application/json")
                            };
                        }
                        // The plan hash is a fixed 64-character string, the length of a hex
                        // SHA-256 digest.
                        reply = new { ok = true, descriptor_id = plan.GetProperty("descriptorId").GetString(), plan_hash = new string('c', 64), amount_cents = 500 };
                    }
                    else
                    {
                        reply = new { ok = true, session_id = root.GetProperty("session_id").GetString() };
                    }
                }
                else if (path == "/api/public/booth/device/share-reserve")
                {
                    using JsonDocument doc = JsonDocument.Parse(body);
                    reply = new { status = "reserved", linkId = doc.RootElement.GetProperty("session_id").GetString(), code = "synthetic-share" };
                }
                else if (req.Method == HttpMethod.Get)
                {
                    // The key is whatever follows the last "key=" in the query, unescaped; with no
                    // query the key is empty, and the reply shows 0 bytes and not complete.
                    string key = Uri.UnescapeDataString(req.RequestUri?.Query.Split("key=").Last() ?? "");
                    reply = new { received = Objects.TryGetValue(key, out byte[] stored) ? stored.Length : 0, complete = Receipts.ContainsKey(key), receipt = Receipts.GetValueOrDefault(key) };
                }
                else
                {
                    string key = Header(req, "x-upload-key");
                    byte[] chunk = await (req.Content ?? throw new IOException()).ReadAsByteArrayAsync(ct);
                    long offset = long.Parse(Header(req, "x-upload-offset"));
                    long total = long.Parse(Header(req, "x-upload-total"));
                    byte[] stored = Objects.GetValueOrDefault(key) ?? Array.Empty<byte>();
                    // Each chunk must start exactly where stored data ends: with 1000 bytes
                    // stored, only offset 1000 is accepted, so a repeated or skipped chunk throws.
                    if (offset != stored.Length)
                        throw new IOException("wrong_offset");
                    stored = [.. stored, .. chunk];
                    Objects[key] = stored;
                    string role = Header(req, "x-upload-role");
                    // A missing or non-numeric index header gives null, and the index is kept only
                    // for the photo and filtered roles.
                    int? index = int.TryParse(Header(req, "x-upload-index"), out int parsed) ? parsed : null;
                    if (role != "photo" && role != "filtered")
                        index = null;
                    bool complete = stored.Length == total;
                    // The SHA-256 header is checked only once the stored length reaches the
                    // declared total.
                    if (complete && PrintPayloadHash.Of(stored) != Header(req, "x-upload-sha256"))
                        throw new IOException("media_hash_mismatch");
                    var upload = new
                    {
                        key,
                        session_id = Header(req, "x-upload-session"),
                        role,
                        index,
                        sha256 = Header(req, "x-upload-sha256"),
                        size = total,
                        share_published = Header(req, "x-upload-primary") == "1",
                        owned = true,
                        owner = "synthetic-owned"
                    };
                    // Storing the receipt lets later status queries for this key report complete
                    // with the same receipt.
                    if (complete)
                        Receipts[key] = upload;
                    reply = new { received = stored.Length, complete, receipt = complete ? (object)upload : null };
                }
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new StringContent(JsonSerializer.Serialize(reply), Encoding.UTF8, "application/json")
                };
            }
        }
        private sealed partial class SmokeSessionApi : INativeSessionApi
        {
            /// <summary>
            /// Every claim attempt is counted, and its start key, session and intent are logged, so
            /// retries can be checked for identical tokens.
            /// </summary>
            public int Calls;
            public bool Lose = true;
            public readonly List<string> Keys = new();
            public Task<NativeClaimReply> ClaimAsync(NativeSessionToken token, CancellationToken ct)
            {
                Calls++;
                Keys.Add(token.StartKey + "/" + token.SessionId + "/" + token.IntentId);
                if (Lose)
                {
                    // Only the first call fails, imitating a reply lost in transit; later calls
                    // succeed.
                    Lose = false;
                    throw new HttpRequestException("synthetic_reply_lost");
                }
                // Falls back to a fixed credit id when the token carries none.
                return Task.FromResult(new NativeClaimReply(true, token.CreditId ?? "synthetic-credit", "replayed", null, 500));
            }
            public Task<NativeShareReply> ReserveAsync(NativeSessionToken token, CancellationToken ct) => Task.FromResult(new NativeShareReply("reserved", token.SessionId, "smoke-share"));
        }
        private sealed record LightingSnapshot(JsonElement? Raw);
        private sealed record CameraPreviewFrameHolder(byte[] Jpeg, DateTimeOffset At, long Generation);
        /// <summary>
        /// Counts calls and answers every request with 200 and {"ok":true}, whatever was sent.
        /// </summary>
        private sealed class ScreenshotSmokeWire : HttpMessageHandler
        {
            public int Calls;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                Calls++;
                return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("{\"ok\":true}") });
            }
        }
        /// <summary>
        /// Records each request and answers with the function given at construction.
        /// </summary>
        private sealed class SmokeAiApi : INativeAiJobApi
        {
            private readonly Func<NativeAiJobRequest, NativeAiJobReply> reply;
            public readonly List<NativeAiJobRequest> Requests = new();
            public SmokeAiApi(Func<NativeAiJobRequest, NativeAiJobReply> reply) => this.reply = reply;
            public Task<NativeAiJobReply> RequestAsync(NativeAiJobRequest r, CancellationToken ct)
            { Requests.Add(r); return Task.FromResult(reply(r)); }
        }
        private sealed class PayterOutboxSink : IPayterPaymentSink
        {
            private BoothWindow window;
            private LocalDeviceConfig owner;
            public PayterOutboxSink(BoothWindow w, LocalDeviceConfig owner) { window = w; this.owner = owner; }
            public Task<bool> PaidAsync(PayterPayment p, CancellationToken ct)
            {
                // The bridge session is the payment's session id as eight upper-case hex digits;
                // for example 255 gives "payter:000000FF". It always uses sequence 1, so each
                // Payter session maps to a single outbox key.
                string bridge = "payter:" + p.SessionId.ToString("X8");
                NayaxPulseOutboxEntry entry = new()
                {
                    Key = NayaxPulseOutbox.KeyOf(bridge, 1),
                    BridgeSession = bridge, Sequence = 1, DurationMs = 0, Signal = null,
                    AmountCents = (int)Math.Min(int.MaxValue, p.AmountCents),
                    ObservedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    Source = "payter_psp",
                    OwnerTenant = owner.OwnerTenantId, OwnerDevice = owner.OwnerDeviceId,
                    OwnerEnrollment = owner.OwnerEnrollmentId, ConfigHash = owner.ConfigFingerprint
                };
                // If an entry already exists under this key it is reused and nothing new is
                // recorded; a new entry that fails to record makes the sink report false.
                NayaxPulseOutboxEntry durable = window.PulseOutbox().Get(entry.Key);
                if (durable == null && !window.PulseOutbox().Record(entry, NayaxPulseOutboxState.Unsent, null))
                    return Task.FromResult(false);
                window.EnsureNayaxOutboxLoop();
                // The send is started and not awaited, so true means the entry is in the outbox,
                // not that it was delivered.
                window.SendNayaxPulseAsync(durable ?? entry, true, false);
                return Task.FromResult(true);
            }
        }
        private sealed class ProductFlowSpooler : IPrintSpooler
        {
            public readonly List<PrintSubmission> Submitted = new();
            /// <summary>
            /// Job ids follow the submission count (701, 702, …), and the started callback gets the
            /// same id as the result.
            /// </summary>
            public SpoolerSubmitResult Submit(PrintSubmission s, Action<int> started, CancellationToken ct)
            {
                Submitted.Add(s);
                started(700 + Submitted.Count);
                return new SpoolerSubmitResult(SpoolerSubmitOutcome.Started, 700 + Submitted.Count, null, "synthetic");
            }
            /// <summary>
            /// Every job reads back as printed, whatever printer or id is asked for.
            /// </summary>
            public SpoolerJobRead ReadJob(string printer, int jobId) => SpoolerJobRead.Found(Win32JobStatus.Printed, false);
        }
        private sealed record PreparedPrinterFacts(CydaTro.Hardware.Printing.WindowsPrinterInfo Printer, CutTicketFeature Ticket,
            string DriverSignature, System.Collections.Generic.IReadOnlyList<CydaTro.Core.Printing.Agent.AgentDriverPaper>? DriverPapers = null,
            CydaTro.Core.Printing.Agent.AgentDriverPaper? DefaultPaper = null);
    }
}
