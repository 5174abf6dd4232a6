/*
 * Builds operator-facing status for the payment adapters. A configuration string is parsed into an
 * adapter kind. The kind, plus an optional live terminal state, is mapped to a status record
 * holding a coarse state, a machine reason code and a Dutch operator message.
 * MayReleasePaidSessions on that record is the single yes/no answer derived from the state. Create
 * wraps the configuration-time status in an adapter whose inhibit and enable requests are both
 * refused, each reporting the status reason.
 */
namespace CydaTro.Core.Payments;

public sealed record PaymentAdapterPhysicalConfirmation(
    string Model,
    string Cable,
    string Protocol,
    string ConfirmedBy,
    DateTimeOffset ConfirmedAtUtc);

public sealed record PaymentAdapterStatus(
    PaymentAdapterKind Kind,
    PaymentAdapterState State,
    string Reason,
    string OperatorMessage)
{
    /// <summary>
    /// True only for ReadyInhibited and Accepting. Unconfigured, GenericLineOnly, Connecting, Fault
    /// and Disabled all yield false, so a generic serial line never qualifies.
    /// </summary>
    public bool MayReleasePaidSessions => State is PaymentAdapterState.ReadyInhibited or PaymentAdapterState.Accepting;
}

/// <summary>
/// Both Try methods return false and pass back the reason of the status given at construction.
/// </summary>
public sealed class DisabledPaymentAdapter(PaymentAdapterStatus status) : IPaymentPulseAdapter
{
    public PaymentAdapterKind Kind => status.Kind;
    public PaymentAdapterStatus Status => status;
    public bool TryInhibit(out string reason) { reason = status.Reason; return false; }
    public bool TryEnable(out string reason) { reason = status.Reason; return false; }
}

public static class PaymentAdapterCatalog
{
    /// <summary>
    /// Input is trimmed and lower-cased before matching, so " CI2 " maps to NayaxCi2PulseInhibit.
    /// Null input or any unlisted string maps to None.
    /// </summary>
    public static PaymentAdapterKind Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "generic_serial" or "generic_serial_line" or "nayax_bridge_line" => PaymentAdapterKind.GenericSerialLine,
        "nayax_ci2" or "ci2" or "cash_interface2" => PaymentAdapterKind.NayaxCi2PulseInhibit,
        "payter_pulse" or "payter" or "payter_psp" => PaymentAdapterKind.PayterPulseBoard,
        "nayax_mdb" or "mdb" => PaymentAdapterKind.Mdb,
        _ => PaymentAdapterKind.None
    };

    /// <summary>
    /// Passes no runtime state to DescribeRuntime. As a result, CASH-Interface2 and Payter kinds
    /// land in their fallback arms and report Disabled with "ci2_not_configured" or
    /// "payter_not_configured".
    /// </summary>
    public static PaymentAdapterStatus Describe(PaymentAdapterKind kind, PaymentAdapterPhysicalConfirmation? confirmation)
        => DescribeRuntime(kind, null, null);

    /// <summary>
    /// The CASH-Interface2 and Payter arms depend on their live state, and a null state takes each
    /// arm's fallback. A Fault reason appends the error text, or "unknown" when it is null, giving
    /// for example "ci2_fault:unknown". For Payter, the Enabled, WaitCard, Authorizing and
    /// Committing states all map to Accepting. Any kind value outside the listed ones is reported
    /// as kind None, Unconfigured, "payment_adapter_unknown".
    /// </summary>
    public static PaymentAdapterStatus DescribeRuntime(
        PaymentAdapterKind kind,
        Ci2State? ci2State,
        string? ci2Error,
        PayterTerminalState? payterState = null,
        string? payterError = null)
        => kind switch
        {
            PaymentAdapterKind.None => new PaymentAdapterStatus(kind, PaymentAdapterState.Unconfigured,
                Reason: "payment_adapter_unconfigured", OperatorMessage: "Geen betaaladapter gekozen."),
            PaymentAdapterKind.GenericSerialLine => new PaymentAdapterStatus(kind, PaymentAdapterState.GenericLineOnly,
                Reason: "generic_serial_line_no_inhibit_output",
                OperatorMessage: "Generieke seriële lijn: alleen pulsinvoer, geen blokkeeruitgang. Kies CASH-Interface2 voor blokkeren."),
            PaymentAdapterKind.NayaxCi2PulseInhibit => ci2State switch
            {
                Ci2State.Connecting => new PaymentAdapterStatus(kind, PaymentAdapterState.Connecting,
                    Reason: "ci2_connecting", OperatorMessage: "CASH-Interface2: verbinden…"),
                Ci2State.Blocked => new PaymentAdapterStatus(kind, PaymentAdapterState.ReadyInhibited,
                    Reason: "ci2_ready_blocked", OperatorMessage: "CASH-Interface2 verbonden, geblokkeerd tot booth gereed is."),
                Ci2State.Accepting => new PaymentAdapterStatus(kind, PaymentAdapterState.Accepting,
                    Reason: "ci2_accepting", OperatorMessage: "CASH-Interface2 verbonden, klaar voor betaling."),
                Ci2State.Fault => new PaymentAdapterStatus(kind, PaymentAdapterState.Fault,
                    Reason: "ci2_fault:" + (ci2Error ?? "unknown"),
                    OperatorMessage: "CASH-Interface2 geen verbinding of configuratiefout (" + (ci2Error ?? "onbekend") + ")."),
                _ => new PaymentAdapterStatus(kind, PaymentAdapterState.Disabled,
                    Reason: "ci2_not_configured", OperatorMessage: "CASH-Interface2 niet ingesteld: kies COM-poort, eenheid en kanaalwaarden.")
            },
            PaymentAdapterKind.PayterPulseBoard => payterState switch
            {
                PayterTerminalState.Connecting => new PaymentAdapterStatus(kind, PaymentAdapterState.Connecting,
                    Reason: "payter_connecting", OperatorMessage: "Payter: verbinden…"),
                // Disabled IS the blocked/safe state on the terminal side.
                PayterTerminalState.Disabled => new PaymentAdapterStatus(kind, PaymentAdapterState.ReadyInhibited,
                    Reason: "payter_ready_disabled", OperatorMessage: "Payter verbonden, uitgeschakeld tot booth gereed is."),
                PayterTerminalState.Enabled or PayterTerminalState.WaitCard
                    or PayterTerminalState.Authorizing or PayterTerminalState.Committing
                    => new PaymentAdapterStatus(kind, PaymentAdapterState.Accepting,
                    Reason: "payter_accepting", OperatorMessage: "Payter verbonden, klaar voor betaling."),
                PayterTerminalState.Fault => new PaymentAdapterStatus(kind, PaymentAdapterState.Fault,
                    Reason: "payter_fault:" + (payterError ?? "unknown"),
                    OperatorMessage: "Payter geen verbinding of protocolfout (" + (payterError ?? "onbekend") + ")."),
                _ => new PaymentAdapterStatus(kind, PaymentAdapterState.Disabled,
                    Reason: "payter_not_configured", OperatorMessage: "Payter niet ingesteld: vul in beheer het IP-adres (of COM-poort) en de sessieprijs in.")
            },
            PaymentAdapterKind.Mdb => new PaymentAdapterStatus(kind, PaymentAdapterState.Disabled,
                Reason: "mdb_controller_driver_missing",
                OperatorMessage: "MDB-driver ontbreekt: een MDB-kabel werkt niet direct op Windows. Gebruik de pulse-uitgang op CASH-Interface2."),
            _ => new PaymentAdapterStatus(PaymentAdapterKind.None, PaymentAdapterState.Unconfigured,
                Reason: "payment_adapter_unknown", OperatorMessage: "Onbekende adapter. Uit.")
        };

    /// <summary>
    /// Always returns a DisabledPaymentAdapter built from Describe. Its MayReleasePaidSessions is
    /// therefore false for every kind, because Describe never produces ReadyInhibited or Accepting.
    /// </summary>
    public static IPaymentPulseAdapter Create(PaymentAdapterKind kind, PaymentAdapterPhysicalConfirmation? confirmation)
        => new DisabledPaymentAdapter(Describe(kind, confirmation));
}
