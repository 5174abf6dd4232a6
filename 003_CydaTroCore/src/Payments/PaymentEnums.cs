namespace CydaTro.Core.Payments;

/// <summary>
/// Payter terminal lifecycle. Off is the default. The App's names stand for the same states:
/// Failed for Fault, Reading for a card in authorisation, Polling, Paid and ConfirmedPaid for an
/// approved session being committed and handed over.
/// </summary>
public enum PayterTerminalState
{
    Off,
    Connecting,
    Disabled,
    Enabled,
    WaitCard,
    Authorizing,
    Committing,
    Fault,
    Failed = Fault,
    Reading = Authorizing,
    Polling = Committing,
    Paid = Committing,
    ConfirmedPaid = Committing,
}

/// <summary>Status byte of a Payter Get Status reply.</summary>
public enum PayterStatus
{
    Offline,
    Enabled,
}

/// <summary>CI-2 controller state; collection is open only while Accepting.</summary>
public enum Ci2State
{
    Off,
    Connecting,
    Blocked,
    Accepting,
    Fault,
}

/// <summary>Result of checking a downloaded CI-2 keystroke installer against its pin.</summary>
public enum Ci2InstallerVerdict
{
    Missing,
    SizeMismatch,
    Sha256Mismatch,
    Unreadable,
    Ok,
}

public enum Ci2InstallerKind
{
    Unknown,
    InnoSetup,
}

/// <summary>
/// Kind of a window seen on the desktop. None is an unclassified window; ForeignCi2 (a window of
/// an unvalidated process) is Foreign, ServiceMenu (the Cash2 main form) is Settings.
/// </summary>
public enum Ci2WindowKind
{
    None,
    Foreign,
    Unrecognized,
    Settings,
    Dialog,
    Osd,
    VclApplication,
    ForeignCi2 = Foreign,
    ServiceMenu = Settings,
}

/// <summary>
/// Nayax is the App's name for the CI2 pulse/inhibit adapter, Payter for the Payter adapter.
/// </summary>
public enum PaymentAdapterKind
{
    None,
    GenericSerialLine,
    NayaxCi2PulseInhibit,
    PayterPulseBoard,
    Mdb,
    Nayax = NayaxCi2PulseInhibit,
    Payter = PayterPulseBoard,
}

public enum PaymentAdapterState
{
    Unconfigured,
    Disabled,
    GenericLineOnly,
    Connecting,
    ReadyInhibited,
    Accepting,
    Fault,
}

public enum PaymentBoothHealth
{
    Unknown,
    Maintenance,
    Offline,
    Error,
    Degraded,
    /// <summary>None of the blocking states: the booth's own checks passed.</summary>
    Ready,
}

/// <summary>Camera, printer and storage state as the availability gate reads it.</summary>
public enum PaymentComponentState
{
    Unknown,
    Available,
}

public enum PaymentConfigAgreement
{
    Unconfirmed,
    Ok,
    Mismatch,
}

/// <summary>
/// Payment route or line state. The provider-commanded routes come before Untested: the gate
/// counts a ProviderCommand inhibit as a hard gate only for those. Untested, Connected, Error and
/// Stale are the states of a connected line.
/// </summary>
public enum PaymentConnection
{
    Protocol,
    Nayax,
    Ci2,
    CashInterface2,
    Qr,
    Untested,
    Connected,
    Error,
    Stale,
    Unknown,
    Relay,
    Serial,
    Hid,
    KeyboardWedge,
}

public enum PaymentInhibitCapability
{
    Unknown,
    ProviderCommand,
    RelayInhibit,
    MdbControlled,
}

/// <summary>Technical viability of a provider; never a runtime approval.</summary>
public enum PaymentPlatformSupport
{
    Unconfigured,
    NotSupported,
    ServerRouteExists,
    LocalLineUnproven,
}

public enum NayaxSource
{
    Api,
    Pulse,
    Event,
}

/// <summary>Classified Nayax transaction status; Unknown is the default.</summary>
public enum NayaxOutcome
{
    Unknown,
    Approved,
    Declined,
    Cancelled,
    Pending,
}

public enum NayaxState
{
    Idle,
    TerminalUnknown,
    Offline,
    AwaitingPayment,
    Timeout,
    Approved,
    Declined,
    Cancelled,
    Error,
    ReleaseGranted,
    ReleaseConsumed,
}

public enum NayaxRefusal
{
    None,
    WrongBrand,
    TerminalInactive,
    TestMode,
    PulseUnverified,
    IntegrityUnverified,
    NotApproved,
    Duplicate,
    AmountInvalid,
    NoDevice,
}

/// <summary>Why a pulse was refused. Ok is the Hardware filter's name for None.</summary>
public enum NayaxPulseRefusal
{
    None,
    StaleBeforeStart,
    TooShort,
    TooLong,
    WrongSignal,
    SequenceReplay,
    Debounce,
    Duplicate,
    Ok = None,
}

public enum NayaxConfigRefusal
{
    None,
    TransportInvalid,
    PortInvalid,
    BaudInvalid,
    DataBitsInvalid,
    ParityInvalid,
    StopBitsInvalid,
    PulseInvalid,
    DebounceInvalid,
    SignalInvalid,
}

public enum NayaxGateRefusal
{
    None,
    NoRelease,
    WrongTenant,
    WrongDevice,
    Consumed,
    Expired,
}

/// <summary>
/// Intent lifecycle. Stored by name; numbering starts at 1 so a row without a state is not
/// defined and blocks the journal instead of loading as Armed.
/// </summary>
public enum NayaxIntentState
{
    Armed = 1,
    Consumed,
    Canceled,
    Expired,
}

/// <summary>
/// What to do with a reported pulse. The App's names: RemoteAndLocalApplied is StoreRelease,
/// RemoteOnly is MarkProcessedOnly, TerminalReject is KeepWaiting.
/// </summary>
public enum NayaxReportAction
{
    Ignore,
    KeepWaiting,
    MarkProcessedOnly,
    StoreRelease,
    RemoteAndLocalApplied = StoreRelease,
    RemoteOnly = MarkProcessedOnly,
    TerminalReject = KeepWaiting,
}

/// <summary>Outbox entry state. Unsent (recorded, not yet reported) is Pending.</summary>
public enum NayaxPulseOutboxState
{
    Pending,
    Resolved,
    Unresolved,
    BlockedAtReceipt,
    Unsent = Pending,
}

/// <summary>Outcome of one report. Retryable is RetryLater: the entry stays Pending.</summary>
public enum NayaxPulseDisposition
{
    RetryLater,
    Resolved,
    Unresolved,
    BlockedAtReceipt,
    Retryable = RetryLater,
}

/// <summary>
/// Outcome of one HID pulse. The App's names: Released is CreditGranted, Duplicate is
/// AlreadyResolved, Backlogged is RetryLater, ManualReview is HeldForOperator, Diagnostic is
/// DiagnosticOnly, IgnoredOtherOwner is IncorrectSource.
/// </summary>
public enum HidPulseOutcome
{
    NotDurable,
    IncorrectSource,
    DiagnosticOnly,
    AlreadyResolved,
    HeldForOperator,
    CreditGranted,
    RetryLater,
    Released = CreditGranted,
    Duplicate = AlreadyResolved,
    Backlogged = RetryLater,
    ManualReview = HeldForOperator,
    Diagnostic = DiagnosticOnly,
    IgnoredOtherOwner = IncorrectSource,
}

public enum PulseBindingRefusal
{
    None,
    InputDisabled,
    UnknownProtocol,
    ConfigIncomplete,
    BridgeOffline,
    TooShort,
    TooLong,
    Debounce,
    Cooldown,
    NoIntent,
    WrongTenant,
    WrongBooth,
    WrongDevice,
    WrongTerminal,
    IntentExpired,
    IntentAlreadyReleased,
    DuplicatePulse,
}
