namespace CydaTro.Core.Sessions;

/// <summary>Regel voor de aftelling na een voltooide sessie: de ingestelde waarde wordt
/// afgerond en op minimaal 5s begrensd; een ontbrekende of ongeldige waarde valt terug op
/// de standaard van 10s.</summary>
public static class CompletionTiming
{
    /// <summary>Vertaal de Admin-instelling (ms, ontbrekend/ongeldig = standaard)
    /// naar de gehandhaafde aftelling in milliseconden.</summary>
    public static int Resolve(double? configuredMs)
    {
        // Null, NaN and infinity fall back to 10000 ms. The result is rounded and at least 5000,
        // so 4200.4 gives 5000 and 7499.6 gives 7500. The int.MaxValue bound keeps the cast in
        // range.
        var ms = configuredMs is double v && double.IsFinite(v)
            ? v
            : 10000d;
        ms = Math.Clamp(Math.Round(ms), 5000d, int.MaxValue);
        return (int)ms;
    }
}
