/*
 * Keeps a ledger of camera test outcomes, at most one per model and test, and folds them into a
 * CameraModelProfile. Record replaces any earlier result for the same trimmed, case-insensitive
 * model name and test. Apply looks up each of five tests through Find. A pass becomes Tested, a
 * failure becomes Unsupported, and an untested capability keeps its status. Summarize renders a
 * profile's statuses as one line.
 */
using System.Linq;

namespace CydaTro.Core.Cameras;

public sealed record CameraTestEntry(
    string Model,
    CameraTest Test,
    bool Passed,
    DateTimeOffset AtUtc,
    string Note);

/// <summary>
/// Bewaart het laatste testresultaat per camera en test.
/// </summary>
public sealed class CameraTestLedger
{
    private readonly List<CameraTestEntry> _entries = new();
    /// <summary>
    /// Guards _entries, and every read and write of the list goes through this lock.
    /// </summary>
    private readonly object _gate = new();

    public IReadOnlyList<CameraTestEntry> Entries
    {
        // Returns a copy taken under the lock, so callers can enumerate it while Record runs on
        // another thread.
        get { lock (_gate) return _entries.ToList(); }
    }

    public void Record(string model, CameraTest test, bool passed, string note = "",
        DateTimeOffset? atUtc = null)
    {
        // Blank names are rejected, and other names are stored trimmed, so " ab " and "AB" end up
        // as one entry.
        if (string.IsNullOrWhiteSpace(model))
            throw new ArgumentException("model ontbreekt", nameof(model));
        lock (_gate)
        {
            // Één actueel resultaat per camera en test.
            _entries.RemoveAll(entry =>
                string.Equals(entry.Model, model.Trim(), StringComparison.OrdinalIgnoreCase)
                && entry.Test == test);
            _entries.Add(new CameraTestEntry(
                model.Trim(), test, passed, atUtc ?? DateTimeOffset.UtcNow, note));
        }
    }

    public CameraTestEntry? Find(string model, CameraTest test)
    {
        // The query name is compared case-insensitively against the stored trimmed names, but it
        // is not trimmed itself. Record keeps duplicates out, so the first match is the only one.
        lock (_gate)
            return _entries.FirstOrDefault(entry =>
                string.Equals(entry.Model, model, StringComparison.OrdinalIgnoreCase)
                && entry.Test == test);
    }

    /// <summary>Legt vastgelegde testresultaten over het profiel; zonder resultaat
    /// blijft de status van het profiel ongewijzigd.</summary>
    public CameraModelProfile Apply(CameraModelProfile profile)
    {
        // For example, if the profile's Capture is Detected, a failed Capture test makes it
        // Unsupported, a passed one makes it Tested, and no entry keeps it Detected.
        CameraCapabilityStatus Merge(CameraTest test, CameraCapabilityStatus current)
        {
            var entry = Find(profile.Model, test);
            if (entry is null) return current;
            return entry.Passed
                ? CameraCapabilityStatus.Tested
                : CameraCapabilityStatus.Unsupported;
        }

        // Returns a changed copy, so the caller's profile is left as it was and members other than
        // these five carry over.
        return profile with
        {
            Detection = Merge(CameraTest.Connection, profile.Detection),
            Capture = Merge(CameraTest.Capture, profile.Capture),
            Autofocus = Merge(CameraTest.Autofocus, profile.Autofocus),
            LiveView = Merge(CameraTest.LiveView, profile.LiveView),
            Endurance = Merge(CameraTest.Endurance, profile.Endurance),
        };
    }

    public static string Summarize(CameraModelProfile profile)
    {
        // Any status other than these three is shown as "open".
        string Label(CameraCapabilityStatus status) =>
            status switch
            {
                CameraCapabilityStatus.Tested => "getest",
                CameraCapabilityStatus.Detected => "gemeld",
                CameraCapabilityStatus.Unsupported => "niet beschikbaar",
                _ => "open",
            };
        string[] parts =
        [
            $"verbinding {Label(profile.Detection)}",
            $"opname {Label(profile.Capture)}",
            $"autofocus {Label(profile.Autofocus)}",
            $"live view {Label(profile.LiveView)}",
            $"dagtest {Label(profile.Endurance)}",
        ];
        // When every status falls outside the three labelled values, this yields "verbinding open,
        // opname open, autofocus open, live view open, dagtest open".
        return string.Join(", ", parts);
    }
}
