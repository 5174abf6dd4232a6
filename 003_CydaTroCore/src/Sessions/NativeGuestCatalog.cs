/*
 * Reads guest choices from the device.nativeChoices part of a session JSON payload and decides
 * what a guest may be offered. Refusal returns a message when the catalog is unusable and null
 * when it is usable. Both permission checks first require that null. A product with a template id
 * uses that template, and one without gets every template no product claims.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Core.Sessions;

public sealed record NativeGuestCatalog(
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("templateMode")] string TemplateMode,
    [property: JsonPropertyName("templates")] JsonElement[] Templates,
    [property: JsonPropertyName("products")] GuestProduct[] Products,
    [property: JsonPropertyName("productMode")] string ProductMode,
    [property: JsonPropertyName("filters")] GuestFilter[] Filters,
    [property: JsonPropertyName("filterMode")] string FilterMode,
    [property: JsonPropertyName("fixedFilter")] string FixedFilter,
    [property: JsonPropertyName("consent")] GuestConsent Consent,
    [property: JsonPropertyName("pre")] GuestSurvey Pre,
    [property: JsonPropertyName("post")] GuestSurvey Post,
    [property: JsonPropertyName("photoCount")] int PhotoCount,
    [property: JsonPropertyName("unsupported")] string? Unsupported)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static NativeGuestCatalog? Parse(string? json)
    {
        // Blank input yields null without parsing, but malformed JSON still throws from
        // JsonDocument.Parse.
        if (string.IsNullOrWhiteSpace(json)) return null;
        using var document = JsonDocument.Parse(json);
        // A payload lacking device or device.nativeChoices yields null rather than an empty
        // catalog.
        return document.RootElement.TryGetProperty("device", out var device)
            && device.TryGetProperty("nativeChoices", out var native)
                ? JsonSerializer.Deserialize<NativeGuestCatalog>(native, Json)
                : null;
    }

    /// <summary>
    /// Checks run in order and only the first failing message is returned, so a wrong schema hides
    /// every later problem.
    /// </summary>
    public string? Refusal()
    {
        if (Schema != 1) return "Gastkeuzes niet bevestigd";
        if (Unsupported != null) return "Deze opmaak is nog niet beschikbaar";
        if (Templates.Length == 0 || Products.Length == 0) return "Gastontwerp ontbreekt";
        // A product fails on a negative price or on a template id matching no template; a null
        // template id passes.
        return Products.Any(p => p.PriceCents < 0 || (p.TemplateId != null && !Templates.Any(t => Id(t) == p.TemplateId)))
            ? "Printproduct niet beschikbaar" : null;
    }

    public JsonElement[] TemplatesFor(GuestProduct product)
    {
        var id = product.TemplateId;
        // Example: with templates a and b and products tied to a and to none, the untied product
        // gets only b.
        return id == null
            ? Templates.Where(template => !Products.Any(other => other.TemplateId == Id(template))).ToArray()
            : Templates.Where(template => Id(template) == id).ToArray();
    }

    /// <summary>
    /// Offline photos need one matching template, a single free untied product with id template, no
    /// fixed filter, no guest filter choice, no consent and no surveys.
    /// </summary>
    public bool AllowsOfflinePhoto(string templateId) =>
        Refusal() == null && TemplateMode == "single" && Templates.Length == 1 && Id(Templates[0]) == templateId
        && Products is [{ Id: "template", PriceCents: 0, TemplateId: null }] && FixedFilter == "none"
        && (FilterMode != "gast" || Filters.Length <= 1) && !Consent.Required && string.IsNullOrWhiteSpace(Consent.Text)
        && Consent.Social == "off" && (Pre == null || Pre.Fields.Length == 0) && (Post == null || Post.Fields.Length == 0);

    /// <summary>
    /// Unlike the offline check, this allows a price, a fixed filter and a post survey. The single
    /// product must resolve to exactly one template by the TemplatesFor rule.
    /// </summary>
    public bool AllowsWalkUpQr =>
        Refusal() == null && Products.Length == 1
        && Templates.Count(t => Products[0].TemplateId is { } id ? Id(t) == id : !Products.Any(p => p.TemplateId == Id(t))) == 1
        && (FilterMode != "gast" || Filters.Length <= 1) && !Consent.Required && string.IsNullOrWhiteSpace(Consent.Text)
        && Consent.Social == "off" && (Pre == null || Pre.Fields.Length == 0);

    /// <summary>
    /// A template without an id property throws; an id of JSON null becomes the empty string.
    /// </summary>
    public static string Id(JsonElement template) => template.GetProperty("id").GetString() ?? "";
}

public sealed record NativeGuestSelection(string ProductId, string TemplateId, string TemplateHash, string Filter,
    bool? NecessaryConsent, bool? SocialConsent, Dictionary<string, JsonElement> PreAnswers);
