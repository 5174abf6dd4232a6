using System;
using System.Collections.Generic;
using System.Linq;

namespace CydaTro.Core.Printing;

/// <summary>
/// State of the operator-chosen PREVIEW printer. The admin <em>queue name</em> is the stable
/// identity; this is the preview DESTINATION only, never printer <em>identity</em>.
/// </summary>
public enum PrinterSelectionState
{
    /// <summary>No usable name was stored: operator selection needed.</summary>
    NotConfigured = 0,

    /// <summary>A name is stored but is not currently installed; the name is preserved for the banner.</summary>
    NeedsChange = 2,

    /// <summary>The named queue resolves to an installed printer.</summary>
    Available = 1,

    /// <summary>Installed-queue enumeration was unavailable.</summary>
    Unknown = 3,
}

/// <summary>Who the effective name came from.</summary>
public enum PrinterSelectionSource
{
    /// <summary>Neither the admin config nor a pending record supplied a name.</summary>
    None = 0,

    /// <summary>The read-once config value.</summary>
    AdminConfig = 1,

    /// <summary>The unapplied local pending record (applied only on the next fresh start).</summary>
    LocalPending = 2,
}

/// <summary>
/// A locally stored, not yet applied preview printer choice, bound to the desired profile version
/// and admin name it was made against.
/// </summary>
public sealed record PendingPrinterSelection(
    string? Name,
    string? BaseDesiredVersion,
    string? BaseAdminName,
    DateTimeOffset CreatedAt,
    string? Origin);

/// <summary>
/// The single read-side surface for "which printer previews prints to right now". Pure value.
/// Carries both the effective NAME and the values the write path needs to validate its precondition:
/// the read-once admin name and the desired profile version it was read against.
/// </summary>
public sealed record EffectivePrinterSelection(
    string? Name,
    PrinterSelectionSource Source,
    PrinterSelectionState State,
    string? DesiredVersion,
    string? AdminName,
    string? PendingName,
    string PendingStatus)
{
    /// <summary>True when the effective printer is installed and named.</summary>
    public bool CanPrint => State == PrinterSelectionState.Available && Name is not null;
}

/// <summary>
/// Pure factory from the durable record to the effective read-side surface. Free of
/// files/dispatcher/UI, so it is exercisable headlessly.
/// </summary>
public static class PrinterSelectionPolicy
{
    /// <param name="installedQueues">Null when enumeration is unavailable.</param>
    public static EffectivePrinterSelection Resolve(
        string? adminName,
        string desiredVersion,
        PendingPrinterSelection? pending,
        bool pendingUnreadable,
        IReadOnlyCollection<string>? installedQueues)
    {
        // A blank or whitespace admin name counts as no name, giving source None.
        var adminClean = Clean(adminName);
        var desired = adminClean;
        var source = adminClean is null ? PrinterSelectionSource.None : PrinterSelectionSource.AdminConfig;
        // This status stands unless a usable pending name replaces it below, so an unreadable
        // record is reported only when no pending name was read.
        var pendingStatus = pendingUnreadable ? "unreadable" : "none";

        if (pending is not null)
        {
            var p = Clean(pending.Name);
            // Same version ⇒ pending applies (pending wins over admin); different version ⇒ admin
            // changed again, pending is superseded.
            if (p is not null)
            {
                // Version match is ordinal and case-sensitive; the pending record's base admin
                // name plays no part in this decision.
                if (string.Equals(pending.BaseDesiredVersion, desiredVersion, StringComparison.Ordinal))
                {
                    desired = p;
                    source = PrinterSelectionSource.LocalPending;
                    pendingStatus = "pending";
                }
                else
                {
                    pendingStatus = "superseded_by_admin";
                }
            }
        }

        PrinterSelectionState state;
        // A missing name takes priority, so NotConfigured is reported even when enumeration is
        // unavailable.
        if (desired is null)
        {
            state = PrinterSelectionState.NotConfigured;
        }
        else if (installedQueues is null)
        {
            // The name is kept but CanPrint stays false until the installed queues can be listed.
            state = PrinterSelectionState.Unknown;
        }
        else
        {
            // Case-insensitive exact match, returning the ENUMERATOR's own string.
            var found = installedQueues.FirstOrDefault(q => string.Equals(q?.Trim(), desired, StringComparison.OrdinalIgnoreCase));
            // On NeedsChange the stored name is kept for the banner; on Available it becomes the
            // installed queue's own trimmed spelling, e.g. "hp photo" becomes "HP Photo".
            state = found is null ? PrinterSelectionState.NeedsChange : PrinterSelectionState.Available;
            if (found is not null)
                desired = found.Trim();
        }

        // PendingName reports the cleaned pending name even when that choice was superseded and
        // not applied.
        return new EffectivePrinterSelection(desired, source, state, desiredVersion, adminClean,
            pending is null ? null : Clean(pending.Name), pendingStatus);
    }

    /// <summary>
    /// Surrounding spaces are dropped: "  HP  " becomes "HP".
    /// </summary>
    private static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
