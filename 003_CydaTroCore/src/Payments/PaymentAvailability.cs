/*
 * Describes a payment availability decision as data. PaymentAvailabilityFacts gathers booth,
 * component, configuration, connection and block inputs. PaymentAvailabilityVerdict carries the
 * resulting state, one permission flag per payment action, and the list of block reasons. Both
 * records only hold values and compute nothing beyond the verdict's Active shortcut.
 */
namespace CydaTro.Core.Payments;

public enum PaymentAvailabilityState
{
    Active,
    Unknown,
    NotPaymentCapable,
    Blocked,
    CreditPending,
    CreditOpen,
    TerminalActive,
    TerminalPending,
    FollowThrough,
    PulseOnly,
    /// <summary>The gate's name for Active: every check passed and a paid start may begin.</summary>
    Startable = Active,
    RecheckRequired,
    Unavailable
}

/// <summary>
/// Every enum-typed fact defaults to Unknown or Unconfirmed and every flag to false, so a facts
/// record built with no initializers reports nothing as healthy, tested or proven.
/// </summary>
public sealed record PaymentAvailabilityFacts
{
    public PaymentBoothHealth BoothHealth { get; init; } = PaymentBoothHealth.Unknown;
    public PaymentComponentState Camera { get; init; } = PaymentComponentState.Unknown;
    public bool PrintRequired { get; init; }
    public PaymentComponentState Printer { get; init; } = PaymentComponentState.Unknown;
    public bool PrinterTested { get; init; }
    public bool BridgeRequired { get; init; }
    public bool BridgeOnline { get; init; }
    public PaymentComponentState Storage { get; init; } = PaymentComponentState.Unknown;
    public PaymentConfigAgreement Config { get; init; } = PaymentConfigAgreement.Unconfirmed;
    public bool PaymentConfigProductionActive { get; init; }
    public PaymentConnection Connection { get; init; } = PaymentConnection.Unknown;
    public PaymentInhibitCapability InhibitCapability { get; init; } = PaymentInhibitCapability.Unknown;
    public bool InhibitProven { get; init; }
    public int CriticalErrors { get; init; }
    public TimeSpan? HeartbeatAge { get; init; }
    public bool SoftwareVersionAllowed { get; init; }
    public bool MaintenanceMode { get; init; }
    public bool TestMode { get; init; }
    public bool OfflineUnsafe { get; init; }
    public bool RecheckAfterRecoveryPassed { get; init; }
    public bool WatchdogBlockPayments { get; init; }
    public bool AdminBlocked { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so readers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> DependencyBlocks { get; init; } = [];
    public bool ControllerInhibitAcknowledged { get; init; }
    public bool UsbTerminalReceipt { get; init; }
}

public sealed record PaymentAvailabilityVerdict(
    PaymentAvailabilityState State,
    bool AllowPaymentIntent,
    bool AllowQrPresentation,
    bool AllowTerminalActive,
    bool AllowPulseInput,
    bool AllowSessionRelease,
    bool AllowCreditCreation,
    IReadOnlyList<string> Blocks)
{
    /// <summary>
    /// Compares underlying enum values, so a verdict whose State is Startable also reads as Active
    /// because both names share one value.
    /// </summary>
    public bool Active => State == PaymentAvailabilityState.Active;
}
