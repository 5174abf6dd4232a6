namespace CydaTro.Core.Printing;

/// <summary>
/// De laatst opgeloste snijcapaciteit en de printer waar die bij hoort.
/// </summary>
public static class CutCapabilityReport
{
    /// <summary>
    /// Both fields start null, so Current returns (null, null) until the first Set.
    /// </summary>
    private static CutCapability? _current;
    private static string? _printer;

    /// <summary>De laatste bekende (printernaam, capaciteit), of (null, null) voor de eerste resolve.</summary>
    public static (string? Printer, CutCapability? Capability) Current =>
        (System.Threading.Volatile.Read(ref _printer),
         System.Threading.Volatile.Read(ref _current));

    /// <summary>Registreert de capaciteit voor <paramref name="printer"/>.</summary>
    public static void Set(string printer, CutCapability capability)
    {
        System.Threading.Volatile.Write(ref _printer, printer);
        // Capability na Printer schrijven.
        System.Threading.Volatile.Write(ref _current, capability);
    }
}
