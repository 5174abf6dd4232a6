/*
 * Immutable records for guest-facing data: surveys made of fields with options and a condition,
 * plus products, filters and consent settings.
 */
namespace CydaTro.Core.Sessions;

/// <summary>
/// With System.Text.Json, Expected is read and written under the JSON name "equals", while FieldId
/// keeps its default name.
/// </summary>
public sealed record GuestCondition(string FieldId, [property: System.Text.Json.Serialization.JsonPropertyName("equals")] string Expected);

public sealed record GuestField(string Id, string Type, string Label, string Help, bool Required, GuestOption[] Options, GuestCondition Condition);

public sealed record GuestSurvey(string Id, string Name, string Description, string UpdatedAt, GuestField[] Fields);

public sealed record GuestProduct(string Id, string Label, string TemplateId, int PriceCents);

public sealed record GuestFilter(string Id, string Label);

public sealed record GuestConsent(bool Required, string Social, string Text, string SubText);
