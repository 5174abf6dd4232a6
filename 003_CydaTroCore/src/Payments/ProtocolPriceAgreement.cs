/*
 * Checks that the guest-facing price and the terminal price agree, and builds a Dutch blocking
 * message when they don't. Check returns null on agreement or a reason code, which Message turns
 * into text.
 */
namespace CydaTro.Core.Payments;

public static class ProtocolPriceAgreement
{
    public const string Unknown = "price_unknown";
    public const string Mismatch = "price_mismatch";

    public static string? Check(int? guestPriceCents, int hardwarePriceCents)
    {
        // Missing or non-positive prices count as unknown rather than a mismatch, e.g. (null, 250)
        // or (300, 0) both give Unknown.
        if (guestPriceCents is not { } price || price < 1 || hardwarePriceCents < 1)
        {
            return Unknown;
        }

        return price == hardwarePriceCents ? null : Mismatch;
    }

    public static string Message(string? reason, int? guestPriceCents, int hardwarePriceCents)
    {
        if (reason == Unknown)
        {
            return "Betalen geblokkeerd: sessieprijs onbekend. Stel de prijs in bij Betalingen en bij de terminal.";
        }

        // Any reason other than Unknown, including null, gives the mismatch text; a missing guest
        // price shows as zero.
        return $"Betalen geblokkeerd: gast ziet € {Euro(guestPriceCents ?? 0)}, terminal rekent € {Euro(hardwarePriceCents)}. Maak beide prijzen gelijk.";
    }

    /// <summary>
    /// 250 cents becomes 2.50, with the decimal separator taken from the current culture.
    /// </summary>
    private static string Euro(int cents) => (cents / 100M).ToString("0.00");
}
