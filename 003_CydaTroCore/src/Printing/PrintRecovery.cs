/*
 * Immutable records describing a print recovery step and one job's attempt status.
 */
namespace CydaTro.Core.Printing;

public sealed record PrintRecoveryPlan(PrintRecoveryAction Action, int DelaySeconds, string Message);
public sealed record PrintAttemptRecord(string JobName, PrintJobState State, int Attempts, bool PhysicallyConfirmed);
