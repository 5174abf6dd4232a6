namespace CydaTro.Core.CashBook;

/// <summary>
/// What the register should hold, right now, for one booth/currency — as a
/// pure function of the ledger.
/// </summary>
public sealed record CashBalance(
    string Currency,
    long ExpectedMinor,
    long? LastCountedMinor,
    long? DifferenceMinor,
    bool IsOpen);
