/*
 * Immutable record of one dependency's state, required flag and detail.
 */
namespace CydaTro.Core.Runtime;

public sealed record DependencyItem(string Key, DependencyState State, bool Required, string? Detail);
