/*
 * Tracks one booth session from Idle through Countdown, Capturing and Reviewing to Completed. Each
 * forward step is guarded by EnsureState, so a call in the wrong state throws
 * InvalidOperationException and leaves State unchanged. Block and Fail override any state. Only
 * Unblock leaves Blocked, and Reset returns to Idle from every state except Capturing and Blocked.
 */
namespace CydaTro.Core.Sessions;

public sealed class BoothSessionStateMachine
{
    public BoothSessionState State { get; private set; } = BoothSessionState.Idle;

    public bool CanStart => State == BoothSessionState.Idle;

    public void Start(bool boothAllowsSessions)
    {
        if (!boothAllowsSessions)
        {
            throw new InvalidOperationException("De booth staat geen nieuwe fotosessies toe.");
        }
        // The booth permission is checked before the state, so a disallowed booth throws even
        // while a session is already running.
        EnsureState(BoothSessionState.Idle);
        State = BoothSessionState.Countdown;
    }

    public void BeginCapture()
    {
        EnsureState(BoothSessionState.Countdown);
        State = BoothSessionState.Capturing;
    }

    public void CaptureCompleted()
    {
        EnsureState(BoothSessionState.Capturing);
        State = BoothSessionState.Reviewing;
    }

    public void ContinueCaptureSet()
    {
        EnsureState(BoothSessionState.Reviewing);
        // Reviewing loops back to Countdown for another shot in the set; Complete is the other way
        // out of Reviewing.
        State = BoothSessionState.Countdown;
    }

    public void Complete()
    {
        EnsureState(BoothSessionState.Reviewing);
        State = BoothSessionState.Completed;
    }

    public void Reset()
    {
        if (State == BoothSessionState.Capturing)
        {
            throw new InvalidOperationException("Een actieve opname kan niet direct worden gereset.");
        }
        if (State == BoothSessionState.Blocked)
        {
            throw new InvalidOperationException("Een geblokkeerde booth moet eerst worden vrijgegeven.");
        }
        State = BoothSessionState.Idle;
    }

    /// <summary>
    /// No guard here: blocking is allowed from any state, including mid-capture.
    /// </summary>
    public void Block() => State = BoothSessionState.Blocked;

    public void Unblock()
    {
        EnsureState(BoothSessionState.Blocked);
        State = BoothSessionState.Idle;
    }

    public void Fail() => State = BoothSessionState.Error;

    private void EnsureState(BoothSessionState required)
    {
        if (State != required)
        {
            throw new InvalidOperationException($"Ongeldige sessieovergang: {State} -> {required} vereist.");
        }
    }
}
