/*
 * Immutable description of one tool: identity, source, license and install defaults.
 */
namespace CydaTro.Core.Tools;

public sealed record ToolDefinition(
    string Id,
    string Name,
    string Source,
    bool RequiresAdmin,
    string? License,
    bool DefaultEnabled,
    bool Installable,
    string? Note);
