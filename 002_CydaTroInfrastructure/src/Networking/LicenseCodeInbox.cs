namespace CydaTro.Infrastructure.Networking;

// Eén inbox per proces: de brug vraagt de code, het aanroepende overdrachtsscherm
// ontvangt het voltooiingsbericht. Het is maar één code per koppeling, dus een
// uitwisselbare slot volstaat.
public static class LicenseCodeInbox
{
    private static string? _pending;
    public static event Action<string?>? Completed;

    /// <summary>
    /// A later Submit overwrites a code that has not been taken yet. A null code throws on Trim.
    /// </summary>
    public static void Submit(string code) => Volatile.Write(ref _pending, code.Trim());
    /// <summary>
    /// Exchange hands out each code at most once; further calls return null until the next Submit.
    /// </summary>
    public static string? Take() => Interlocked.Exchange(ref _pending, null);
    /// <summary>
    /// Handlers run synchronously on the caller's thread; a null error means success, as Describe
    /// shows.
    /// </summary>
    public static void Report(string? error) => Completed?.Invoke(error);

    // Vertaling van de foutcode naar een melding voor het overdrachtsscherm.
    public static string Describe(string? error)
    {
        return error switch
        {
            "unknown_license_code" => "Deze licentiecode is niet bekend. Controleer de code in Beheer onder Abonnement.",
            "booth_limit" => "Het maximum aantal booths van deze licentie is bereikt. Breid de licentie uit in Beheer.",
            "too_many_attempts" => "Te veel foute pogingen. Probeer het over 10 minuten opnieuw.",
            "other_tenant" => "Deze booth hoort al bij een ander account.",
            "network" => "Geen verbinding. Controleer internet en probeer opnieuw.",
            null => "Gekoppeld. De booth wordt voorbereid.",
            _ => "Koppelen lukte nu niet. Probeer het opnieuw."
        };
    }
}
