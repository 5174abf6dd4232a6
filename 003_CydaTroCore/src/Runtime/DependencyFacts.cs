using CydaTro.Core.Payments;

namespace CydaTro.Core.Runtime;

/// <summary>
/// Waargenomen dependency-feiten. Alles wat hier ontbreekt is "unknown" — nooit optimistisch ingevuld.
/// </summary>
public sealed record DependencyFacts
{
    /// <summary>
    /// Ignored unless WebView2Probed is true. An unprobed runtime rates Unknown whatever the
    /// version.
    /// </summary>
    public string? WebView2Version { get; init; }
    public bool WebView2Probed { get; init; }
    /// <summary>.NET zelf is self-contained ge-published.</summary>
    public bool SelfContained { get; init; }
    public bool PrintRequired { get; init; }
    public string? SelectedQueue { get; init; }
    /// <summary>
    /// Null means the inventory was not read and rates Unknown. False rates Missing.
    /// </summary>
    public bool? QueueInstalled { get; init; }
    public string? PrinterDriver { get; init; }
    /// <summary>
    /// Only changes the detail text. A queue and driver found still rate Present without a valid
    /// proof.
    /// </summary>
    public bool PrinterProofValid { get; init; }
    public bool? UvcCameraPresent { get; init; }
    public bool VendorCameraSdkRequired { get; init; }
    public bool? VendorCameraSdkPresent { get; init; }
    public string? RelayBoard { get; init; }
    public bool? RelayDriverPresent { get; init; }
    /// <summary>Geconfigureerde betaaladapter; "none" of leeg → Unconfigured.</summary>
    public string? PaymentAdapter { get; init; }
    public Ci2State? PaymentAdapterRuntime { get; init; }
    public PayterTerminalState? PayterRuntime { get; init; }
    public string? PaymentAdapterError { get; init; }
}
