namespace CydaTro.Core.Sessions;

/// <summary>
/// The booth session's state. The state machine runs Idle, Countdown, Capturing, Reviewing and
/// Completed; the App's guest flow names the paid and review states.
/// </summary>
public enum BoothSessionState
{
    Idle, Countdown, Capturing, Reviewing, Completed, Blocked, Error,
    CreditSelected, Paying, PayComplete, WaitingForPayment, Paid, Shot, Review, ReviewReady, AiReview,
    Printing, Printed, ShareReady
}

/// <summary>One choice of a guest survey field; Image names an optional design asset.</summary>
public sealed record GuestOption(string Value, string Label, string? Image);
