/*
 * Pairs a NayaxReportAction with a free-text reason for it.
 */
namespace CydaTro.Core.Payments;

public readonly record struct NayaxReportPlan(NayaxReportAction Action, string Reason);
