using CydaTro.Core.CashBook;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// Outcome of one cash book append: the booked (or replayed) entry, or the reason nothing was
/// booked. Conflict marks an idempotency key already used for other content.
/// </summary>
public sealed record CashBookResult(bool Ok, bool Duplicate, CashEntry? Entry, string? Error, bool Conflict);
