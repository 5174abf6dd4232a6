namespace CydaTro.Core.Runtime;

/// <summary>The observed post-submit-safe facts and renderer reload policy.</summary>
public sealed record RendererEscalationInput(
    string ProcessFailedKind,
    int Reloads,
    int MaxReloads,
    bool BackoffElapsed,
    bool ActivityBusy,
    bool ServiceMenuOpen,
    bool AppRestartCooldownElapsed);
