namespace CydaTro.Core.Printing;

/// <summary>Default implementation: reports "not implemented" instead of pretending.</summary>
public sealed class NullBidiCapabilityProbe : IBidiCapabilityProbe
{
    /// <summary>
    /// A null name becomes "" and no keys are ever reported.
    /// </summary>
    public BidiProbeResult Probe(string printerName)
        => new(printerName ?? "", BidiProbeState.VendorInterfaceUnavailable,
               Array.Empty<string>(), "not_implemented");
}
