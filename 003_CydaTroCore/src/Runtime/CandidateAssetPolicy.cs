/*
 * Decides a candidate's asset state from fingerprints, verification and prepare status, and maps
 * that state to an acknowledgement error.
 */
namespace CydaTro.Core.Runtime;

public static class CandidateAssetPolicy
{
    // Pure decision: does the candidate need an asset prepare, and with what error
    // if nothing can ever make it ready?
    public static (CandidateAssetState State, string? LastPrepareError) Evaluate(
        string? candidateFingerprint, string? readyFingerprint, bool startable,
        string? verifyError, bool prepareRunning, string? lastPrepareError)
    {
        if (string.IsNullOrWhiteSpace(candidateFingerprint)) return (CandidateAssetState.Failed, "config_fingerprint_missing");
        bool same = string.Equals(candidateFingerprint, readyFingerprint, StringComparison.Ordinal);
        // Order matters: a ready match beats a running prepare, and a stored prepare error counts
        // only when no prepare runs.
        if (same && startable && verifyError == null) return (CandidateAssetState.Ready, null);
        if (same && startable && verifyError != null) return (CandidateAssetState.Failed, "verify_failed");
        if (prepareRunning) return (CandidateAssetState.Preparing, null);
        if (lastPrepareError != null) return (CandidateAssetState.Failed, lastPrepareError);
        return (CandidateAssetState.Preparing, null);
    }

    /// <summary>
    /// Any other state, including Ready, gives ""; Failed with a null code gives
    /// "assets_failed:unknown".
    /// </summary>
    public static string AckError(CandidateAssetState state, string? code) => state switch
    {
        CandidateAssetState.Preparing => "preparing_assets",
        CandidateAssetState.Failed => "assets_failed:" + (code ?? "unknown"),
        _ => ""
    };
}
