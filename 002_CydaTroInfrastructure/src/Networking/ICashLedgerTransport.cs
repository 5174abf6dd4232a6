using System.Net.Http.Json;
using System.Text.Json.Serialization;
using CydaTro.Core.CashBook;

namespace CydaTro.Infrastructure.Networking;

/// <summary>Cash-ledger transport seam (mockable).</summary>
public interface ICashLedgerTransport
{
    /// <summary>
    /// Delivers items and returns the admitted receipts.
    /// </summary>
    Task<IReadOnlyList<CashReceipt>> SendAsync(IReadOnlyList<CashSyncItem> items, CancellationToken ct);
}
