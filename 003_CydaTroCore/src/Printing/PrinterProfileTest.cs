using System.Security.Cryptography;
using System.Text;

namespace CydaTro.Core.Printing;

/// <summary>
/// Testprofiel van een gekozen wachtrij. Twee aparte afdrukken, en pas na de tweede is dit machine-specifieke onderdeel af:
/// '10x15 zonder snijden' en 'twee strips met snijden'. Deze laag bewaart alleen wat er
/// werkelijk is bevestigd en evalueert pas daarna de machine-specifieke profielstatus; zij vervangt geen snijbewijsketen.
/// </summary>
public static class PrinterProfileTest
{
    public enum State { NotTested, Partial, Ready, Failed, Invalidated }
    public enum Step { FullPhotoNoCut, TwoStripsCut }

    public sealed record Profile(string Queue, string Signature, string CutRoute, bool? FullPhotoNoCutOk, bool? TwoStripsCutOk, DateTimeOffset UpdatedAt);

    /// <summary>
    /// Vingerafdruk van alles waarvan een eerder profiel afhangt: wachtrijnaam, driver, poort en de papierlijst.
    /// Als een van die vier verandert mag een oud 'werkt' niet blijven staan.
    /// </summary>
    public static string Signature(string queue, string? driverName, string? portName, IEnumerable<string> paperSizes)
    {
        // Names are trimmed, blanks dropped and the rest sorted ignoring case. The same papers
        // reported in another order or with extra spaces give the same signature.
        var papers = string.Join("|", (paperSizes ?? [])
            .Select(p => p.Trim()).Where(p => p.Length > 0)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
        // A null and an empty driver or port produce the same input.
        var input = $"{queue.Trim()}\n{driverName?.Trim()}\n{portName?.Trim()}\n{papers}";
        // SHA-256 yields 64 hex digits. Only the first 16 (64 bits) are kept, lower-cased.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).Substring(0, 16).ToLowerInvariant();
    }

    /// <summary>Geen profiel, dan 'niet getest'. Andere machine of een andere papierlijst, dan 'opnieuw testen'.</summary>
    public static State Evaluate(Profile? p, string queue, string currentSignature)
    {
        // Order matters. A different queue reads as untested before the signature is checked. A
        // changed signature reads as Invalidated even if the old results were failures.
        if (p is null || !string.Equals(p.Queue, queue, StringComparison.OrdinalIgnoreCase))
            return State.NotTested;
        if (!string.Equals(p.Signature, currentSignature, StringComparison.Ordinal))
            return State.Invalidated;
        // One failure outweighs the other step: a fail plus an untested step is Failed, not
        // Partial.
        if (p.FullPhotoNoCutOk == false || p.TwoStripsCutOk == false)
            return State.Failed;
        return p.FullPhotoNoCutOk == true && p.TwoStripsCutOk == true ? State.Ready : State.Partial;
    }

    /// <summary>
    /// Bewaart E&#233;n resultaat. Een oud profiel dat al bij deze wachtrij hoort bewaart zijn andere onderdeel, maar met
    /// een andere vingerafdruk (andere driver, poort of papierlijst) begint het profiel vers.
    /// </summary>
    public static Profile Record(Profile? prior, string queue, string signature, string cutRoute, Step step, bool ok, DateTimeOffset now)
    {
        // The prior profile is reused only for the same queue (ignoring case) and an identical
        // signature. Otherwise both results restart as untested.
        var kept = prior is not null && string.Equals(prior.Queue, queue, StringComparison.OrdinalIgnoreCase) && prior.Signature == signature
            ? prior
            : new Profile(queue, signature, cutRoute, null, null, now);
        // The cut route is overwritten on every step, so it holds the route of the latest test.
        // Any step other than FullPhotoNoCut sets the strip result.
        return step switch
        {
            Step.FullPhotoNoCut => kept with { CutRoute = cutRoute, FullPhotoNoCutOk = ok, UpdatedAt = now },
            _ => kept with { CutRoute = cutRoute, TwoStripsCutOk = ok, UpdatedAt = now },
        };
    }

    /// <summary>
    /// De gebruiker krijgt te zien *wat* wel en niet klopt, niet alleen 'opnieuw testen'.
    /// </summary>
    public static string Explain(State state, Profile? p, string cutRoute)
    {
        static string Mark(bool? v) => v switch { true => "goed", false => "fout", null => "nog niet getest" };
        var detail = p is null
            ? ""
            : $" 10x15 zonder snede: {Mark(p.FullPhotoNoCutOk)} · 2 strips met snede: {Mark(p.TwoStripsCutOk)}.";
        // Invalidated omits the per-step detail because those results belong to an older
        // signature.
        return state switch
        {
            State.Ready => "Printerprofiel getest en bevestigd." + detail
                + (cutRoute == "DriverSettingConfirmed"
                    ? " Let op: snijden staat vast in Windows; wisselen tussen strips en 10x15 per print kan alleen met een aparte wachtrij."
                    : ""),
            State.Partial => "Printerprofiel half getest." + detail + " Maak de ontbrekende test en bevestig het resultaat.",
            State.Failed => "Printertest mislukt." + detail + " " + FailureHint(p, cutRoute),
            State.Invalidated => "Driver, poort of papierlijst is veranderd sinds de vorige test. Test het printerprofiel opnieuw.",
            _ => "Printerprofiel nog niet getest. Stap 1: Test 10x15 zonder snijden. Stap 2: Test 2 strips + snijden. "
               + "Bevestig na elke afdruk wat je ziet.",
        };
    }

    /// <summary>
    /// Route strings must match the stored value exactly. Any other route gets the generic hint.
    /// The strip failure is checked first, so if both tests failed only the strip hint appears.
    /// </summary>
    private static string FailureHint(Profile? p, string cutRoute)
    {
        if (p?.TwoStripsCutOk == false)
            return cutRoute switch
            {
                "PrintTicket" or "DriverPaper"
                    => "De driver nam de snede-opdracht aan maar sneed niet: controleer of het juiste snijpapier is gekozen en of de driver up-to-date is.",
                "DriverSettingConfirmed"
                    => "Snijden in de printervoorkeuren van Windows staat waarschijnlijk uit: open Printervoorkeuren en zet het aan (DNP/Citizen: 2 inch cut; HiTi: split-papier).",
                _ => "Deze driver biedt geen snede die TORRINIA per afdruk kan zetten: installeer de officiële driver of gebruik een aparte wachtrij met snijden aan.",
            };
        if (p?.FullPhotoNoCutOk == false)
            return "De 10x15-foto werd toch gesneden of niet volledig geprint: snijden staat vast aan in Windows. Gebruik een aparte wachtrij zonder snijden voor de volledige foto.";
        return "";
    }
}
