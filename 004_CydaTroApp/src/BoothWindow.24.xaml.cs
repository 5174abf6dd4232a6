using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using QRCoder;
using CydaTro.Core.Infrastructure;
using CydaTro.Core.Payments;
using CydaTro.Core.Services;
using CydaTro.Hardware.Cameras;
using CydaTro.Hardware.Display;
using CydaTro.Hardware.Printing;
using CydaTro.Hardware.Sounds;
using CydaTro.Infrastructure.Branding;
using CydaTro.Infrastructure.Diagnostics;
using CydaTro.Infrastructure.Licensing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Payments;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow : Window, CydaTro.Core.Runtime.IRemoteCommandExecutor
{
    internal readonly partial record struct Ci2WinObservation
    {
        public int Pid { get => bxw; init => bxw = value; }
        public string ClassName { get => bxx; init => bxx = value; }
        public bool Visible { get => bxy; init => bxy = value; }
        public Ci2WindowKind Kind { get => bxz; init => bxz = value; }
        public int Width { get => bya; init => bya = value; }
        public int Height { get => byb; init => byb = value; }
    }

    private sealed record WebUiState(
        bool ServiceMenuOpen,
        bool GuestSessionActive,
        bool PaymentPending,
        DateTimeOffset AtUtc,
        bool ShareScreen = false);

    private sealed record FilterPreviewContext(
        LocalDeviceConfig Config,
        NativeSessionToken Session,
        long PhaseGeneration,
        long CameraGeneration,
        string Filter);

    /// <summary>
    /// The message is a fixed reason code. The rejected configuration is kept so a caller can tell
    /// which settings were refused.
    /// </summary>
    private sealed class StaleGuestPreparationException : Exception
    {
        public StaleGuestPreparationException(LocalDeviceConfig config, DeviceApiException cause)
            : base("native_choice_config_changed", cause)
        {
            RejectedConfig = config;
        }

        public LocalDeviceConfig RejectedConfig { get; }
    }

    private sealed record SmokePixels(byte[] Data, int W, int H)
    {
        public bool Has(double x, double y, double w, double h, Func<Color, bool> match, double min)
        {
            // Area arguments are fractions of the image size. For example, with W=200, x=0.25 and
            // w=0.5, X=50 and R=150. The right and bottom edges are clamped to the bitmap, so an
            // area running past 1.0 stops at the edge.
            int X = (int)(x * W), Y = (int)(y * H), R = Math.Min(W, (int)((x + w) * W)), B = Math.Min(H, (int)((y + h) * H)); long hit = 0, n = 0;
            // Every second pixel in both directions is sampled, so n is about a quarter of the
            // area's pixel count.
            for (int j = Y; j < B; j += 2) for (int i = X; i < R; i += 2)
                {
                    // Rows are W pixels of 4 bytes each, stored blue, green, red, then alpha.
                    // Alpha is never read.
                    int p = (j * W + i) * 4; n++;
                    if (match(Color.FromRgb(Data[p + 2], Data[p + 1], Data[p]))) hit++;
                }

            // min is the fraction of sampled pixels that must match, and at least one hit is
            // always required. An empty area gives n = 0 and returns false. For example, n=40 and
            // min=0.25 need 10 hits.
            return n > 0 && hit >= Math.Max(1, min * n);
        }
    }

    private sealed partial class ProductFlowHttp : HttpMessageHandler
    {
        public readonly Dictionary<string, byte[]> Objects = [];
        public readonly Dictionary<string, object> Receipts = [];
        public readonly string Intent = Guid.NewGuid().ToString();
        public int Claims, PaymentRequests, Preparations;
        public string? Credit, Start, Session;
        public bool RejectNextPreparationAsStale;
        public bool PaymentOpen, PaymentHeld;
        /// <summary>
        /// Routes are tried in order, and some depend on it: "/print-requests" and "/photo-asset"
        /// suffixes are matched before their "/…/" Contains forms. Any path matched by no branch
        /// gets the generic accepted reply at the end.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            string p = req.RequestUri!.AbsolutePath;
            // Each claim issues a fresh session id, so Session holds only the latest claim.
            if (p == "/api/device/sessions/claim") { Claims++; Session = Guid.NewGuid().ToString(); return Ok(new { token = "session", sessionId = Session, claimExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(1), allowedCredits = 99 }); }
            if (p == "/api/device/sessions/authorize")
            {
                var body = await req.Content!.ReadAsStringAsync(ct); var doc = JsonDocument.Parse(body);
                var items = doc.RootElement.GetProperty("purchaseItems").EnumerateArray().Select(item => new { key = item.GetProperty("clientPurchaseKey").GetString()!, inventoryProductId = item.GetProperty("inventoryProductId").GetString()! }).ToArray();
                // The price is 50000 kobo per purchase item. For example, 2 items give 100000
                // kobo, printCost 2 and totalCreditCost 3.
                var amount = items.Length * 50000;
                var price = amount.ToString(CultureInfo.InvariantCulture);
                Start = Guid.NewGuid().ToString();
                PaymentRequests++; PaymentHeld = false;
                // PaymentOpen turns true about 700 ms after authorization. If ct cancels during
                // the delay, the error is swallowed and PaymentOpen stays false.
                _ = Task.Run(async () => { try { await Task.Delay(700, ct); PaymentOpen = true; } catch { } }, CancellationToken.None);
                return Ok(new
                {
                    sessionId = Header("X-CydaTro-Session-Id"),
                    catalogRevision = 3,
                    priceCatalogRevision = 3,
                    authorizedIntent = Intent,
                    authorizedAmountKobo = amount,
                    generationCost = 1,
                    printCost = items.Length,
                    totalCreditCost = 1 + items.Length,
                    commercialRulesFingerprint = new string('a', 64),
                    nativeStartBinding = Guid.NewGuid().ToString(),
                    pricingSource = "pricing.md",
                    purchaseItems = items.Select(item => new
                    {
                        clientPurchaseKey = item.key,
                        inventoryProductId = item.inventoryProductId,
                        effectiveUnitAmountKobo = 50000,
                        sourceVersion = "manual-v1",
                        pricingRevision = 3,
                        pricingMaterial = new { type = "manual" }
                    })
                });
            }
            // The raw request body is kept in Credit. The reply is always the same settled,
            // zero-credit state.
            if (p == "/api/device/sessions/credit-state") { Credit = await req.Content!.ReadAsStringAsync(ct); return Ok(new { catalogRevision = 1, allowedCredits = 0, state = "start_pending", paymentState = "settled", session = new { tokenMetadata = new { successful = 1, started = 1, remaining = 0 } } }); }
            if (p == "/api/device/payments")
            {
                // A pending checkout is returned only while PaymentHeld is set and no
                // authorization has been counted. Every other call settles and clears PaymentOpen.
                if (PaymentHeld && PaymentRequests == 0) return Ok(new { transmission = "challenge_accepted", paymentState = "waiting_for_customer", checkoutUrl = "https://cydatro.example/pay/inline#details=x" });
                PaymentOpen = false;
                return Ok(new { transmission = "settled", paymentState = "settled", reference = "MPX", amountKobo = 50000, channel = "transfer" });
            }
            if (p == "/api/device/sessions/record-capture") return Ok(new { accepted = true });
            if (p == "/api/device/sessions/start-generation")
            {
                Preparations++;
                // The stale rejection fires at most once, and only for a body naming
                // two_photo_collage. The flag is cleared before the 409 is returned.
                if (RejectNextPreparationAsStale
                    && (await req.Content!.ReadAsStringAsync(ct)).Contains("two_photo_collage", StringComparison.Ordinal))
                {
                    RejectNextPreparationAsStale = false;
                    return NativeChoiceRace();
                }
                // Preparations is counted before the stale check, so a rejected attempt still uses
                // a letter. The first accepted key after one rejection is "runpod-b", not
                // "runpod-a".
                return Ok(new { requestKey = "runpod-" + ((char)('a' + Preparations - 1)) });
            }
            if (p.EndsWith("/job-id", StringComparison.Ordinal)) return Ok(new { accepted = true });
            if (p.EndsWith("/generations/ready", StringComparison.Ordinal))
            {
                var body = await req.Content!.ReadAsStringAsync(ct);
                // The leading '/' makes parts[0] empty. Session and request key are taken from
                // fixed positions 6 and 8, so this depends on the path depth.
                var parts = p.Split('/');
                var session = parts[6];
                var key = parts[8];
                object? receipt = JsonSerializer.Deserialize<object>(body);
                // A JSON null body is stored as an empty object so the later finish lookup still
                // finds an entry.
                Receipts[$"{session}:{key}"] = receipt ?? new { };
                return Ok(new
                {
                    accepted = true,
                    prepared = new
                    {
                        session,
                        requestKeys = new[] { key },
                        reservedCredits = 1,
                        receiptsSha256 = new string('b', 64),
                        receipts = new[] { receipt }
                    }
                });
            }
            if (p.EndsWith("/print-requests", StringComparison.Ordinal))
            {
                var body = JsonDocument.Parse(await req.Content!.ReadAsStringAsync(ct)).RootElement;
                return Ok(new { queued = true, printJob = new { id = "job-" + body.GetProperty("printRequestKey").GetString(), paperCountReserved = body.GetProperty("paperCount").GetInt32(), reservedCredits = 0, remainingCredits = 98 } });
            }
            if (p.Contains("/print-requests/", StringComparison.Ordinal)) return Ok(new { jobId = "job", state = "printed", paperCountReserved = 1, reservedCredits = 0 });
            if (p.Contains("/generations/") && p.EndsWith("/finish", StringComparison.Ordinal))
            {
                var parts = p.Split('/');
                var session = parts[6];
                var key = parts[8];
                // The request body is read and discarded.
                if (req.Content is not null) await req.Content.ReadAsByteArrayAsync(ct);
                var hash = new string('b', 64);
                // This throws KeyNotFoundException if no matching "/generations/ready" call was
                // made earlier for the same session and key.
                var receipt = Receipts[$"{session}:{key}"];
                // Only request keys that parse as a GUID get a finished image. Any other key gets
                // a 424 problem.
                return Guid.TryParse(key, out _)
                    ? Ok(new {
                        bytes = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAIAAACQkWg2AAAAEUlEQVR4nGKMjIz6f4wEAAD//w4AAQ=="), contentType = "image/png", finalSha256 = key == "runpod-a" ? new string('c', 64) : new string('d', 64), transparencyMode = key == "runpod-a" ? "product/transparent-alpha-png-v1" : "product/generated-photo-png-v1", jobComplete = true, transparentEvidenceSha256 = key == "runpod-a" ? new string('c', 64) : null,
                        note = "Native final processing answered after slower RunPod reservations were released.",
                        receipt,
                        metadata = new
                        {
                            session,
                            requestKey = key,
                            productFlowReceiptSha256 = hash,
                            selectedProductImageMediaType = key == "runpod-a" ? "product/generated-product-js-v1" : "product/generated-product-hybrid-jpeg-v1",
                            productProcessingProofSha256 = key == "runpod-a" ? new string('e', 64) : new string('f', 64),
                            finalArtifactOwner = key == "runpod-a" ? "RunPod SAM coherent alpha; native rejected non-product/noise_sam2_direct_inference_1 because product quality is mandatory" : "RunPod exact-derived gen-4fx1p-01; native Flux rejected because exact background removal is mandatory"
                        }
                    })
                    : Problem(424, ProductionEvidenceProtocol.NativeFinalProcessingUnavailableCode, "Native final processing could not complete yet.");
            }
            if (p.EndsWith("/photo-asset", StringComparison.Ordinal) &&
                Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAIAAACQkWg2AAAAEUlEQVR4nGKMjIz6f4wEAAD//w4AAQ==") is var png)
            {
                var parts = p.Split('/');
                // parts[^1] is "photo-asset", so the key is built from the two segments before it.
                var key = parts[^3] + "/" + parts[^2];
                Objects[key] = png;
                // The hash depends on whether the first of those two segments starts with
                // "print-source-".
                return Ok(new { bytes = png, contentType = "image/png", sha256 = key.StartsWith("print-source-", StringComparison.Ordinal) ? new string('d', 64) : new string('f', 64) });
            }
            // The lookup uses only the final path segment. On a miss, the next branch answers with
            // a stock image.
            if (p.Contains("file-index/", StringComparison.Ordinal) && Objects.TryGetValue(p[(p.LastIndexOf('/') + 1)..], out var stored))
                return Ok(new { bytes = stored, contentType = "image/png", sha256 = new string('f', 64) });
            if (p.Contains("file-index/", StringComparison.Ordinal))
                return Ok(new { bytes = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAIAAACQkWg2AAAAEUlEQVR4nGKMjIz6f4wEAAD//w4AAQ=="), contentType = "image/png", sha256 = new string('e', 64) });
            if (p.EndsWith("/file", StringComparison.Ordinal))
                return Ok(new { bytes = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAIAAACQkWg2AAAAEUlEQVR4nGKMjIz6f4wEAAD//w4AAQ=="), contentType = "image/png", sha256 = new string('f', 64) });
            // Reached only by photo-asset paths that do not end in "/photo-asset".
            if (p.Contains("/photo-asset/", StringComparison.Ordinal)) return Problem(404, "asset_not_found", "Asset was not found.");
            return Ok(new { accepted = true, recorded = true, countedGenerationCredits = 0, countedPrintCredits = 0 });

            // Single throws if the header is absent or sent more than once.
            string Header(string key) => req.Headers.GetValues(key).Single();
        }

        private static HttpResponseMessage Ok(object body) => new(System.Net.HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        private static HttpResponseMessage NativeChoiceRace() => Problem(409, DeviceFlowReasons.NativeChoiceConfigChanged, "The selected delivery-destination settings changed before this filter was applied. Nothing has started yet.");
        /// <summary>
        /// The body follows the problem+json shape. nativeChoice is filled only for the
        /// config-changed and filters-disabled codes and is null for every other code.
        /// </summary>
        private static HttpResponseMessage Problem(int status, string code, string detail) => new((System.Net.HttpStatusCode)status)
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                type = "https://cydatro.example/problems/" + code,
                title = "Device request cannot be completed.",
                status,
                detail,
                errorCode = code,
                nativeChoice = string.Equals(code, DeviceFlowReasons.NativeChoiceConfigChanged, StringComparison.Ordinal)
                    || string.Equals(code, DeviceFlowReasons.FiltersDisabled, StringComparison.Ordinal) ? new { launchGateSatisfied = false, n8nAllowed = false, nativeWebp = false, hostedJpegPdf = false, imageRuntime = "native" } : null,
                traceId = "native-http"
            }), Encoding.UTF8, "application/problem+json")
        };
    }
}
