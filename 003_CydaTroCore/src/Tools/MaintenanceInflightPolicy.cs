namespace CydaTro.Core.Tools;

/// <summary>
/// Marker voor een lopende maintenance-actie. Pid+Starttijd identificeren
/// het proces zonder PID-hergebruik te verwarren met de oorspronkelijke actie.
/// </summary>
public sealed record MaintenanceInflight(
    string Action,
    int Pid,
    DateTime StartTimeUtc,
    DateTimeOffset BeganUtc);

/// <summary>
/// Beoordeelt een maintenance-marker: geen marker → None; proces verdwenen →
/// Finished; na <see cref="ExpectedMax"/> nog steeds levend → UncertainOverdue;
/// anders Running. Running en UncertainOverdue blokkeren gasten.
/// Pure beslisregels, geen I/O of klok-globals.
/// </summary>
public static class MaintenanceInflightPolicy
{
    public static readonly TimeSpan ExpectedMax = TimeSpan.FromMinutes(20);

    /// <param name="now">UTC-nu; marker-Began is dezelfde UTC-as.</param>
    /// <param name="isAlive">(pid, starttijd) → nog een uitvoerend proces?</param>
    public static MaintenanceInflightState Evaluate(
        MaintenanceInflight? marker, Func<int, DateTime, bool> isAlive, DateTimeOffset now)
    {
        if (marker is null) return MaintenanceInflightState.None;
        // Liveness is checked first, so a vanished process is Finished even when overdue. Passing
        // the start time lets isAlive reject a reused PID.
        if (!isAlive(marker.Pid, marker.StartTimeUtc)) return MaintenanceInflightState.Finished;
        // Strictly greater: at exactly 20 minutes it is still Running. Began 10:00, now 10:21
        // gives UncertainOverdue.
        return now - marker.BeganUtc > ExpectedMax
            ? MaintenanceInflightState.UncertainOverdue
            : MaintenanceInflightState.Running;
    }

    /// <summary>
    /// Overdue still blocks guests, because a live process past the limit is not assumed to be
    /// done.
    /// </summary>
    public static bool BlocksGuests(MaintenanceInflightState state)
        => state is MaintenanceInflightState.Running or MaintenanceInflightState.UncertainOverdue;
}
