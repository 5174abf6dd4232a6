/*
 * Enrolls this device with the remote service by building a request from the stored device
 * credentials and caller-supplied platform details, signing the exact JSON body, posting it and
 * deserializing the reply. Credentials are requested from DeviceCredentialService on every call. A
 * licence code staged in LicenseCodeInbox is taken once per call, and its outcome is reported back
 * there whether the server accepts it, rejects it or the call fails.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using CydaTro.Infrastructure.Security;

namespace CydaTro.Infrastructure.Networking;

public sealed class CydaTroDeviceApiClient : IDeviceEnrollmentApi
{
    public const string EnrollPath = "/api/public/booth/device/enroll";

    private readonly HttpClient _httpClient;
    private readonly DeviceCredentialService _credentialService;
    private readonly DeviceRequestSigner _signer;
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public CydaTroDeviceApiClient(
        HttpClient httpClient,
        DeviceCredentialService credentialService,
        DeviceRequestSigner signer)
    {
        _httpClient = httpClient;
        _credentialService = credentialService;
        _signer = signer;
        // The base address is set only when the injected client has none, so a client configured
        // elsewhere keeps its own; the relative enroll path resolves against whichever applies.
        _httpClient.BaseAddress ??= new Uri("https://app.photobooth-service.example");
    }

    public async Task<DeviceEnrollResponse> EnrollAsync(
        string platform,
        string installationRole,
        string appVersion,
        IReadOnlyDictionary<string, object?> hardware,
        CancellationToken cancellationToken = default)
    {
        // All arguments are checked before credentials are fetched or a licence code is taken, so
        // invalid input leaves the inbox untouched.
        ArgumentException.ThrowIfNullOrWhiteSpace(platform);
        ArgumentException.ThrowIfNullOrWhiteSpace(installationRole);
        ArgumentException.ThrowIfNullOrWhiteSpace(appVersion);
        ArgumentNullException.ThrowIfNull(hardware);

        var credentials = await _credentialService.GetOrCreateAsync(cancellationToken);
        // Take the staged licence code, if any, for this enroll only.
        var licenseCode = LicenseCodeInbox.Take();
        try
        {
        var request = new DeviceEnrollRequest
        {
            DeviceKey = credentials.DeviceKey,
            PublicKey = credentials.PublicKeyBase64Url,
            InstallationId = credentials.InstallationId,
            Platform = platform,
            InstallationRole = installationRole,
            AppVersion = appVersion,
            Hardware = hardware,
            LicenseCode = licenseCode
        };

        // The same string goes to the signer and into the request content, so the signed body and
        // the transmitted body cannot differ.
        var body = JsonSerializer.Serialize(request, _jsonOptions);
        var path = EnrollPath;
        var signed = _signer.Sign(
            credentials.DeviceKey,
            HttpMethod.Post,
            path,
            body);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, path);
        httpRequest.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
        httpRequest.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
        httpRequest.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
        httpRequest.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);
        httpRequest.Content = new StringContent(body, Encoding.UTF8, "application/json");

        // The call returns once headers arrive, and the next line still reads the whole body for
        // both success and error replies.
        using var response = await _httpClient.SendAsync(
            httpRequest,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new DeviceApiException((int)response.StatusCode, responseBody);
        }

        var enrolled = JsonSerializer.Deserialize<DeviceEnrollResponse>(
            responseBody,
            _jsonOptions);
        // A staged code is reported as accepted (null) only when the status is exactly "enrolled";
        // otherwise the report is the server's licence error, or "failed" when there is none or
        // the body deserialized to null.
        if (licenseCode is not null)
        {
            // Activation outcome for the display surface.
            LicenseCodeInbox.Report(enrolled?.Status == "enrolled"
                ? null
                : (enrolled?.LicenseError ?? "failed"));
        }
        return enrolled ?? throw new InvalidOperationException(
            "De Device API gaf geen geldig enrollmentantwoord.");
        }
        catch (Exception) when (licenseCode is not null
            && !cancellationToken.IsCancellationRequested)
        {
            // A failure after the code was consumed reports an explicit
            // outcome. Shutdown cancellation is not a failure.
            LicenseCodeInbox.Report("network");
            throw;
        }
    }
}
