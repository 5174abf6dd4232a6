using System;

namespace CydaTro.Core.Runtime;

/// <summary>
/// Prevents nested/concurrent re-entry into the cockpit state machine while a soft
/// reset or deferred recovery is still in flight. Contract v0.5: "Prevent reentrant
/// recovery while already recovering — unchanged. One gate."
/// </summary>
public sealed class ReentrancyGate
{
    private int _depth;
    private bool _rerun;

    /// <summary>
    /// A refused entry records one rerun request, and repeated refusals collapse into that single
    /// request.
    /// </summary>
    public bool TryEnter()
    {
        if (_depth > 0) { _rerun = true; return false; }
        _depth++;
        return true;
    }

    public bool Exit()
    {
        // The clamp keeps an unmatched Exit from leaving depth negative, which would let a nested
        // TryEnter succeed.
        _depth = Math.Max(0, _depth - 1);
        // True means an entry was refused while the gate was held. The flag is cleared, so each
        // refusal batch is reported once.
        bool pending = _rerun;
        _rerun = false;
        return pending;
    }
}
