using System.Text.Json;

namespace CydaTro.Infrastructure.Networking;

/// <summary>
/// Discovers package-local URL dependencies declared by a Canva-style poster template.
/// The list is intentionally template-shaped and never customer-device shaped.
/// </summary>
public static class DeviceExperienceTemplateAssets
{
    /// <summary>
    /// Sources come in order: background, frame overlay, then image elements in template order. A
    /// null template yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> PreparedSources(DeviceExperienceTemplate? template)
    {
        if (template is null) return [];
        var sources = new List<string>();
        Add(template.BackgroundImage, sources);
        Add(template.FrameOverlay, sources);
        foreach (var element in template.Elements)
        {
            if (element.ValueKind != JsonValueKind.Object) continue;
            // Only object elements whose type is exactly "image" are considered.
            if (!element.TryGetProperty("type", out var type) ||
                type.ValueKind != JsonValueKind.String ||
                type.GetString() != "image") continue;
            // The customer share QR is runtime-generated per session. Do not cache
            // the studio template fallback URL into the appliance package.
            if (element.TryGetProperty("field", out var field) &&
                field.ValueKind == JsonValueKind.String &&
                field.GetString() == "qr_code") continue;
            if (element.TryGetProperty("src", out var src) && src.ValueKind == JsonValueKind.String)
                Add(src.GetString(), sources);
        }
        return sources;
    }

    private static void Add(string? source, List<string> sources)
    {
        if (string.IsNullOrWhiteSpace(source)) return;
        // Inline data URIs need no separate download.
        if (source.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return;
        // The ordinal check keeps the first occurrence, so a URL shared by the background and an
        // element appears once.
        if (!sources.Contains(source, StringComparer.Ordinal)) sources.Add(source);
    }
}
