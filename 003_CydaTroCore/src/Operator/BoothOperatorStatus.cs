/*
 * Holds the booth's readiness state as an immutable record and keeps the newest one in a static
 * holder. Writers either publish a whole snapshot or pass a transition to Update, which builds the
 * next snapshot from the current one, typically with a `with` expression. Empty builds a starting
 * snapshot, but nothing here publishes it, so Current is null until the first Publish. Until then,
 * Update would hand null to its transition. ToTelemetry flattens a snapshot into nested
 * dictionaries for reporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CydaTro.Core.Payments;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Core.Tools;

namespace CydaTro.Core.Operator;

/// <summary>
/// Typed snapshot of booth readiness state. Immutable — replace via <c>with</c>.
/// </summary>
public sealed record BoothOperatorSnapshot(
    PrinterProofStatus PrinterProof,
    PaymentAdapterStatus PaymentAdapter,
    IReadOnlyList<string> PaymentBlocks,
    string? LastCommandId,
    string? LastCommandType,
    string? LastCommandStatus,
    string? LastCommandError,
    DateTimeOffset? LastCommandAt,
    string? CommandDeferral)
{
    /// <summary>Last confirmed printer test result.</summary>
    public string? LastPrintTest { get; init; }
    /// <summary>
    /// ToTelemetry writes this timestamp only inside the last_print_test section, which is null
    /// whenever LastPrintTest is null, so a timestamp without a result is never reported.
    /// </summary>
    public DateTimeOffset? LastPrintTestAt { get; init; }

    /// <summary>
    /// Sale-readiness dependencies. Null until the runtime computes it.
    /// </summary>
    public DependencyReport? Dependencies { get; init; }

    /// <summary>
    /// Tool-registry snapshot. Null until it has been polled.
    /// </summary>
    public ToolRegistryReport? Tools { get; init; }

    /// <summary>
    /// Last reported AI/runtime state codes per component. Null until the
    /// runtime has polled them.
    /// </summary>
    public IReadOnlyDictionary<string, int>? AiStates { get; init; }
    /// <summary>
    /// Like LastPrintTestAt, this is reported only when AiStates is non-null.
    /// </summary>
    public DateTimeOffset? AiCheckedAt { get; init; }

    /// <summary>
    /// Every top-level key is always present, and sections with no data come out as null rather
    /// than missing. Timestamps use the round-trip "O" format, for example
    /// 2024-01-02T03:04:05.0000000+00:00. The block lists and dependency items are copied into new
    /// arrays through ToArray, while the AiStates dictionary is passed through as the same
    /// reference.
    /// </summary>
    public Dictionary<string, object?> ToTelemetry() => new()
    {
        ["contract"] = 1,
        ["ai"] = AiStates is null ? null : new Dictionary<string, object?>
        {
            ["states"] = AiStates,
            ["at"] = AiCheckedAt?.ToString("O"),
        },
        ["printer_proof"] = new Dictionary<string, object?>
        {
            ["state"] = PrinterProof.State.ToString(),
            ["reason"] = PrinterProof.Reason,
            ["valid"] = PrinterProof.Valid,
            ["status"] = PrinterProof.Display,
        },
        ["last_print_test"] = LastPrintTest is null ? null : new Dictionary<string, object?>
        {
            ["result"] = LastPrintTest,
            ["at"] = LastPrintTestAt?.ToString("O"),
        },
        ["payment_adapter"] = new Dictionary<string, object?>
        {
            ["kind"] = PaymentAdapter.Kind.ToString(),
            ["state"] = PaymentAdapter.State.ToString(),
            ["reason"] = PaymentAdapter.Reason,
            ["operator_message"] = PaymentAdapter.OperatorMessage,
            ["may_release_paid_sessions"] = PaymentAdapter.MayReleasePaidSessions,
        },
        ["payment_blocks"] = PaymentBlocks.ToArray(),
        ["last_command"] = LastCommandId is null ? null : new Dictionary<string, object?>
        {
            ["id"] = LastCommandId,
            ["type"] = LastCommandType,
            ["status"] = LastCommandStatus,
            ["error"] = LastCommandError,
            ["at"] = LastCommandAt?.ToString("O"),
        },
        ["command_deferral"] = CommandDeferral,
        ["tools"] = Tools?.ToTelemetry(),
        ["dependencies"] = Dependencies is null ? null : new Dictionary<string, object?>
        {
            ["contract"] = Dependencies.Contract,
            ["at"] = Dependencies.AtUtc.ToString("O"),
            ["source"] = Dependencies.Source,
            ["items"] = Dependencies.Items.Select(i => new Dictionary<string, object?>
            {
                ["key"] = i.Key,
                ["state"] = i.State.ToString(),
                ["required"] = i.Required,
                ["detail"] = i.Detail,
            }).ToArray(),
            ["paid_printing_blocked"] = Dependencies.PaidPrintingBlocked,
            ["payment_release_blocked"] = Dependencies.PaymentReleaseBlocked,
            ["blocks"] = Dependencies.Blocks.ToArray(),
        },
    };
}

/// <summary>
/// Volatile holder for the newest <see cref="BoothOperatorSnapshot"/>.
/// </summary>
public static class BoothOperatorStatus
{
    /// <summary>
    /// This is a static reference field, so it stays null until Publish is called for the first
    /// time.
    /// </summary>
    private static BoothOperatorSnapshot _current;

    /// <summary>
    /// The volatile read pairs with the volatile write in Publish, so a reader that sees a new
    /// reference also sees the fields that snapshot was constructed with.
    /// </summary>
    public static BoothOperatorSnapshot Current => Volatile.Read(in _current);

    public static void Publish(BoothOperatorSnapshot snapshot) => Volatile.Write(ref _current, snapshot);

    /// <summary>Apply a transition (volatile holder: newest write wins).</summary>
    public static BoothOperatorSnapshot Update(Func<BoothOperatorSnapshot, BoothOperatorSnapshot> change)
    {
        // Reading and publishing are two separate steps with no compare-and-swap. If two callers
        // both read the same snapshot, the one that publishes last overwrites the other's change.
        var next = change(Current);
        Publish(next);
        return next;
    }

    /// <summary>
    /// Each call returns a fresh, unpublished snapshot. Printer proof starts as Missing and the
    /// payment adapter is described for kind None. The init-only properties stay null, so their
    /// telemetry sections report null.
    /// </summary>
    public static BoothOperatorSnapshot Empty() => new(
        PrinterProof: new PrinterProofStatus(PrinterProofState.Missing, "printer_proof_missing:no_confirmed_test_job"),
        PaymentAdapter: PaymentAdapterCatalog.Describe(PaymentAdapterKind.None, null),
        PaymentBlocks: Array.Empty<string>(),
        LastCommandId: null,
        LastCommandType: null,
        LastCommandStatus: null,
        LastCommandError: null,
        LastCommandAt: null,
        CommandDeferral: null);
}
