namespace CydaTro.Core.Runtime;

/// A service-menu grant for the native local-control menu. Only a grant held as
/// `NativeLocalControl` opens the service controls in this boundary. Kiosk/setup PIN reuse
/// and guest sessions are refused. This carries the grant into the service path and drops it
/// at the named close boundaries; the UI re-evaluates availability from state.
public sealed class ServiceMenuGrant
{
    /// <summary>
    /// The constructor is private, so FromPin is the only way to obtain a grant.
    /// </summary>
    private ServiceMenuGrant(ServiceMenuAccessOrigin origin) => Origin = origin;

    public ServiceMenuAccessOrigin Origin { get; }

    /// Grants the native local-control service surface after a successful service PIN verify.
    /// Returns null for any other outcome, so a failed or cancelled attempt holds no grant.
    public static ServiceMenuGrant? FromPin(ServicePinResult result)
        => result == ServicePinResult.Ok ? new ServiceMenuGrant(ServiceMenuAccessOrigin.PinVerified) : null;
}

/// One service action's observed outcome, normalized by the action machine. `Unknown` is fail
/// safe (no guessing), and `Simulated` keeps a deterministic/test path distinguishable from a
/// real hardware or printer result so it can never be counted as a production pass.
public sealed record ServiceResult(
    ServiceAction Action,
    ServiceResultState State,
    string? Reason,
    bool Simulated);

/// The 15 controlled service actions. There is deliberately no shell, registry, driver, cleanup,
/// or arbitrary-URL action.
public static class ServiceMenuContract
{
    /// <summary>
    /// Lists every enum value in declaration order. A new value left out of the RequiredCapability
    /// switch maps to None and is then always available.
    /// </summary>
    public static readonly IReadOnlyList<ServiceAction> Actions = Enum.GetValues<ServiceAction>().ToList();

    /// The capability a service action relies on, or `None` for a product-only action that needs no
    /// platform smoke. Keeps the per-action capability contract in one place the fault injector and
    /// any capability-unsupported path can share.
    public static BoothCapability RequiredCapability(ServiceAction action) => action switch
    {
        ServiceAction.RestartBridge => BoothCapability.LocalBridge,
        ServiceAction.OrientationSet => BoothCapability.OrientationLock,
        ServiceAction.CameraDetect => BoothCapability.CameraCapture,
        ServiceAction.CameraSelect => BoothCapability.CameraCapture,
        ServiceAction.CameraTestPhoto => BoothCapability.CameraCapture,
        ServiceAction.CameraLivePreview => BoothCapability.CameraLiveView,
        ServiceAction.PrinterDetect => BoothCapability.Printing,
        ServiceAction.PrinterProfile => BoothCapability.Printing,
        ServiceAction.PrinterTestPrint => BoothCapability.Printing,
        ServiceAction.PrinterRemaining => BoothCapability.Printing,
        ServiceAction.BridgeHeartbeat => BoothCapability.LocalBridge,
        ServiceAction.PulseTest => BoothCapability.PaymentPulse,
        ServiceAction.ButtonTest => BoothCapability.PaymentPulse,
        ServiceAction.CameraReconnect => BoothCapability.CameraCapture,
        ServiceAction.DisplaySelect => BoothCapability.OrientationLock,
        _ => BoothCapability.None,
    };

    /// Whether a service action may run right now: it needs a capability, and that capability must be
    /// supported on this device. A service action to a dead surface needs a capability; missing or
    /// unproven capability keeps the action blocked as no-go instead of faking success.
    public static bool IsAvailable(ServiceAction action, IReadOnlyDictionary<BoothCapability, CapabilityState> capabilities)
    {
        var required = RequiredCapability(action);
        // None needs no lookup, so such an action is available even with an empty capability map.
        if (required == BoothCapability.None) return true;
        // A capability missing from the map, or in any state other than Supported, blocks the
        // action.
        return capabilities.TryGetValue(required, out var cap) && cap == CapabilityState.Supported;
    }

    /// Normalize an observed outcome. An action that needs a capability this device lacks is `NoGo`
    /// with a platform reason; otherwise the observed outcome stands, and missing evidence is
    /// `Unknown` (never `Pass`). `simulated` is carried through so a deterministic test result can
    /// never be reported as a production pass.
    public static ServiceResult Normalize(ServiceAction action, IReadOnlyDictionary<BoothCapability, CapabilityState> capabilities,
        bool? succeeded, string? reason = null, bool simulated = false)
    {
        // Availability is checked before the outcome, so even a reported success becomes NoGo. The
        // caller's reason is replaced by the platform message, but the simulated flag is still
        // kept.
        if (!IsAvailable(action, capabilities))
            return new ServiceResult(action, ServiceResultState.NoGo, $"{action} is op dit platform niet bevestigd.", simulated);
        // Null maps to Unknown, true to Pass and false to Fail.
        var state = succeeded is null ? ServiceResultState.Unknown : succeeded.Value ? ServiceResultState.Pass : ServiceResultState.Fail;
        // The caller's reason passes through unchanged, including null.
        return new ServiceResult(action, state, reason, simulated);
    }

    /// A service pass counts as evidence only when it was real (not deterministic/simulated).
    public static bool CountsAsProductionPass(ServiceResult result) => result.State == ServiceResultState.Pass && !result.Simulated;
}

/// The service menu idle decision and the time remaining.
public sealed record ServiceMenuIdleDecision(ServiceMenuIdleAction Action, TimeSpan Remaining);
