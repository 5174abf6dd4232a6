namespace CydaTro.Core.Payments;

public readonly record struct PaymentGateSnapshot(
    bool AllowPulseInput,
    bool AllowCreditCreation,
    IReadOnlyList<string> Blocks)
{
    /// <summary>
    /// Requires both permissions; Blocks is not consulted.
    /// </summary>
    public bool Allowed => AllowPulseInput && AllowCreditCreation;
}
