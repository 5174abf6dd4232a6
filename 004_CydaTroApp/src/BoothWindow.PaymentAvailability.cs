using System.IO;
using CydaTro.Core.Payments;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>Free space below this on the data drive blocks paid input.</summary>
    private const long PaymentMinimumFreeBytes = 512L * 1024 * 1024;

    /// <summary>
    /// The purchase gate for a local payment line: the booth's own facts go through
    /// <see cref="PaymentAvailabilityGate"/>. <paramref name="hopperReady"/> is the line's controller
    /// state (null = not known; an HID line has no controller, its state is its listener and route);
    /// with <paramref name="diagnosticKeystrokeProgramRunning"/> a controller that is not ready blocks
    /// the line.
    /// </summary>
    private PaymentAvailabilityVerdict EvaluateLocalPaymentAvailability(
        PaymentConnection connection, bool? hopperReady = null, bool diagnosticKeystrokeProgramRunning = false)
    {
        var now = DateTimeOffset.UtcNow;
        if (connection == PaymentConnection.Hid)
            hopperReady = LocalPaymentInputs.PaymentInputOnline(connection, false,
                _localInput?.PaymentInputConnected == true, _hidPayment is not null);
        var dependencies = new List<string>();
        if (diagnosticKeystrokeProgramRunning && hopperReady != true) dependencies.Add("controller_not_ready");
        if (!LicenseDecision.Allowed) dependencies.Add("license");
        var health = _config.Config.Maintenance || _activity.MaintenanceActive ? PaymentBoothHealth.Maintenance
            : GuestConnectionBlocksStart ? PaymentBoothHealth.Offline
            : _runtimeBlocked || PrintFaultBlocked ? PaymentBoothHealth.Error
            : _noPhysicalGuestScreen ? PaymentBoothHealth.Degraded
            : PaymentBoothHealth.Ready;
        long freeBytes;
        try { freeBytes = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(AppPaths.Root))!).AvailableFreeSpace; }
        catch (Exception) { freeBytes = 0; }
        var provider = connection is PaymentConnection.Protocol or PaymentConnection.Nayax
            or PaymentConnection.Ci2 or PaymentConnection.CashInterface2;
        return PaymentAvailabilityGate.Evaluate(new PaymentAvailabilityFacts
        {
            BoothHealth = health,
            Camera = _cameraReady ? PaymentComponentState.Available : PaymentComponentState.Unknown,
            PrintRequired = _config.Experience?.Outputs.PrintActive == true,
            Printer = !PrintFaultBlocked && !string.IsNullOrWhiteSpace(EffectivePrinterName())
                ? PaymentComponentState.Available : PaymentComponentState.Unknown,
            BridgeRequired = connection == PaymentConnection.Nayax,
            BridgeOnline = connection == PaymentConnection.Nayax && hopperReady != false,
            Storage = freeBytes >= PaymentMinimumFreeBytes ? PaymentComponentState.Available : PaymentComponentState.Unknown,
            // Only a server answer sets the confirmation time (heartbeat, applied server config).
            Config = LocalPaymentInputs.ConfigAgrees(_configConfirmedAtUtc is not null, _configConfirmedAtUtc, _heartbeatSeconds, now)
                ? PaymentConfigAgreement.Ok : PaymentConfigAgreement.Unconfirmed,
            PaymentConfigProductionActive = _config.Experience?.Payment.Paid == true,
            // The gate weighs the line's state, not its kind: a ready controller is connected.
            Connection = hopperReady switch { true => PaymentConnection.Connected, false => PaymentConnection.Error, null => PaymentConnection.Untested },
            InhibitCapability = provider ? PaymentInhibitCapability.ProviderCommand : PaymentInhibitCapability.Unknown,
            InhibitProven = hopperReady == true,
            ControllerInhibitAcknowledged = hopperReady == true,
            UsbTerminalReceipt = connection == PaymentConnection.KeyboardWedge && hopperReady == true,
            HeartbeatAge = _configConfirmedAtUtc == default ? null : now - _configConfirmedAtUtc,
            SoftwareVersionAllowed = LicenseDecision.Allowed,
            MaintenanceMode = _config.Config.Maintenance,
            TestMode = connection == PaymentConnection.Nayax && _nayaxTestMode,
            OfflineUnsafe = GuestConnectionBlocksStart,
            RecheckAfterRecoveryPassed = true,
            WatchdogBlockPayments = CydaTro.Core.Bridge.WatchdogStatusFile.PaymentsBlocked(ReadWatchdogStatusForPayment(), now),
            AdminBlocked = AdminBlock.Blocked || ServerUnpairPending || _config.Config.SessionsBlocked,
            DependencyBlocks = dependencies,
        });
    }

    /// <summary>Sends every pulse still pending in the outbox again; each send re-checks its own state.</summary>
    private async Task DrainNayaxOutboxAsync()
    {
        foreach (var entry in PulseOutbox().Pending())
        {
            _remoteCommandLifetime.Token.ThrowIfCancellationRequested();
            // Only pulses accepted at receipt were recorded as Pending; test-mode pulses never reach the outbox.
            await SendNayaxPulseAsync(entry, accepted: true, simulated: false);
        }
    }
}
