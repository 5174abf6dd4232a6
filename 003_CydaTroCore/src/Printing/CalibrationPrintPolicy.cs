namespace CydaTro.Core.Printing;

/// <summary>The refusal contract for CALIB prints: dispatching one needs the printer ready
/// AND the double-strip format active.</summary>
public static class CalibrationPrintPolicy
{
    /// <returns>null when the print may proceed; otherwise the fixed refusal token:
    /// "printer_not_ready" or "double_strip_off".</returns>
    public static string? Refusal(bool canPrint, bool doubleStrip)
    {
        // Readiness is checked first, so when both conditions fail only "printer_not_ready" is
        // returned.
        if (!canPrint) return "printer_not_ready";
        if (!doubleStrip) return "double_strip_off";
        // Null is the only "proceed" answer; any non-null value is a refusal token for Explain.
        return null;
    }

    /// <summary>Operator-facing Dutch copy for a refusal reason.</summary>
    public static string Explain(string reason) => reason switch
    {
        "double_strip_off" => "Kalibratie vereist ‘dubbele strip’ op 10x15 (4x6) in Beheer → Camera & printer; "
                            + "het huidige formaat geeft geen twee strips.",
        "printer_not_ready" => "Printer is niet gereed voor deze kalibratie.",
        _ => "Kalibratie geweigerd (" + reason + ").",
    };
}
