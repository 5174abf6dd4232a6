namespace CydaTro.Core.Printing;

/// <summary>Result of one capability probe.</summary>
/// <param name="Printer">Printer name (empty when none given).</param>
/// <param name="State">Observed state; see <see cref="BidiProbeState"/>.</param>
/// <param name="PresentStandardKeys">The candidate keys actually seen on the printer.</param>
/// <param name="Reason">Fixed diagnostic token, e.g. "not_implemented" — never a value or
/// exception message.</param>
public sealed record BidiProbeResult(
    string Printer,
    BidiProbeState State,
    IReadOnlyList<string> PresentStandardKeys,
    string Reason);
