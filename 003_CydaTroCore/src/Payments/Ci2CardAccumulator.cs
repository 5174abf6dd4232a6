namespace CydaTro.Core.Payments;

/// <summary>
/// Accumulates card-channel units into one credit per complete price group.
/// Pure function so it is testable without hardware.
/// Only a COMPLETE group at the declared price is completed; a trailing
/// incomplete run stays open.
/// </summary>
public static class Ci2CardAccumulator
{
    public const string Overpaid = "overpayment_needs_review";
    public const string PriceChanged = "price_changed_needs_review";
    public const string PriceUnknown = "price_unknown_needs_review";

    /// <param name="pendingCard">Events not yet credited; only card-channel
    /// events are considered.</param>
    public static Plan Evaluate(IEnumerable<CashInputEvent> pendingCard, int priceCents)
    {
        var groups = new List<Ci2CardPayment>();
        var reviews = new List<(IReadOnlyList<string> Ids, string Review)>();
        long open = 0;
        // Runs are kept per card source, so inputs from two different card sources never add up to
        // one group. Events whose source isn't card are skipped here.
        foreach (var grp in pendingCard.Where(e => Ci2Sources.IsCard(e.Source)).GroupBy(e => e.Source))
        {
            var run = new List<CashInputEvent>();
            long sum = 0;
            int? runPrice = null;

            // Overpaid runs go to review as a whole, never turned into a
            // smaller grant.
            void Review(string why)
            {
                // The ids are copied before the run is reset, so the review holds every event of
                // the run, including the one that overshot.
                reviews.Add((run.Select(r => r.Id).ToList(), why));
                run = new List<CashInputEvent>();
                sum = 0;
                runPrice = null;
            }

            var unknown = new List<string>();
            var changed = new List<string>();
            // Ordering by LocalSeq makes a group out of consecutive inputs in arrival order,
            // whatever order the caller passed.
            foreach (var e in grp.OrderBy(e => e.LocalSeq))
            {
                // Only events declared at the current price join a run; the
                // rest go to review as price unknown or price changed.
                if (priceCents > 0 && e.PriceCents is int p && p == priceCents)
                {
                    run.Add(e); sum += e.AmountCents; runPrice = p;
                    // With a price of 500, inputs of 200, 200 and 100 complete one group. Inputs
                    // of 200, 200 and 200 reach 600 and send all three to review.
                    if (sum == priceCents)
                    {
                        // a COMPLETE declared group
                        groups.Add(new Ci2CardPayment("ci2:" + run[0].Id, grp.Key, sum,
                            run[0].LocalSeq, run.Select(g => g.Id).ToList()));
                        run = new List<CashInputEvent>(); sum = 0; runPrice = null;
                    }
                    else if (sum > priceCents) Review(Overpaid);
                    continue;
                }
                (e.PriceCents is null || priceCents <= 0 ? unknown : changed).Add(e.Id);
            }
            if (changed.Count > 0) reviews.Add((changed, PriceChanged));
            if (unknown.Count > 0) reviews.Add((unknown, PriceUnknown));
            // A trailing incomplete run stays open and counts toward the open
            // balance.
            open += sum;
        }
        return new Plan(groups, reviews, open);
    }

    /// <summary>Just the complete groups.</summary>
    public static IReadOnlyList<Ci2CardPayment> Complete(
        IEnumerable<CashInputEvent> pendingCard, int priceCents)
        => Evaluate(pendingCard, priceCents).Groups;

    /// <summary>Card units still waiting for a complete group.</summary>
    public static long OpenBalanceCents(IEnumerable<CashInputEvent> pendingCard, int priceCents)
        => Evaluate(pendingCard, priceCents).OpenCents;

    public sealed record Plan(
        IReadOnlyList<Ci2CardPayment> Groups,
        IReadOnlyList<(IReadOnlyList<string> Ids, string Review)> Reviews,
        long OpenCents);
}
