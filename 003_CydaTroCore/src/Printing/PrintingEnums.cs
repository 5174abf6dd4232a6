namespace CydaTro.Core.Printing;

/// <summary>What a print request is for; travels to the agent by name.</summary>
public enum PrintKind
{
    Photo,
    PhotoStrip,
    PhotoJob,
    GuestCopy,
    Calibration,
    Test,
    TestPage,
    Testprint
}

/// <summary>How a spooler submit ended, as the spooler adapter reports it.</summary>
public enum SpoolerSubmitOutcome
{
    Unknown,
    NotStarted,
    Started,
    Submitted,
    NotSubmitted,
    Uncertain
}

/// <summary>What one spooler job read found.</summary>
public enum SpoolerJobReadKind
{
    Found,
    NotFound,
    Unreadable
}

/// <summary>JOB_STATUS_* flags (WINSPOOL.H) of one spooler job.</summary>
[Flags]
public enum Win32JobStatus : uint
{
    None = 0,
    Error = 0x00000002,
    Deleting = 0x00000004,
    Printing = 0x00000010,
    Offline = 0x00000020,
    PaperOut = 0x00000040,
    Printed = 0x00000080,
    Deleted = 0x00000100,
    Blocked = 0x00000200,
    UserIntervention = 0x00000400,
    Complete = 0x00001000
}

/// <summary>Live state of one watched spooler job.</summary>
public enum MonitoredPrintState
{
    Submitted,
    Queued,
    Printing,
    SpoolerCompleted,
    PaperOut,
    Offline,
    Error,
    Unreadable,
    QueueGone,
    Deleted,
    PhysicallyConfirmed,
    Uncertain,
    Unknown,
    Completed,
    Retained,
    Cancelled,
    Aborted,
    Restarted,
    JobGone
}

/// <summary>Durable state of one print request in the ledger.</summary>
public enum PrintRequestState
{
    Claimed,
    Started,
    Submitted,
    Rejected
}

/// <summary>What the ledger allows for a claimed request id.</summary>
public enum PrintClaimDecision
{
    Invalid,
    StorageFailed,
    Conflict,
    Uncertain,
    ReturnSubmitted,
    Submit
}

/// <summary>The operator-facing outcome of one print attempt.</summary>
public enum PrintJobState
{
    Unknown,
    NoJobCreated,
    Submitted,
    SpooledToWindowsQueue,
    /// <summary>PrintQueueRecovery's name for SpooledToWindowsQueue.</summary>
    Queued = SpooledToWindowsQueue,
    Printing,
    Completed,
    PaperProblem,
    Offline,
    Error
}

public enum PrintRecoveryAction
{
    None,
    Requeue,
    WaitForOperator,
    GiveUp
}

public enum PrintTestVerdict
{
    NotSubmitted,
    Offline,
    PrinterError,
    JobCreated
}

/// <summary>Verdict on an observed diagnostic test job.</summary>
public enum TestJobConfirmation
{
    Pending,
    Confirmed,
    Failed,
    Unresolved
}

/// <summary>Where a printer proof came from; 0 is no source, so an unset one is incomplete.</summary>
public enum PrinterProofSource
{
    ConfirmedTestJob = 1
}

public enum PrinterProofState
{
    Missing,
    Valid,
    NotRequired,
    Incomplete,
    Corrupt,
    SourceNotAccepted,
    DeviceMismatch,
    QueueMismatch,
    ProfileChanged,
    PrinterChanged,
    FutureTimestamp,
    Stale
}

/// <summary>How the booth cuts a job; None is the default.</summary>
public enum CutRoute
{
    None,
    PrintTicket,
    DriverPaper,
    ManualDriverCut,
    Hardware3W7,
    AskPerSession,
    PerJob,
    Blocked,
    /// <summary>The App's names for ManualDriverCut and PrintTicket.</summary>
    DriverToggle = ManualDriverCut,
    TicketInjection = PrintTicket
}

/// <summary>
/// How a model's Windows driver is told to cut. GuiSelect, ModelPath and None are the service
/// page's names for DriverAdvancedSetting, DriverPaperName and UnknownDriverMethod.
/// </summary>
public enum CutMethod
{
    DriverPaperName,
    DriverAdvancedSetting,
    UnknownDriverMethod,
    GuiSelect = DriverAdvancedSetting,
    ModelPath = DriverPaperName,
    None = UnknownDriverMethod
}

public enum StripCutEvidence
{
    VendorDocumented
}

public enum DriverCheckState
{
    Missing,
    WrongDriver,
    CorrectDriver
}

public enum DnpSupportLevel
{
    Unknown,
    Documented,
    NotDnp
}

public enum PhotoPrinterSupport
{
    NotTested,
    DirectProfile,
    DriverBased,
    DiscoveredNotInstalled
}

public enum MediaCountSource
{
    Unknown,
    Measured,
    Manual
}

/// <summary>State of one consumable read.</summary>
public enum PrinterMediaState
{
    ReadFailed,
    Read,
    UnsupportedModel,
    VendorInterfaceUnavailable,
    DeferredPrintActive
}

public enum BidiProbeState
{
    NotEvaluated,
    VendorInterfaceUnavailable
}

/// <summary>The Windows print spooler service state.</summary>
public enum SpoolerState
{
    Unknown,
    Running,
    Stopped,
    Paused,
    StartPending,
    StopPending,
    Missing,
    /// <summary>The App's name for Missing: no spooler service on this machine.</summary>
    NotFound = Missing
}

public enum SpoolerRestartStatus
{
    Failed,
    Blocked,
    /// <summary>The watchdog's name for Blocked: the restart was refused before it ran.</summary>
    Rejected = Blocked,
    Succeeded
}
