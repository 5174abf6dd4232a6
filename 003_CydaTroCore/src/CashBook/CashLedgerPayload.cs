using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CydaTro.Core.CashBook;

/// <summary>
/// The exact shape a cash entry has on the wire, so that a receipt can be
/// bound to the same bytes of that entry.
///
/// Length-prefixed, not delimited: "A|B" and "AB" under a plain "a|b"
/// canonicalisation are the same bytes, and a reason is free text that can
/// contain whatever a separator would be. Prefixing each value with its
/// own length means no two different entries can serialise to the same
/// byte string, which is the property a content hash exists to provide.
/// A missing value is written as "-".
/// </summary>
public static class CashLedgerPayload
{
    /// <summary>
    /// This constant is hashed, so changing it changes every entry's hash and no receipt binds.
    /// </summary>
    public const string OperatorSource = "booth_local_service";

    /// <summary>
    /// Round-trip ("O") format, so one instant always has one spelling.
    /// </summary>
    public static string CreatedUtcText(CashEntry e) =>
        e.CreatedUtc.ToString("O", CultureInfo.InvariantCulture);

    public static string Canonical(CashEntry e)
    {
        // The field order and the enum name from Kind.ToString() are part of the bytes. Reordering
        // fields or renaming a kind changes all hashes.
        string?[] fields =
        [
            e.Id.ToLowerInvariant(),
            e.IdempotencyKey,
            e.Kind.ToString(),
            e.AmountMinor.ToString(CultureInfo.InvariantCulture),
            e.Currency,
            e.BoothId,
            e.EventId,
            e.OperatorId,
            OperatorSource,
            e.Reason,
            e.CorrectsEntryId?.ToLowerInvariant(),
            CreatedUtcText(e),
        ];
        var sb = new StringBuilder();
        foreach (var field in fields)
            sb.Append(field is null ? "-\n" : $"{Encoding.UTF8.GetByteCount(field)}:{field}\n");
        return sb.ToString();
    }

    /// <summary>
    /// The hex is lowercase because receipts compare it ordinally, so case matters.
    /// </summary>
    public static string Sha256(CashEntry e) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Canonical(e)))).ToLowerInvariant();
}
