namespace CydaTro.Core.Printing;

/// <summary>Pure multi-product routing contract.
///
/// Only two products get their own routing:
/// - `two_strips_cut`: cut enabled.
/// - `single_full_photo_4x6`: full 10x15 photo with cut off.
///
/// A separate product queue is the preferred path; without one the main queue
/// is used when its driver can switch the cut per job or the operator setting
/// already matches.
/// </summary>
public static class PrintProductRouting
{
    /// <summary>Explicit product ids accepted at the core boundary. Legacy
    /// unknown/1x2 input intentionally routes to the existing queue/behaviour.</summary>
    public const string TwoStripsCut = "two_strips_cut";
    /// <summary>Full 10x15 photo without slicing. This product is illegal on a
    /// queue whose cut policy is fixed on.</summary>
    public const string FullPhoto4x6 = "single_full_photo_4x6";

    /// <summary>
    /// Only these two routes can switch the cut for each job. Every other route has a cut state
    /// fixed by the driver.
    /// </summary>
    public static bool SwitchesPerJob(CutRoute route)
        => route == CutRoute.DriverPaper || route == CutRoute.PrintTicket;

    /// <summary>Queue + cut decision for routed products; legacy keeps old path.</summary>
    public static Decision Decide(string product, string? mainQueue, string? productQueue,
        CutRoute mainRoute, bool operatorCutOnMain)
    {
        // Unrouted products report the cut as on whenever mainRoute is anything other than the
        // enum's default value.
        if (product is not (TwoStripsCut or FullPhoto4x6))
            return new Decision(mainQueue, mainRoute != default(CutRoute), "legacy", null);

        var cc = product == TwoStripsCut;
        // A product queue always wins, even when the main queue is empty, and its cut route is
        // never checked.
        if (!string.IsNullOrWhiteSpace(productQueue))
            return new Decision(productQueue, cc, "separate_queue", null);
        if (string.IsNullOrWhiteSpace(mainQueue))
            return new Decision(null, cc, "blocked", "Geen printer gekozen.");
        if (SwitchesPerJob(mainRoute))
            return new Decision(mainQueue, cc, "per_job", null);
        // A fixed-cut main queue is used only when the operator's setting already matches the
        // product. For example, a full photo with the cut set on is blocked.
        if (operatorCutOnMain == cc)
            return new Decision(mainQueue, cc, "operator_setting", null);
        // Blocked decisions return a null queue but still report the cut state the product needs.
        return new Decision(null, cc,
            "blocked",
            cc
                ? "Deze printerdriver kan snijden niet per afdruk aanzetten. Zet snijden aan in de Windows-printervoorkeuren of stel een aparte wachtrij in voor 'twee strips'."
                : "Snijden staat vast aan in deze printerdriver; een volledige 10x15-foto zou doorgesneden worden. Stel een aparte wachtrij zonder snijden in voor 'volledige foto'.");
    }

    /// <summary>Outcome of deciding one job: target queue (null = nowhere sane
    /// to send it), the cut state, the routing path taken, and a Dutch block
    /// message when no queue works.</summary>
    public sealed record Decision(string? Queue, bool CutOn, string Route,
        string? BlockText);
}
