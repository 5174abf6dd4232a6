namespace CydaTro.Core.Sessions;

/// <summary>
/// The booth session's state. The state machine runs Idle, Countdown, Capturing, Reviewing and
/// Completed; the App's guest flow names the paid and review states. Review, ReviewReady and
/// AiReview are the App's names for Reviewing.
/// </summary>
public enum BoothSessionState
{
    Idle, Countdown, Capturing, Reviewing, Review = Reviewing, ReviewReady = Reviewing, AiReview = Reviewing,
    Completed, Blocked, Error,
    CreditSelected, Paying, PayComplete, WaitingForPayment, Paid, Shot,
    Printing, Printed, ShareReady
}

/// <summary>One choice of a guest survey field; Image names an optional design asset.</summary>
public sealed record GuestOption(string Value, string Label, string? Image);
