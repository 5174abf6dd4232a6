namespace CydaTro.App;

/// <summary>The native guest screen's stage, from idle through capture and review to the result.</summary>
internal enum GuestPhase
{
    Idle,
    Attract,
    Start,
    /// <summary>The App's name for Start, the welcome screen.</summary>
    Welcome = Start,
    Warning,
    Activation,
    WaitingOffline,
    Blocked,
    Choose,
    Prepare,
    Preparing,
    Payment,
    Paid,
    Preview,
    Countdown,
    Capture,
    Flash,
    Recording,
    Processing,
    Review,
    Result,
    Error
}
