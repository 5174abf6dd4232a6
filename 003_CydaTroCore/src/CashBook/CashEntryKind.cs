namespace CydaTro.Core.CashBook;

/// <summary>
/// Kind of a cash ledger entry. Stored by name (CashBookStore), so members are never renamed.
/// </summary>
public enum CashEntryKind
{
    Opening,
    CashIn,
    CashOut,
    Refund,
    Correction,
    Count,
    Closing,
    Credit,
    PaymentCaptured,
    VoidReceipt,
}
