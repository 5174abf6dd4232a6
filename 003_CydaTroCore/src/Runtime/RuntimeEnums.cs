namespace CydaTro.Core.Runtime;

/// <summary>Where a design asset stands locally. Missing is the App's name for LocalMissing.</summary>
public enum AssetState { None, LocalPresent, LocalMissing, RemoteUnchecked, Missing = LocalMissing }

/// <summary>Preparation state of a candidate design's assets.</summary>
public enum CandidateAssetState { Unknown, Preparing, Ready, Failed }

/// <summary>Durable lifecycle of one remote command in the ledger.</summary>
public enum CommandLedgerState { Claimed, Scheduled, Final }

/// <summary>State of one dependency in the dependency matrix.</summary>
public enum DependencyState { Unknown, Present, Missing, NotApplicable, HardwareTestRequired }

/// <summary>
/// How a server refusal is read. SecurityRefusal is the name Infrastructure uses for Security.
/// </summary>
public enum DeviceRefusalKind { Other, Security, AdminUnpaired, EnrollmentRejected, SecurityRefusal = Security }

/// <summary>
/// What the guest screen shows while the booth starts. The App's names for StartupPresentation's
/// values: Idle, Ready and ReadyToStart for Hidden (no startup message), Preparing for Starting,
/// Unavailable for OutOfService and DesignMissing for MissingScreen.
/// </summary>
public enum GuestStartupState
{
    Hidden, Idle = Hidden, Ready = Hidden, ReadyToStart = Hidden, Starting, Preparing = Starting,
    Updating, WaitingForAgent, Temporary, Degraded, MissingScreen, DesignMissing = MissingScreen,
    OutOfService, Unavailable = OutOfService
}

/// <summary>The zero value Off does not own the guest.</summary>
public enum NativePilotState { Off, Ready, Blocked }

/// <summary>Whether a reboot may run now.</summary>
public enum RebootGuard { BlockedActiveSession, BlockedActivePrintJob, Allowed }

/// <summary>What the watchdog's recovery agent does for one recovery command.</summary>
public enum RecoveryAction { Reject, StartApp, RestartApp, RestartWindows }

/// <summary>The watchdog's recovery step.</summary>
public enum RecoveryStep { None, RestartBoothApp, RestartBridge, SafeMode }

/// <summary>
/// How a remote command type is executed and proven after a crash. Config, OsRestart and
/// OsShutdown are other names for ConfigApply, MachineRestart and MachineShutdown.
/// </summary>
public enum RemoteCommandClass
{
    Unsupported, ReadOnly, ResultReport, Immediate, ConfigApply, WhenIdle, AppRestart,
    MachineRestart, MachineShutdown,
    Config = ConfigApply, OsRestart = MachineRestart, OsShutdown = MachineShutdown
}

/// <summary>Why a remote command was refused; None when allowed.</summary>
public enum RemoteDenyReason
{
    None, WrongTenant, WrongVenue, WrongBooth, WrongDevice, NotAuthorized, Expired, ReplayedNonce,
    ActiveSession, ActivePrintJob
}

/// <summary>
/// Result of one command cycle. Success, ServerUnpaired and AuthPaused are the App's names for
/// Processed, CredentialRevoked and CredentialRetryable.
/// </summary>
public enum RemoteCycleResult
{
    Processed, Offline, CredentialRetryable, CredentialRevoked,
    Success = Processed, ServerUnpaired = CredentialRevoked, AuthPaused = CredentialRetryable
}

/// <summary>What the renderer health tracker asks for. RecoverContent is the App's name for Recover.</summary>
public enum RendererAction { None, Recover, RecoverContent = Recover }

/// <summary>
/// The renderer escalation step. DeferReload, KeepErrorLayer and AppRestart are the App's names
/// for Wait, ErrorLayer and RestartApp.
/// </summary>
public enum RendererEscalation
{
    Wait, Reload, ErrorLayer, RestartApp,
    DeferReload = Wait, KeepErrorLayer = ErrorLayer, AppRestart = RestartApp
}

/// <summary>How one renderer probe reply reads.</summary>
public enum RendererProbeKind { Healthy, Stale, Blank, Malformed, Ignored }

/// <summary>What a probe result led to. RecoverContent is the App's name for Recover.</summary>
public enum RendererProbeOutcome { Ignored, Healthy, Unhealthy, Stale, Recover, RecoverContent = Recover }

/// <summary>A platform capability a service action relies on.</summary>
public enum BoothCapability { None, LocalBridge, OrientationLock, CameraCapture, CameraLiveView, Printing, PaymentPulse }

/// <summary>Whether a capability is proven on this device.</summary>
public enum CapabilityState { Supported }

/// <summary>The 15 controlled service actions, in contract order.</summary>
public enum ServiceAction
{
    RestartBridge, OrientationSet, CameraDetect, CameraSelect, CameraTestPhoto, CameraLivePreview,
    PrinterDetect, PrinterProfile, PrinterTestPrint, PrinterRemaining, BridgeHeartbeat, PulseTest,
    ButtonTest, CameraReconnect, DisplaySelect
}

/// <summary>
/// How the service menu was reached. FromPin grants PinVerified for the keypad and the web kiosk
/// alike; Local, Kiosk and WebDesktopLocalPin are the App's names for it.
/// </summary>
public enum ServiceMenuAccessOrigin { PinVerified, Local = PinVerified, Kiosk = PinVerified, WebDesktopLocalPin = PinVerified }

/// <summary>The idle decision for an open service menu.</summary>
public enum ServiceMenuIdleAction { Keep, Warn, Close }

/// <summary>Outcome of a service PIN attempt. Open and Opened are the App's names for Ok.</summary>
public enum ServicePinResult { NotConfigured, WrongPin, Locked, Busy, Ok, Open = Ok, Opened = Ok }

/// <summary>A normalized service action outcome.</summary>
public enum ServiceResultState { Unknown, Pass, Fail, NoGo }

/// <summary>One smoke check line's result.</summary>
public enum SmokeResult { Unknown, Pass, Fail }

/// <summary>What the startup config fetch returned.</summary>
public enum StartupConfigFetch { Ok, AdminUnpaired }

/// <summary>Where the booth takes its configuration from at startup.</summary>
public enum StartupConfigDecision { StartFromServer, StartFromCache, ReEnroll, RecoveryNoConfig }

/// <summary>One fault the watchdog observed.</summary>
public enum WatchdogFault
{
    AppDown, BridgeDown, BridgeHeartbeatStale, HealthEndpointDown, ConfigInvalid, ConfigOutOfSync,
    CameraAdapterUnknown, PrinterAdapterUnknown, UploadQueueDown, ClockSkew, VersionUnsupported,
    RendererStale, ConfirmedAppCrash, ConfirmedBridgeStopped
}
