/*
 * Prepares an offline snapshot for a display. It reads the guest bundle from disk, fetches a
 * signed event set over HTTP, checks it against the expected tenant and device, merges both file
 * lists into one manifest and hands that to OfflineSnapshotStore.StageAndActivateAsync. The store
 * is given a callback that opens each file from a local copy, inline base64, a download or the
 * bundle folder. Progress and the failing asset are published through OfflinePrepareState.Update
 * at each stage, and _lastAssetError carries the most specific asset failure back to PrepareAsync.
 * The static recovery methods rebuild the same manifest at boot from the saved set and local files
 * only, with no network access.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CydaTro.Core.Offline;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Offline-set-preparatie: haalt het display-eigen ondertekende event op via
/// <c>GET /api/public/booth/device/offline-set</c>, controleert identiteit en
/// schema, combineert het met de guest-bundle tot een offline-manifest en laat
/// de snapshot-store de bestanden stagen en activeren. Bij iedere fout blijft
/// de huidige actieve snapshot ongewijzigd geldig.
/// </summary>
public sealed class OfflineSetPreparer
{
    /// <summary>
    /// Shared by every serialize and deserialize call here, including the applied-set and
    /// offline-ready files, so writing and reading use the same options; the records map their
    /// snake_case names explicitly through JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
    };
    /// <summary>
    /// Relative asset URLs are accepted only when they match this whole pattern: a 36-character
    /// segment of lowercase hex digits and dashes, then 8 to 64 lowercase hex characters and one of
    /// six extensions. Uppercase hex, a ".jpeg" extension or any trailing text fails the anchored
    /// match.
    /// </summary>
    private static readonly Regex ManagedScreenAsset = new(
        "^/api/public/booth/screen-asset/[0-9a-f-]{36}/[0-9a-f]{8,64}\\.(mp4|jpg|png|webp|svg|gif)$",
        RegexOptions.CultureInvariant);

    /// <summary>Het display-eigen offline-set-endpoint.</summary>
    public const string Path = "/api/public/booth/device/offline-set";

    private readonly HttpClient _http;
    /// <summary>
    /// Invoked again on every attempt in PrepareCoreAsync, under the network-phase timeout.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _deviceKey;
    private readonly string _guestBundleDir;
    private readonly OfflineSnapshotStore _store;
    /// <summary>
    /// Takes the device key and returns the header values; in the public constructor it always
    /// signs a GET of Path with an empty body.
    /// </summary>
    private readonly Func<string, SignedDeviceRequest> _sign;
    /// <summary>
    /// Serves both as the deadline of each network phase and as the maximum gap between two body
    /// reads in StallBoundStream.
    /// </summary>
    private readonly TimeSpan _stallTimeout;
    /// <summary>
    /// Holds the most specific asset or body failure of the current run. PrepareCoreAsync resets
    /// it, OpenAsync and the stall callbacks set it, and PrepareAsync plus the post-staging check
    /// read it to replace a generic reason.
    /// </summary>
    private string? _lastAssetError;

    /// <summary>
    /// <paramref name="deviceKey"/> wordt bij iedere poging opnieuw
    /// opgevraagd, nooit een eerder uitgelezen waarde.
    /// </summary>
    public OfflineSetPreparer(
        HttpClient http,
        Func<CancellationToken, Task<string>> deviceKey,
        DeviceRequestSigner signer,
        string guestBundleDir,
        OfflineSnapshotStore store)
    {
        _http = http;
        _deviceKey = deviceKey;
        _guestBundleDir = guestBundleDir;
        _store = store;
        // The signature covers only GET on the fixed offline-set path; the body argument is empty
        // because the request sends none.
        _sign = (key) => signer.Sign(key, HttpMethod.Get, Path, string.Empty);
        _stallTimeout = TimeSpan.FromSeconds(30);
        // Set only when the caller left it null. The relative Path in the request and the relative
        // asset URLs in ResolveAssetUri both depend on a non-null base.
        _http.BaseAddress ??= new Uri("https://app.kiosk.example");
    }

    /// <summary>Test-constructor: vaste sleutel.</summary>
    internal OfflineSetPreparer(
        HttpClient http,
        Func<string, SignedDeviceRequest> sign,
        string guestBundleDir,
        OfflineSnapshotStore store,
        TimeSpan stallTimeout)
    {
        _http = http;
        _sign = sign;
        // The key function returns a fixed string, so the injected sign delegate alone decides the
        // header values.
        _deviceKey = (_) => Task.FromResult("fixture");
        _guestBundleDir = guestBundleDir;
        _store = store;
        _stallTimeout = stallTimeout;
        _http.BaseAddress ??= new Uri("https://app.kiosk.example");
    }

    /// <summary>
    /// De op schijf bijgehouden guest-bundle: BuildId, bestandsmanifest en
    /// de entry-vermelding.
    /// </summary>
    public sealed record GuestBundle(
        [property: System.Text.Json.Serialization.JsonPropertyName("build_id")]
        string BuildId,
        [property: System.Text.Json.Serialization.JsonPropertyName("entry")]
        string Entry,
        [property: System.Text.Json.Serialization.JsonPropertyName("files")]
        List<OfflineFile> Files);

    /// <summary>Geparste response <c>{ "ok": true, ... }</c>.</summary>
    public sealed record EventSet(
        [property: System.Text.Json.Serialization.JsonPropertyName("ok")]
        bool Ok,
        [property: System.Text.Json.Serialization.JsonPropertyName("schema")]
        int Schema,
        [property: System.Text.Json.Serialization.JsonPropertyName("version")]
        string Version,
        [property: System.Text.Json.Serialization.JsonPropertyName("tenant_id")]
        string TenantId,
        [property: System.Text.Json.Serialization.JsonPropertyName("device_id")]
        string DeviceId,
        [property: System.Text.Json.Serialization.JsonPropertyName("event_id")]
        string EventId,
        [property: System.Text.Json.Serialization.JsonPropertyName("config_fingerprint")]
        string ConfigFingerprint,
        [property: System.Text.Json.Serialization.JsonPropertyName("files")]
        List<SetFile> Files);

    /// <summary>
    /// Eén assetverwijzing uit de set: <c>url</c> of <c>inline_base64</c>,
    /// met Size/Sha256 voor verificatie.
    /// </summary>
    public sealed record SetFile(
        [property: System.Text.Json.Serialization.JsonPropertyName("path")]
        string Path,
        [property: System.Text.Json.Serialization.JsonPropertyName("size")]
        long Size,
        [property: System.Text.Json.Serialization.JsonPropertyName("sha256")]
        string Sha256,
        [property: System.Text.Json.Serialization.JsonPropertyName("url")]
        string? Url,
        [property: System.Text.Json.Serialization.JsonPropertyName("inline_base64")]
        string? InlineBase64);

    /// <summary>
    /// Sidecar die na een voltooide preparatie achterblijft (zie
    /// <see cref="OfflineSnapshotStore.OfflineReadyPath"/>): alleen metadata,
    /// geen bytes.
    /// </summary>
    public sealed record OfflineReady(
        [property: System.Text.Json.Serialization.JsonPropertyName("version")]
        string Version,
        [property: System.Text.Json.Serialization.JsonPropertyName("config_fingerprint")]
        string ConfigFingerprint,
        [property: System.Text.Json.Serialization.JsonPropertyName("tenant_id")]
        string TenantId,
        [property: System.Text.Json.Serialization.JsonPropertyName("device_id")]
        string DeviceId,
        [property: System.Text.Json.Serialization.JsonPropertyName("ready_utc")]
        string ReadyUtc);

    /// <summary>
    /// Leest de guest-bundle.json uit de bundelmap; <c>null</c> als hij er
    /// niet is.
    /// </summary>
    public static GuestBundle? ReadGuestBundle(string dir)
    {
        // Returns null only when the file is absent or contains a JSON null; malformed JSON
        // throws. During PrepareAsync that exception is caught and classified by the general
        // handler.
        var path = System.IO.Path.Combine(dir, "guest-bundle.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<GuestBundle>(File.ReadAllText(path), Json)
            : null;
    }

    /// <summary>
    /// Wraps PrepareCoreAsync so that every failure except cancellation by the caller comes back as
    /// a SnapshotStageResult instead of an exception.
    /// </summary>
    public async Task<SnapshotStageResult> PrepareAsync(
        string tenantId,
        string deviceId,
        CancellationToken ct)
    {
        try
        {
            return await PrepareCoreAsync(tenantId, deviceId, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The classified reason is replaced by _lastAssetError when one was recorded, for
            // example "asset_http_404:event/assets/a.png" instead of the class of the thrown
            // InvalidDataException.
            var reason = OfflinePrepareErrors.Classify(ex);
            var assetErr = _lastAssetError;
            if (assetErr is not null) reason = assetErr;
            // Only an IOException whose low 16 HResult bits equal 39 or 112 yields Failed; for
            // example 0x80070070 masks to 0x70, which is 112. Every other exception yields
            // Invalid.
            var fileExhausted = ex is IOException io && (io.HResult & 0xFFFF) is 39 or 112;
            return new SnapshotStageResult(
                fileExhausted ? SnapshotStageOutcome.Failed : SnapshotStageOutcome.Invalid,
                reason);
        }
    }

    /// <summary>
    /// Tenant- en device-id zoals de server ze bij de laatste geparste set
    /// teruggaf.
    /// </summary>
    public (string, string)? LastServerIdentity { get; private set; }

    /// <summary>
    /// Stages are reported in this order: bundle, endpoint, parse, assets, activate. This call
    /// changes only the Stage field of the shared state.
    /// </summary>
    private static void Stage(string stage)
        => OfflinePrepareState
            .Update(s => s with { Stage = stage });

    private async Task<SnapshotStageResult> PrepareCoreAsync(
        string tenantId,
        string deviceId,
        CancellationToken ct)
    {
        // Cleared first so an asset error from an earlier run on this instance cannot override
        // this run's reason.
        _lastAssetError = null;
        Stage("bundle");
        var bundle = ReadGuestBundle(_guestBundleDir);
        if (bundle is null)
            return new SnapshotStageResult(SnapshotStageOutcome.Invalid, "guest_bundle_missing");

        Stage("endpoint");
        var key = await NetworkPhaseAsync(
            (t) => _deviceKey(t),
            ct);
        var signed = _sign(key);
        using var req = new HttpRequestMessage(HttpMethod.Get, Path);
        // The four values come from the signer unchanged; TryAddWithoutValidation keeps HttpClient
        // from reformatting them.
        req.Headers.TryAddWithoutValidation("x-torrinia-device", signed.DeviceKey);
        req.Headers.TryAddWithoutValidation("x-torrinia-timestamp", signed.Timestamp);
        req.Headers.TryAddWithoutValidation("x-torrinia-nonce", signed.Nonce);
        req.Headers.TryAddWithoutValidation("x-torrinia-signature", signed.Signature);
        // ResponseHeadersRead makes the phase timeout cover the wait until headers arrive. The
        // body is streamed afterwards under the per-read bound of StallBoundStream.
        using var res = await NetworkPhaseAsync(
            (t) => _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, t),
            ct);
        await using var endpointBody = await NetworkPhaseAsync(
            (t) => res.Content.ReadAsStreamAsync(t),
            ct);
        // When reads stall, the callback records endpoint_body_stalled, so PrepareAsync reports
        // that instead of the generic timeout classification.
        await using var boundedBody = new StallBoundStream(
            endpointBody,
            _stallTimeout,
            () => _lastAssetError = "endpoint_body_stalled");
        using var reader = new StreamReader(boundedBody);
        // The body is read fully before the status check so that error responses can still be
        // parsed for a code and an asset.
        var body = await reader.ReadToEndAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            // A non-success status gives Failed, not Invalid. A 409 with {"error":"not_ready"}
            // becomes "http_409:not_ready", and without a usable error field it becomes
            // "http_409".
            var (errCode, errAsset, errKind) = ParseError(body);
            OfflinePrepareState.Update(s =>
                s with { HttpStatus = (int)res.StatusCode,
                    FailedAsset = errAsset, FailedAssetKind = errKind });
            return new SnapshotStageResult(SnapshotStageOutcome.Failed,
                errCode is null ? $"http_{(int)res.StatusCode}"
                    : $"http_{(int)res.StatusCode}:{errCode}");
        }
        OfflinePrepareState.Update(s => s with { HttpStatus = (int)res.StatusCode });

        Stage("parse");
        EventSet? set;
        // Malformed JSON gives invalid_response, while a literal JSON null gives invalid_set.
        try { set = JsonSerializer.Deserialize<EventSet>(body, Json); }
        catch (JsonException) { return new SnapshotStageResult(SnapshotStageOutcome.Invalid, "invalid_response"); }
        if (set is null) return new SnapshotStageResult(SnapshotStageOutcome.Invalid, "invalid_set");
        // Recorded before Compose, so callers can still see what the server returned when the
        // identity check fails.
        LastServerIdentity = (set.TenantId, set.DeviceId);

        var (manifest, why) = Compose(bundle, set, tenantId, deviceId);
        // Contract failures still carry set.Version in the result.
        if (manifest is null) return new SnapshotStageResult(SnapshotStageOutcome.Invalid, why!, set.Version);
        // The totals come from the merged manifest, so BytesTotal counts bundle files as well as
        // event files.
        OfflinePrepareState.Update(s => s with
        {
            Version = set.Version,
            FilesTotal = manifest.Files.Count,
            FilesDone = 0,
            BytesTotal = manifest.Files.Sum(f => f.Size)
        });
        Stage("assets");
        // Holds the download details (url or inline data) that the manifest entries lack.
        // Duplicate paths make ToDictionary throw, and that exception ends in PrepareAsync's
        // general handler.
        var byPath = set.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);

        var result = await _store.StageAndActivateAsync(
            manifest,
            async (file, token) =>
            {
                // When the store reports a local copy, that file is opened directly and no
                // failed-asset marker is set.
                var local = _store.FindLocalFile(file);
                if (local is not null) return File.OpenRead(local);
                // The file is marked as failed before opening, so any exception thrown while
                // opening it leaves the state naming it; the marker is cleared only after a
                // successful staging.
                OfflinePrepareState.Update(s => s with
                {
                    FailedAsset = file.Path, FailedAssetKind = KindOf(file.Path)
                });
                return await OpenAsync(file, byPath, token);
            },
            ct,
            reportVerified: done => OfflinePrepareState.Update(s => s with { FilesDone = done }));
        // Only a Failed outcome takes _lastAssetError as its reason; an Invalid outcome keeps the
        // store's own reason.
        if (result.Outcome == SnapshotStageOutcome.Failed
            && _lastAssetError is { } store)
            result = result with { Reason = store };
        if (result.Outcome is SnapshotStageOutcome.Staged
            or SnapshotStageOutcome.Activated)
        {
            // Success clears the markers set in the open callback and shows progress as complete.
            OfflinePrepareState.Update(s => s with
            {
                FailedAsset = null,
                FailedAssetKind = null,
                FilesDone = s.FilesTotal
            });
            // RecoverFromAppliedStateAsync later reads this saved set, and because inline bytes
            // are stripped, recovered event files must come from local copies.
            Stage("activate");
            // Bewaar de geverifieerde set, zonder inline-bytes, naast het manifest.
            await WriteAtomicAsync(
                _store.AppliedSetPath,
                JsonSerializer.Serialize(set with
                {
                    Files = set.Files.Select(f => f with { InlineBase64 = null }).ToList()
                }, Json),
                ct);
            // Written after the applied set, so the sidecar appears only once both files exist.
            await WriteOfflineReadyAsync(_store, manifest, ct);
        }
        return result;
    }

    /// <summary>
    /// Leest code, asset-pad en asset-soort uit een foutresponse; alleen
    /// veilige, korte waarden komen terug.
    /// </summary>
    public static (string?, string?, string?) ParseError(string body)
    {
        // Empty or whitespace bodies give three nulls, and the caller then falls back to a plain
        // http_<status> reason.
        if (string.IsNullOrWhiteSpace(body)) return (null, null, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A non-object root, such as an array or a string, yields no values.
            if (root.ValueKind != JsonValueKind.Object) return (null, null, null);
            // The error code passes only if SafeToken accepts it with a limit of 40 characters.
            var code = root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String
                ? SafeToken(err.GetString(), 40)
                : null;
            string? asset = null;
            string? kind = null;
            if (root.TryGetProperty("asset", out var assetEl) && assetEl.ValueKind == JsonValueKind.Object)
            {
                var path = assetEl.TryGetProperty("path", out var pathEl) && pathEl.ValueKind == JsonValueKind.String
                    ? SafeToken(pathEl.GetString(), 80)
                    : null;
                // The asset path is kept only if it is a safe token of at most 80 characters under
                // "event/assets/". "event/assets/logo.png" is kept; "bundle/app.js" is dropped.
                asset = path is not null && path.StartsWith("event/assets/", StringComparison.Ordinal) ? path : null;
                kind = assetEl.TryGetProperty("kind", out var kindEl) && kindEl.ValueKind == JsonValueKind.String
                    ? SafeToken(kindEl.GetString(), 10)
                    : null;
            }
            return (code, asset, kind);
        }
        catch (JsonException)
        {
            // Malformed JSON yields nulls instead of throwing, so the error path in
            // PrepareCoreAsync always produces a result.
            return (null, null, null);
        }
    }

    /// <summary>
    /// Combineert bundle + set tot het offline-manifest. Faalt bij iedere
    /// contractbreuk.
    /// </summary>
    public static (CydaTro.Core.Offline.OfflineManifest? Manifest, string? Why) Compose(
        GuestBundle bundle, EventSet set, string tenantId, string deviceId)
    {
        // Checks run in this order: ok flag and schema 1, exact ordinal identity match, then the
        // path split. Every set file must lie under "event/" and no bundle file may, so the two
        // lists cannot share a path.
        if (!set.Ok || set.Schema != 1)
            return (null, "invalid_set");
        if (!string.Equals(set.TenantId, tenantId, StringComparison.Ordinal)
            || !string.Equals(set.DeviceId, deviceId, StringComparison.Ordinal))
            return (null, "identity_mismatch");
        if (set.Files.Any(f => !f.Path.StartsWith("event/", StringComparison.Ordinal)))
            return (null, "event_path_outside_event");
        if (bundle.Files.Any(f => f.Path.StartsWith("event/", StringComparison.Ordinal)))
            return (null, "bundle_path_in_event");

        // The version appends at most the first 12 ASCII letters and digits of BuildId. For
        // Version "v7" and BuildId "ab-12_cd34ef5678gh" the filtered text is "ab12cd34ef5678gh",
        // giving "v7-gab12cd34ef56". Set files are copied with path, size and hash only.
        var manifest = new CydaTro.Core.Offline.OfflineManifest
        {
            Version = set.Version + "-g" + new string(bundle.BuildId.Where(char.IsAsciiLetterOrDigit).Take(12).ToArray()),
            TenantId = tenantId,
            DeviceId = deviceId,
            EventId = set.EventId,
            ConfigFingerprint = set.ConfigFingerprint,
            Entry = bundle.Entry,
            Files = bundle.Files
                .Concat(set.Files.Select(f => new CydaTro.Core.Offline.OfflineFile
                {
                    Path = f.Path,
                    Size = f.Size,
                    Sha256 = f.Sha256,
                }))
                .ToList(),
        };
        // The final rules live in OfflineManifestRules; a non-null result becomes the failure
        // reason.
        var rule = CydaTro.Core.Offline.OfflineManifestRules.Validate(manifest);
        return rule is null ? (manifest, null) : (null, rule);
    }

    /// <summary>
    /// Boot-herstel: een startbare snapshot wordt direct gebruikt; anders
    /// wordt de laatst toegepaste set opnieuw uit lokale bestanden
    /// gepubliceerd, mits tenant en device bekend zijn.
    /// </summary>
    public static async Task<(LoadedSnapshot?, string?, SnapshotStageResult?)> ResolveOrRecoverAsync(
        string guestBundleDir,
        OfflineSnapshotStore store,
        string? tenantId,
        string? deviceId,
        CancellationToken ct)
    {
        // Without a tenant or device, no recovery is attempted, and the store's reason is returned
        // with a null recovery result.
        var (snapshot, reason) = await store.ResolveStartableAsync(ct, null);
        if (snapshot is not null || string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(deviceId))
            return (snapshot, reason, null);
        try
        {
            var recovered = await RecoverFromAppliedStateAsync(guestBundleDir, store, tenantId, deviceId, ct);
            if (recovered.Outcome is SnapshotStageOutcome.Staged
                or SnapshotStageOutcome.Activated)
            {
                // After a successful recovery the store is asked again, so the returned snapshot
                // comes from the same resolution path as a normal boot.
                var (again, againReason) = await store.ResolveStartableAsync(ct, null);
                return (again, againReason, recovered);
            }
            // Both reasons are joined, for example "<store reason>; recover:applied_set_missing".
            return (null, reason + "; recover:" + recovered.Reason, recovered);
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException is rethrown here, including one not raised by ct.
            throw;
        }
        catch (Exception ex)
        {
            // Other exceptions contribute only their type name, for example ";
            // recover:IOException".
            return (null, reason + "; recover:" + ex.GetType().Name, null);
        }
    }

    /// <summary>
    /// Publiceert de laatst toegepaste set opnieuw, uitsluitend met lokaal
    /// aanwezige bestanden; er wordt niets gedownload.
    /// </summary>
    public static async Task<SnapshotStageResult> RecoverFromAppliedStateAsync(
        string guestBundleDir,
        OfflineSnapshotStore store,
        string tenantId,
        string deviceId,
        CancellationToken ct)
    {
        var bundle = ReadGuestBundle(guestBundleDir);
        if (bundle is null)
            return new SnapshotStageResult(SnapshotStageOutcome.Invalid, "guest_bundle_missing");

        EventSet? set;
        try
        {
            // An unreadable or malformed applied set is treated the same as a missing one.
            set = File.Exists(store.AppliedSetPath)
                ? JsonSerializer.Deserialize<EventSet>(
                    await File.ReadAllTextAsync(store.AppliedSetPath, ct), Json)
                : null;
        }
        catch (Exception)
        {
            set = null;
        }
        if (set is null)
            return new SnapshotStageResult(SnapshotStageOutcome.Invalid, "applied_set_missing");

        // The same Compose checks apply, so a saved set for a different tenant or device gives
        // identity_mismatch.
        var (manifest, why) = Compose(bundle, set, tenantId, deviceId);
        if (manifest is null) return new SnapshotStageResult(SnapshotStageOutcome.Invalid, why!, set.Version);

        // The trailing separator stops a sibling folder such as "bundle2" from passing the prefix
        // check meant for "bundle".
        var bundleRoot = System.IO.Path.GetFullPath(guestBundleDir).TrimEnd(System.IO.Path.DirectorySeparatorChar)
                         + System.IO.Path.DirectorySeparatorChar;
        // Every event file is checked before staging begins, so a missing file returns Invalid
        // with its path instead of throwing partway through staging.
        foreach (var eventFile in manifest.Files.Where(f => f.Path.StartsWith("event/", StringComparison.Ordinal)))
        {
            if (store.FindLocalFile(eventFile) is null)
                return new SnapshotStageResult(SnapshotStageOutcome.Invalid,
                    "local_asset_missing:" + eventFile.Path, set.Version);
        }

        var result = await store.StageAndActivateAsync(
            manifest,
            (file, _) =>
            {
                // A file that vanished after the pre-check throws local_asset_missing inside the
                // store.
                if (file.Path.StartsWith("event/", StringComparison.Ordinal))
                    return Task.FromResult<Stream>(File.OpenRead(
                        store.FindLocalFile(file) ?? throw new InvalidDataException("local_asset_missing")));
                // GetFullPath resolves ".." segments, so a path like "../x.js" ends outside
                // bundleRoot and is rejected.
                var local = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(guestBundleDir, file.Path.Replace('/', System.IO.Path.DirectorySeparatorChar)));
                if (!local.StartsWith(bundleRoot, StringComparison.Ordinal))
                    throw new InvalidDataException("unsafe_path");
                return Task.FromResult<Stream>(File.OpenRead(local));
            },
            ct,
            reportVerified: null);
        // The sidecar is refreshed only when recovery staged or activated the manifest.
        if (result.Outcome is SnapshotStageOutcome.Staged
            or SnapshotStageOutcome.Activated)
            await WriteOfflineReadyAsync(store, manifest, ct);
        return result;
    }

    /// <summary>
    /// Bepaalt de download-URI van een asset: een relatief pad alleen als het
    /// een beheerd screen-asset is en de basis https gebruikt, anders alleen
    /// een absolute https-URL.
    /// </summary>
    public static Uri? ResolveAssetUri(string? url, Uri baseAddress)
    {
        // Null or empty input yields null, and OpenAsync then reports asset_url_invalid.
        if (string.IsNullOrEmpty(url)) return null;
        if (url.StartsWith('/'))
        {
            // A relative URL must match the managed pattern, and the base must use https.
            if (!ManagedScreenAsset.IsMatch(url) || baseAddress.Scheme != Uri.UriSchemeHttps)
                return null;
            return new Uri(new Uri(baseAddress.GetLeftPart(UriPartial.Authority)), url);
        }
        // Any other URL must parse as absolute https. Plain http or a relative URL without a
        // leading slash yields null.
        return Uri.TryCreate(url, UriKind.Absolute, out var absolute) && absolute.Scheme == Uri.UriSchemeHttps
            ? absolute
            : null;
    }

    private async Task<Stream> OpenAsync(
        OfflineFile file, Dictionary<string, SetFile> eventFiles, CancellationToken ct)
    {
        // Paths present in the set are event files; everything else falls through to the bundle
        // folder.
        if (eventFiles.TryGetValue(file.Path, out var f))
        {
            // Inline data takes precedence over url; invalid base64 makes Convert throw a
            // FormatException.
            if (f.InlineBase64 is { } b64)
                return new MemoryStream(Convert.FromBase64String(b64));
            var baseAddress = _http.BaseAddress;
            // A null BaseAddress is treated the same as an invalid URL.
            var assetUri = baseAddress is null
                ? null
                : ResolveAssetUri(f.Url, baseAddress);
            if (assetUri is null)
            {
                // Recorded before throwing so that PrepareAsync reports this reason instead of the
                // class of the exception.
                _lastAssetError = $"asset_url_invalid:{file.Path}";
                OfflinePrepareState.Update(s => s with
                {
                    FailedAsset = file.Path, FailedAssetKind = KindOf(file.Path)
                });
                throw new InvalidDataException("asset_url_invalid");
            }
            HttpResponseMessage? res;
            try
            {
                // The phase timeout covers only the wait until headers arrive; the body is bounded
                // afterwards per read.
                res = await NetworkPhaseAsync(
                    (t) => _http.GetAsync(
                        assetUri,
                        HttpCompletionOption.ResponseHeadersRead,
                        t),
                    ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException
                                       || !ct.IsCancellationRequested)
            {
                // Cancellation by the caller passes through unrecorded; timeouts and other
                // failures are recorded as asset_download_failed:<class>:<path>.
                _lastAssetError =
                    $"asset_download_failed:{OfflinePrepareErrors.Classify(ex)}:{file.Path}";
                OfflinePrepareState.Update(s => s with
                {
                    FailedAsset = file.Path, FailedAssetKind = KindOf(file.Path)
                });
                throw;
            }
            if (!res.IsSuccessStatusCode)
            {
                _lastAssetError = $"asset_http_{(int)res.StatusCode}:{file.Path}";
                OfflinePrepareState.Update(s => s with
                {
                    FailedAsset = file.Path, FailedAssetKind = KindOf(file.Path)
                });
                // No stream takes ownership of this response, so it is disposed here.
                res.Dispose();
                throw new InvalidDataException("asset_unavailable");
            }
            try
            {
                // The wrapper takes ownership of res and disposes it together with the body
                // stream.
                return new StallBoundStream(
                    await NetworkPhaseAsync(
                        (t) => res.Content.ReadAsStreamAsync(t),
                        ct),
                    _stallTimeout,
                    () =>
                    {
                        _lastAssetError = $"asset_body_stalled:{file.Path}";
                        OfflinePrepareState.Update(s => s with
                        {
                            FailedAsset = file.Path,
                            FailedAssetKind = KindOf(file.Path)
                        });
                    },
                    res);
            }
            catch
            {
                // Getting the stream failed before any wrapper owned the response, so it is
                // disposed here.
                res.Dispose();
                throw;
            }
        }
        // Bundelbestanden: pad onder de bundelmap, niet opnieuw downloaden.
        var local = System.IO.Path.GetFullPath(
            System.IO.Path.Combine(_guestBundleDir, file.Path.Replace('/', System.IO.Path.DirectorySeparatorChar)));
        // Same containment check as in recovery; the trailing separator blocks sibling folders
        // that share a name prefix.
        var root = System.IO.Path.GetFullPath(_guestBundleDir).TrimEnd(System.IO.Path.DirectorySeparatorChar)
                   + System.IO.Path.DirectorySeparatorChar;
        if (!local.StartsWith(root, StringComparison.Ordinal))
            throw new InvalidDataException("unsafe_path");
        return File.OpenRead(local);
    }

    private async Task<T> NetworkPhaseAsync<T>(
        Func<CancellationToken, Task<T>> action,
        CancellationToken ct)
    {
        // The deadline covers the whole action. When the linked token fires but the caller's token
        // does not, the cancellation is rethrown as TimeoutException, while the caller's own
        // cancellation still propagates as OperationCanceledException.
        using var phase = CancellationTokenSource.CreateLinkedTokenSource(ct);
        phase.CancelAfter(_stallTimeout);
        try
        {
            return await action(phase.Token);
        }
        catch (OperationCanceledException)
        when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("network_phase_stalled");
        }
    }

    /// <summary>
    /// Laat alleen korte waarden uit ASCII-letters, cijfers en <c>- . / _</c>
    /// door, zonder <c>//</c>; anders <c>null</c>.
    /// </summary>
    internal static string? SafeToken(string? value, int max)
    {
        // With max 80, "event/assets/a.png" passes. "a//b", text with non-ASCII letters, an empty
        // string or 81 characters all yield null.
        if (value is null || value.Length <= 0 || value.Length > max
            || !value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or '_')
            || value.Contains("//"))
            return null;
        return value;
    }

    /// <summary>De bestandsextensie in kleine letters, zonder punt.</summary>
    static string KindOf(string path)
        => System.IO.Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

    /// <summary>
    /// Sidecar geschreven direct na een voltooide offline-preparatie.
    /// </summary>
    private static Task WriteOfflineReadyAsync(
        OfflineSnapshotStore store, OfflineManifest m, CancellationToken ct)
        => WriteAtomicAsync(store.OfflineReadyPath, JsonSerializer.Serialize(
            new OfflineReady(
                m.Version,
                m.ConfigFingerprint,
                m.TenantId,
                m.DeviceId,
                DateTimeOffset.UtcNow.ToString("O")),
            Json), ct);

    /// <summary>
    /// De offline-ready-identiteit op schijf, of null als hij niet (meer)
    /// leesbaar is.
    /// </summary>
    public static OfflineReady? ReadOfflineReady(OfflineSnapshotStore store)
    {
        // Any read or parse failure yields null rather than an exception.
        try
        {
            return File.Exists(store.OfflineReadyPath)
                ? JsonSerializer.Deserialize<OfflineReady>(
                    File.ReadAllText(store.OfflineReadyPath), Json)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Schrijft eerst naar een tijdelijk bestand en vervangt daarna het doel.
    /// </summary>
    private static async Task WriteAtomicAsync(string path, string text, CancellationToken ct)
    {
        // The temporary file sits next to the target, so the move stays in one directory. A
        // failure before the move leaves the previous target intact, and a leftover .tmp file is
        // overwritten on the next write.
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, text, ct);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Alleen-lezen stream die iedere leesactie begrenst op de stall-timeout
    /// en bij het sluiten ook de bijbehorende response vrijgeeft.
    /// </summary>
    private sealed class StallBoundStream : Stream
    {
        private readonly Stream _inner;
        private readonly TimeSpan _timeout;
        private readonly Action _stalled;
        /// <summary>
        /// When set, this is disposed together with the inner stream.
        /// </summary>
        private readonly IDisposable? _response;

        public StallBoundStream(Stream inner, TimeSpan timeout, Action stalled, IDisposable? response = null)
        {
            _inner = inner;
            _timeout = timeout;
            _stalled = stalled;
            _response = response;
        }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// Length and Position are unsupported, so consumers must read until a read returns zero
        /// bytes.
        /// </summary>
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Each read gets a fresh deadline. A slow but steady body never times out; only a single
        /// read waiting longer than _timeout does.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
            read.CancelAfter(_timeout);
            try
            {
                return await _inner.ReadAsync(buffer, read.Token);
            }
            catch (OperationCanceledException)
            when (!ct.IsCancellationRequested)
            {
                // The callback runs before the throw so that the specific reason is recorded
                // first.
                _stalled();
                throw new TimeoutException("body_stalled");
            }
        }

        /// <summary>
        /// The array overload routes through the Memory overload, so it gets the same stall bound.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        /// <summary>
        /// Synchronous reads are unsupported, so consumers must read asynchronously.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The inner stream is disposed first, then the response it was read from.
                _inner.Dispose();
                _response?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
