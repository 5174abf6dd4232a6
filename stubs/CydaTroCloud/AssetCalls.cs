// A plain stand-in for the CydaTro cloud backend, for local runs and tests: the tenant's screen
// assets and branding image an operator call uploads, served under the paths the booth's offline
// set and start screen name, and the app-version answer the booth's network probe reads.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CydaTro.Stubs.Cloud;

/// <summary>One uploaded file; Source is the path the booth knows it by.</summary>
public sealed record Asset(string Source, string Sha256, string Extension, byte[] Bytes)
{
    /// <summary>Where the booth's offline set keeps it.</summary>
    public string LocalPath => $"event/assets/{Sha256}.{Extension}";

    public string ContentType => Extension switch
    {
        "mp4" => "video/mp4", "jpg" => "image/jpeg", "png" => "image/png", "webp" => "image/webp",
        "svg" => "image/svg+xml", _ => "image/gif",
    };
}

public sealed partial class Cloud
{
    /// <summary>Per tenant, each asset by its source path.</summary>
    private readonly Dictionary<string, Dictionary<string, Asset>> _assets = new(StringComparer.Ordinal);

    /// <summary>
    /// Stores a screen asset (mp4, jpg, png, webp, svg, gif) under
    /// /api/public/booth/screen-asset/&lt;tenant&gt;/&lt;sha256&gt;.&lt;ext&gt;, or with branding:true the tenant's
    /// branding image (jpg, png, webp) under /api/public/branding/&lt;tenant&gt;. The tenant is tenant_id,
    /// else the one tenant of the targeted devices.
    /// </summary>
    public IResult SetAsset(JsonNode? body)
    {
        var tenant = Json.Str(body, "tenant_id") ?? (Targets(body).Select(d => d.TenantId).Distinct().ToList() is [{ } one] ? one : null);
        if (tenant is null) return Error(404, "unknown_tenant");
        var branding = Json.Flag(body, "branding");
        var ext = Json.Str(body, "ext");
        if (!(branding ? ext is "jpg" or "png" or "webp" : ext is "mp4" or "jpg" or "png" or "webp" or "svg" or "gif"))
            return Error(400, "unsupported_ext");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(Json.Str(body, "content_base64") ?? ""); }
        catch (FormatException) { return Error(400, "invalid_content"); }
        if (bytes.Length == 0) return Error(400, "invalid_content");
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var source = branding ? $"/api/public/branding/{tenant}" : $"/api/public/booth/screen-asset/{tenant}/{sha}.{ext}";
        if (!_assets.TryGetValue(tenant, out var assets)) _assets[tenant] = assets = new(StringComparer.Ordinal);
        assets[source] = new Asset(source, sha, ext!, bytes);
        return Reply(new { tenant_id = tenant, path = source, sha256 = sha, size = bytes.Length });
    }

    /// <summary>GET of a screen asset or branding image: the stored bytes, else 404.</summary>
    public IResult GetAsset(HttpRequest request, string tenant)
    {
        lock (_gate)
            return _assets.GetValueOrDefault(tenant)?.GetValueOrDefault(request.Path.Value ?? "") is { } asset
                ? Results.Bytes(asset.Bytes, asset.ContentType) : Error(404, "asset_unknown");
    }

    /// <summary>The tenant's assets, as the offline set lists them.</summary>
    private List<Asset> TenantAssets(string? tenant) =>
        tenant is not null && _assets.TryGetValue(tenant, out var assets) ? assets.Values.ToList() : [];

    /// <summary>The newest app version the booths reported; the probe needs only a JSON 200.</summary>
    public IResult AppVersion()
    {
        lock (_gate)
        {
            var versions = _devices.Values.Select(d => d.AppVersion).Where(v => v.Length > 0).ToList();
            var newest = versions.OrderByDescending(v => Version.TryParse(v, out var p) ? p : new Version()).FirstOrDefault();
            return Reply(new { ok = true, version = newest, booths = versions.Count });
        }
    }
}
