namespace CydaTro.Core.Cameras;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Een opname hoort bij één sessie en één stap — samen.
/// </summary>
public sealed record CaptureClaim(string SessionId, int Step, string CaptureId, DateTimeOffset AtUtc);

public enum CaptureClaimResult { Granted, Replayed, Conflict, SameClaim = Replayed, OtherSession = Conflict }

public readonly record struct CaptureClaimVerdict(CaptureClaimResult Result, CaptureClaim Claim);

/// <summary>
/// Het boekje: welke opname hoort bij welke sessie-stap.
///
/// Dezelfde opname twee maal op dezelfde stap is <c>Replayed</c> (het mag
/// her). Een andere opname op een bezette stap, of een opname die al bij een
/// andere stap hoort, is <c>Conflict</c> (het mag niet).
/// </summary>
public sealed class CaptureClaimBook
{
    private readonly Dictionary<string, CaptureClaim> _bySlot
        = new(StringComparer.Ordinal);

    private readonly Dictionary<string, CaptureClaim> _byCapture
        = new(StringComparer.Ordinal);

    private readonly object _gate = new();

    private static string Slot(string sessionId, int step) => $"{sessionId}#{step}";

    public CaptureClaimVerdict Claim(string sessionId, int step, string captureId, DateTimeOffset? atUtc = null)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) throw new ArgumentException("sessie ontbreekt", nameof(sessionId));
        if (string.IsNullOrWhiteSpace(captureId)) throw new ArgumentException("opname ontbreekt", nameof(captureId));

        // The time is fixed before taking the lock. A Replayed or Conflict verdict returns the
        // existing claim with its original time, and this value is dropped.
        var now = atUtc ?? DateTimeOffset.UtcNow;
        var slot = Slot(sessionId, step);

        lock (_gate)
        {
            // The slot is checked before the capture, so a retry of the same photo on the same
            // step is reported as Replayed rather than as a Conflict.
            if (_bySlot.TryGetValue(slot, out var held))
            {
                return new CaptureClaimVerdict(
                    string.Equals(held.CaptureId, captureId, StringComparison.Ordinal)
                        ? CaptureClaimResult.Replayed
                        : CaptureClaimResult.Conflict,
                    held);
            }

            // One photo may never move to a second step. The verdict carries the claim that
            // already holds it.
            if (_byCapture.TryGetValue(captureId, out var theOtherSlot))
                return new CaptureClaimVerdict(CaptureClaimResult.Conflict, theOtherSlot);

            var claim = new CaptureClaim(sessionId, step, captureId, now);
            // Both maps are always written together under the lock, and every claim sits in both.
            // Release depends on this.
            _bySlot[slot] = claim;
            _byCapture[captureId] = claim;
            return new CaptureClaimVerdict(CaptureClaimResult.Granted, claim);
        }
    }

    public CaptureClaim? Find(string sessionId, int step)
    {
        lock (_gate)
            return _bySlot.TryGetValue(Slot(sessionId, step), out var c) ? c : null;
    }

    public int CountFor(string sessionId)
    {
        lock (_gate) return _bySlot.Values.Count(c => c.SessionId == sessionId);
    }

    public void Release(string sessionId)
    {
        lock (_gate)
        {
            // The slot keys are copied to a list first, because removing from a dictionary while
            // enumerating it throws. An unknown session removes nothing.
            foreach (var slot in _bySlot.Where(p => p.Value.SessionId == sessionId).Select(p => p.Key).ToList())
            {
                _byCapture.Remove(_bySlot[slot].CaptureId);
                _bySlot.Remove(slot);
            }
        }
    }
}
