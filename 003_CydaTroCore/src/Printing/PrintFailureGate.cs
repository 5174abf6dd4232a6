namespace CydaTro.Core.Printing;

/// <summary>
/// Counts consecutive delivery failures of the current printing target. After
/// <see cref="PrintFailureGate.Threshold"/> of them the gate is tripped.
///
/// A successful job resets the count. Reports with the reasons "print_not_available" or
/// "frozen_print_config_requires_review" are not hardware failures and leave the count untouched.
/// </summary>
public sealed class PrintFailureGate
{
    /// <summary>
    /// With a threshold of 2, the second consecutive counted failure trips the gate.
    /// </summary>
    public const int Threshold = 2;

    public int ConsecutiveFailures { get; private set; }

    public bool Tripped => ConsecutiveFailures >= Threshold;

    /// <summary>Deciding rule, public so the owner's job-result mapping uses the same definition.</summary>
    public static bool CountsAsFailure(PrintSubmitReport report) =>
        !report.Ok && report.Reason is not ("print_not_available" or "frozen_print_config_requires_review");

    /// <summary>Records one job request; returns true exactly once, on the call that trips the gate.</summary>
    public bool Record(PrintSubmitReport report)
    {
        if (report.Ok)
        {
            ConsecutiveFailures = 0;
            return false;
        }
        // Excluded reasons return before the count changes, so they neither extend nor break a
        // run: failure, print_not_available, failure still trips.
        if (!CountsAsFailure(report))
            return false;
        // The count keeps rising past the threshold, but only the tripping call returns true until
        // a success or Reset clears it.
        var wasTripped = Tripped;
        ConsecutiveFailures++;
        return !wasTripped && Tripped;
    }

    public void Reset() => ConsecutiveFailures = 0;
}
