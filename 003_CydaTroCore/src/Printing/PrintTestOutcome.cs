namespace CydaTro.Core.Printing;

/// <summary>Het oordeel over één testafdruk, met een bericht voor de operator.</summary>
public sealed record PrintTestOutcome(
    PrintTestVerdict Verdict,
    string Message,
    bool PhysicalVerificationRequired);
