/*
 * Turns printer facts into hashes and decides whether a recorded proof still covers the current
 * device, queue, profile and printer. ProfileHash and PrinterFingerprint produce lowercase SHA-256
 * hex strings that callers store in a PrinterProof and later pass back as the current values.
 * Evaluate then compares that proof with those current values and the clock. It runs the checks in
 * a fixed order and returns the first failure as a state plus a reason code.
 */
using System.Security.Cryptography;
using System.Text;

namespace CydaTro.Core.Printing;

/// <summary>Pure proof logic. Evaluation never prints and never shells out.</summary>
public static class PrinterProofEvaluator
{
    public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromDays(30);
    /// <summary>
    /// Lets a proof's timestamp run up to five minutes past the caller's clock before it counts as
    /// future.
    /// </summary>
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Stable profile hash over the queue name and the profile entries,
    /// ordered by key.
    /// </summary>
    public static string ProfileHash(string queue, IEnumerable<KeyValuePair<string, string>> profile)
    {
        var sb = new StringBuilder();
        sb.Append("queue=").Append(queue.Trim()).Append('\n');
        // Ordinal key ordering makes the hash independent of the order in which the profile
        // entries are enumerated.
        foreach (var (key, value) in profile.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // Nulls are never compared and absence fails proof. Keep them harmless here.
            sb.Append(key).Append('=').Append(value ?? "").Append('\n');
        }

        // Lowercasing gives one canonical form, and Evaluate also compares the hashes ignoring
        // case.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Stable physical/logical printer identity used to invalidate a pinned
    /// proof after the actual printer or driver changes. It deliberately
    /// excludes mutable settings hashed by <see cref="ProfileHash"/>.
    /// </summary>
    public static string? PrinterFingerprint(string queue, string driverName, string portName)
    {
        // A blank queue or driver yields null, and Evaluate then treats that null as unknown
        // printer identity.
        if (string.IsNullOrWhiteSpace(queue) || string.IsNullOrWhiteSpace(driverName))
        {
            return null;
        }

        // A null or blank port hashes the same as an empty one, so a printer without a port still
        // gets a fingerprint.
        var identity = $"queue={queue.Trim()}\ndriver={driverName.Trim()}\nport={(portName ?? "").Trim()}\n";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
    }

    public static PrinterProofStatus Evaluate(
        PrinterProof? proof,
        bool printRequired,
        string deviceId,
        string configuredQueue,
        string currentProfileHash,
        DateTimeOffset now,
        TimeSpan? maxAge = null,
        string? currentPrinterFingerprint = null)
    {
        // Check order sets which reason is reported: structure first, then source, then identity
        // matches, then time.
        if (!printRequired)
            return new(PrinterProofState.NotRequired, "print_not_required");
        if (proof is null)
            return new(PrinterProofState.Missing, "printer_proof_missing:no_confirmed_test_job");
        // Enum.IsDefined rejects Source values cast from numbers that have no named member, and a
        // default TestedAtUtc counts as never tested.
        if (string.IsNullOrWhiteSpace(proof.DeviceId) || string.IsNullOrWhiteSpace(proof.Queue)
            || string.IsNullOrWhiteSpace(proof.ProfileHash) || !Enum.IsDefined(proof.Source)
            || proof.TestedAtUtc == default)
            return new(PrinterProofState.Incomplete, "printer_proof_incomplete");
        if (proof.Source != PrinterProofSource.ConfirmedTestJob)
            return new(PrinterProofState.SourceNotAccepted, $"printer_proof_source_not_accepted:{proof.Source}");
        // The pattern "is not > 0" rejects both a null JobId and zero or negative ids.
        if (proof.JobId is not > 0 || string.IsNullOrWhiteSpace(proof.PrinterFingerprint))
            return new(PrinterProofState.Incomplete, "printer_proof_incomplete:job_or_printer_missing");
        // Device and queue must match exactly, including case, while the hash and fingerprint
        // comparisons below ignore case.
        if (string.IsNullOrWhiteSpace(deviceId) || !string.Equals(proof.DeviceId, deviceId, StringComparison.Ordinal))
            return new(PrinterProofState.DeviceMismatch, "printer_proof_other_device");
        if (string.IsNullOrWhiteSpace(configuredQueue) || !string.Equals(proof.Queue, configuredQueue, StringComparison.Ordinal))
            return new(PrinterProofState.QueueMismatch, "printer_proof_other_queue");
        if (string.IsNullOrWhiteSpace(currentProfileHash) || !string.Equals(proof.ProfileHash, currentProfileHash, StringComparison.OrdinalIgnoreCase))
            return new(PrinterProofState.ProfileChanged, "printer_proof_profile_changed");
        // A missing current fingerprint fails the proof instead of skipping the check, and the
        // reason code tells it apart from a real change.
        if (string.IsNullOrWhiteSpace(currentPrinterFingerprint)
            || !string.Equals(proof.PrinterFingerprint, currentPrinterFingerprint, StringComparison.OrdinalIgnoreCase))
            return new(
                PrinterProofState.PrinterChanged,
                string.IsNullOrWhiteSpace(currentPrinterFingerprint)
                    ? "printer_proof_printer_identity_unknown" : "printer_proof_printer_changed");
        // With now at 12:00, a proof stamped 12:04 passes, and one stamped 12:06 is rejected as
        // future.
        if (proof.TestedAtUtc > now + ClockSkew)
        {
            return new(PrinterProofState.FutureTimestamp, "printer_proof_future_timestamp");
        }

        // The comparison is strictly greater, so with the default 30 days a proof exactly 30 days
        // old is still valid and one 30 days and a minute old is stale.
        if (now - proof.TestedAtUtc > (maxAge ?? DefaultMaxAge))
        {
            return new(PrinterProofState.Stale, "printer_proof_stale");
        }

        return new(PrinterProofState.Valid, $"printer_proof_valid:{proof.Source}");
    }
}
