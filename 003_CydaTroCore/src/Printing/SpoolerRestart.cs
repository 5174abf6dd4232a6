/*
 * SpoolerRestartFacts holds the facts for a spooler restart decision: elevation, ticket, session
 * state, pending work counts, the last restart and the current time. SpoolerRestartResult reports
 * a status, reason and spooler state before and after.
 */
namespace CydaTro.Core.Printing;

public sealed record SpoolerRestartFacts
{
    public bool Elevated { get; init; }

    public bool TicketRedeemed { get; init; }

    public bool SessionActive { get; init; }

    public int PendingCapture { get; init; }

    public int PendingPrint { get; init; }

    public int PendingPayment { get; init; }

    public bool WatchedPrintJobs { get; init; }

    public DateTimeOffset? LastRestartAt { get; init; }

    public DateTimeOffset Now { get; init; }
}

public sealed record SpoolerRestartResult(
    SpoolerRestartStatus Status,
    string Reason,
    SpoolerState Before,
    SpoolerState After
);
