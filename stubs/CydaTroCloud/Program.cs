// A plain stand-in for the CydaTro cloud backend, for local runs and tests. It answers the signed
// device calls the booth's clients make under /api/public/booth/device/, keeps its state in
// memory, and takes operator calls under /operator/. It binds to 127.0.0.1 only:
//   dotnet run --project stubs/CydaTroCloud -- --port 5080
using CydaTro.Stubs.Cloud;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration["port"];
if (port is not null || builder.Configuration["urls"] is null)
{
    if (!int.TryParse(port ?? "5080", out var number) || number is < 1 or > 65535)
        throw new ArgumentException("--port takes a number from 1 to 65535.");
    builder.WebHost.UseUrls($"http://127.0.0.1:{number}");
}
var app = builder.Build();
var cloud = new Cloud();

const string device = "/api/public/booth/device/";
app.MapPost(device + "enroll", cloud.EnrollAsync);
app.MapPost(device + "heartbeat", cloud.Signed(cloud.Heartbeat));
app.MapGet(device + "config", cloud.Signed(cloud.Config));
app.MapPost(device + "config-ack", cloud.Signed(cloud.ConfigAck));
app.MapPost(device + "config-patch", cloud.Signed(cloud.ConfigPatch));
app.MapGet(device + "commands", cloud.Signed(cloud.Commands));
app.MapPost(device + "commands-ack", cloud.Signed(cloud.CommandAck));
app.MapPost(device + "commands-status", cloud.Signed(cloud.CommandStatus));
app.MapPost(device + "cash-ledger", cloud.Signed(cloud.CashLedger));
app.MapPost(device + "nayax-pulse", cloud.Signed(cloud.NayaxPulse));
app.MapPost(device + "service-pin", cloud.Signed(cloud.ServicePin));
app.MapPost(device + "payment/service", cloud.Signed(cloud.PaymentService));
app.MapPost(device + "session", cloud.Signed(cloud.Session));
app.MapGet(device + "session", cloud.Signed(cloud.SessionStatus));
app.MapGet(device + "media", cloud.Signed(cloud.MediaStatus));
app.MapPost(device + "media", cloud.Signed(cloud.MediaChunk, bodySigned: false));
app.MapPost(device + "payment/intent/", cloud.Signed(cloud.PaymentIntent));
app.MapPost(device + "credit-claim", cloud.Signed(cloud.CreditClaim));
app.MapPost(device + "share-reserve", cloud.Signed(cloud.ShareReserve));
app.MapPost(device + "ai-job", cloud.Signed(cloud.AiJob));
app.MapPost(device + "remote", cloud.Signed(cloud.Remote));
app.MapGet(device + "screenshot", cloud.Signed(cloud.ScreenshotPending));
app.MapPost(device + "screenshot", cloud.Signed(cloud.ScreenshotUpload));
app.MapGet(device + "designs", cloud.Signed(cloud.DesignsGet));
app.MapPost(device + "designs", cloud.Signed(cloud.DesignsSave));
app.MapGet(device + "offline-set", cloud.Signed(cloud.OfflineSet));
app.MapPost(device + "recovery-key", cloud.Signed(cloud.RecoveryKey));
app.MapPost(device + "browser-session", cloud.Signed(cloud.BrowserSession));
app.MapGet("/checkout/{id}", (string id) => cloud.Checkout(id));
app.MapGet("/api/public/app-version", cloud.AppVersion);
app.MapGet("/api/public/booth/screen-asset/{tenant}/{file}", (HttpRequest request, string tenant) => cloud.GetAsset(request, tenant));
app.MapGet("/api/public/branding/{tenant}", (HttpRequest request, string tenant) => cloud.GetAsset(request, tenant));

app.MapPost("/operator/pair", cloud.Operator(cloud.Pair));
app.MapPost("/operator/config", cloud.Operator(cloud.SetConfig));
app.MapPost("/operator/commands", cloud.Operator(cloud.QueueCommand));
app.MapPost("/operator/commands/cancel", cloud.Operator(cloud.CancelCommand));
app.MapPost("/operator/service-pin", cloud.Operator(cloud.SetServicePin));
app.MapPost("/operator/intent-paid", cloud.Operator(cloud.MarkIntentPaid));
app.MapPost("/operator/nayax", cloud.Operator(cloud.AcceptPulses));
app.MapPost("/operator/screenshot", cloud.Operator(cloud.RequestScreenshot));
app.MapPost("/operator/designs", cloud.Operator(cloud.SetDesigns));
app.MapPost("/operator/remote", cloud.Operator(cloud.QueueRemote));
app.MapPost("/operator/block", cloud.Operator(cloud.SetBlock));
app.MapPost("/operator/assets", cloud.Operator(cloud.SetAsset));
app.MapGet("/operator/state", cloud.Operator(_ => cloud.State()));

app.Run();
