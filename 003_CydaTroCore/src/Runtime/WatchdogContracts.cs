using System;
using System.Collections.Generic;

namespace CydaTro.Core.Runtime;

/// Flat observation snapshot.
public sealed record WatchdogFacts
{
    /// CUSTOMER.exe process is present.
    public required bool BoothAppRunning { get; init; }

    /// CydaTro.Bridge.Service is running.
    public required bool BridgeServiceRunning { get; init; }

    /// Age of the bridge heartbeat, when one exists.
    public TimeSpan? BridgeHeartbeatAge { get; init; }

    /// The local bridge /health endpoint answered ok.
    public required bool HealthEndpointOk { get; init; }

    /// booth-config.json validates.
    public required bool ConfigValid { get; init; }

    /// Running config equals last known good and non-repairable drift is absent.
    public required bool ConfigInSync { get; init; }

    /// Camera adapter availability, when reported.
    public bool? CameraAdapterAvailable { get; init; }

    /// Printer adapter availability, when reported.
    public bool? PrinterAdapterAvailable { get; init; }

    /// Upload queue service is running.
    public required bool UploadQueueRunning { get; init; }

    /// Clock skew against the server.
    public TimeSpan ClockSkew { get; init; } = TimeSpan.Zero;

    /// Edition versions are mutually supported.
    public required bool VersionSupported { get; init; }

    /// Maintenance lock is engaged — stops the watchdog from interfering.
    public bool MaintenanceLock { get; init; }

    /// Printer presence required by the current service definition.
    public bool PrinterRequired { get; init; } = true;

    /// Customer activity busy — restart deferred.
    public bool ActivityBusy { get; init; }

    /// Edition is SE/Pro — the watchdog never runs there.
    public bool OnlineEdition { get; init; }

    /// Age of the renderer heartbeat, when one exists.
    public TimeSpan? RendererBeatAge { get; init; }

    /// CydaTro startup/watchdog task contract is current.
    public bool AppStartTaskValid { get; init; }

    /// Inside the startup/relaunch grace from the last app launch.
    public bool InStartupGrace { get; init; }

    /// Age of CUSTOMER.exe's status.json heartbeat.
    public TimeSpan? AppStatusAge { get; init; }

    /// Paid session in progress: SessionActive event, Prompt mode, or an active boothControl session.
    public bool ActivePaidSession { get; init; }

    /// A paid print upload/claim is in progress (maintained by the print worker).
    public bool ActivePrintJob { get; init; }
}

/// The watchdog's answer for one observation.
public sealed record WatchdogVerdict(
    bool Healthy,
    IReadOnlyList<WatchdogFault> Faults,
    RecoveryStep Step,
    TimeSpan Delay,
    string Reason,
    bool BlockPayments);

/// The reboot cooldown record.
public sealed record RebootRecord(
    DateTimeOffset AtUtc,
    string Reason,
    bool Planned,
    string RequestedBy);
