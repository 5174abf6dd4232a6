namespace CydaTro.Core.Printing;

public static class CutOverridePolicy
{
    public const string NoCut = "off";
    public const string TwoUpCut = "split";

    /// <summary>
    /// Null, blank, and "off" or "none" in any case with surrounding spaces all count as no cut.
    /// </summary>
    public static bool IsNoCut(string? mode) =>
        string.IsNullOrWhiteSpace(mode)
        || mode.Trim().ToLowerInvariant() is NoCut or "none";

    /// <summary>
    /// The effective config for a session — a pure precedence resolution,
    /// deliberately side-effect-free. <paramref name="pending"/> is consulted only
    /// when it stamps exactly this admin desired version; otherwise the pending
    /// record is stale and the admin config governs.
    /// </summary>
    public static EffectiveCutConfig Resolve(
        string? adminCutMode,
        string? adminCutPaper,
        bool adminDriverConfirmed,
        string? profileCutMode,
        string? desiredVersion,
        PendingCutOverride? pending,
        bool pendingUnreadable)
    {
        // Beheer's mode wins and the profile mode fills in only when Beheer's is blank.
        // "unreadable" survives only when no pending record exists, because both later paths
        // replace PendingStatus.
        var admin = new EffectiveCutConfig(
            Clean(adminCutMode) ?? Clean(profileCutMode),
            Clean(adminCutPaper),
            adminDriverConfirmed,
            "admin", pendingUnreadable ? "unreadable" : "none");

        if (pending is null)
            return admin;

        // Target binding: a pending choice made against an older admin fetch must
        // never apply after the desired version moves on.
        if (!string.Equals(pending.BaseDesiredVersion, desiredVersion, StringComparison.Ordinal))
            return admin with { PendingStatus = "superseded_by_admin" };

        // A pending record with a blank mode means no cut. It never falls back to the Beheer or
        // profile mode.
        var mode = Clean(pending.CutMode) ?? NoCut;
        var noCut = IsNoCut(mode);
        // Under no cut, any stored paper is dropped and DriverConfirmed is always false.
        return new EffectiveCutConfig(
            mode,
            noCut ? null : Clean(pending.CutPaperName),
            !noCut && pending.DriverConfirmed,
            "local_pending",
            "pending");
    }

    /// <summary>
    /// Validation of a cut choice: a cut choice must name a paper the driver
    /// actually offers. Returns null when valid.
    /// </summary>
    public static string? Validate(string? cutMode, string? cutPaper, IReadOnlyCollection<string>? driverPapers)
    {
        // Matching here is exact and case-sensitive, unlike IsNoCut, so "none" or "OFF" is
        // reported as unknown.
        if (cutMode != NoCut && cutMode != TwoUpCut)
            return "Onbekende snijmodus.";
        if (cutMode == NoCut)
            return null; // staged "niet snijden" needs no paper at all
        if (string.IsNullOrWhiteSpace(cutPaper))
            return null; // no paper chosen is valid: use the driver default
        // A named paper cannot be checked without the driver list, so it fails instead of passing
        // unchecked.
        if (driverPapers is null)
            return "Driverpapierlijst onbekend; lees de driver eerst uit.";
        if (!driverPapers.Any(p => string.Equals(p, cutPaper, StringComparison.Ordinal)))
            return $"Papier '{cutPaper}' staat niet in de driverlijst.";
        return null;
    }

    public static string Describe(EffectiveCutConfig c)
    {
        var source = c.Source == "local_pending" ? "lokaal, nog niet door Beheer bevestigd" : "Beheer";
        var mode = IsNoCut(c.CutMode) ? "niet snijden"
            : PrintPlan.OutputsPerSheet(c.CutMode) == 2 ? "2 strips + snijden"
            : c.CutMode;
        var suffix = c.PendingStatus switch
        {
            "superseded_by_admin" => " · lokale snijkeuze vervallen: Beheer stuurde een nieuwere instelling",
            "unreadable" => " · lokale snijkeuze onleesbaar, Beheer geldt",
            _ => "",
        };
        return $"{mode} · papier {c.CutPaperName ?? "driverstandaard"} · driver-snede bevestigd: "
            + $"{(c.DriverConfirmed ? "ja" : "nee")} ({source}){suffix}";
    }

    /// <summary>
    /// Human cut-mismatch verdict: compares the effective config with the live
    /// driver FinishingCut readback. Returns null when they agree or the driver
    /// state is unknown, or a short Dutch sentence naming what to do when they
    /// conflict. Advisory operator guidance only; it changes no print/driver state.
    /// </summary>
    public static string? MismatchActionText(EffectiveCutConfig effective, bool? driverFinishingCut)
    {
        if (driverFinishingCut is null) return null; // cutter status unknown, no basis
        var profileCuts = effective.Cuts;
        if (profileCuts == driverFinishingCut.Value) return null; // agreement, nothing to say
        // The two verdicts are: the profile expects no cut but the driver cuts, or the reverse.
        if (!profileCuts)
            return "Actie vereist: boothprofiel verwacht geen snede, maar de printerdriver snijdt "
                + "deze opdracht wel. Zet snijden uit in de driver of pas het snijprofiel aan.";
        return "Actie vereist: boothprofiel verwacht 2 strips + snijden, maar de printerdriver "
            + "snijdt deze opdracht niet. Zet snijden aan in de driver en bevestig dit hierboven.";
    }

    private static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
