namespace CydaTro.Core.Payments;

/// <summary>Credits one recorded cash input; false leaves it pending for the next drain.</summary>
public interface ICashCreditSink
{
    Task<bool> GrantAsync(CashInputEvent e, CancellationToken ct);
}

/// <summary>Credits one complete CI-2 card group; false leaves it pending.</summary>
public interface ICi2CardSink
{
    Task<bool> GrantCardAsync(Ci2CardPayment payment, CancellationToken ct);
}

/// <summary>Hands over one committed Payter payment; false keeps it "committed" for recovery.</summary>
public interface IPayterPaymentSink
{
    Task<bool> PaidAsync(PayterPayment payment, CancellationToken ct);
}

/// <summary>A pulse payment adapter that can inhibit or enable its terminal.</summary>
public interface IPaymentPulseAdapter
{
    PaymentAdapterKind Kind { get; }
    PaymentAdapterStatus Status { get; }
    bool TryInhibit(out string reason);
    bool TryEnable(out string reason);
}
