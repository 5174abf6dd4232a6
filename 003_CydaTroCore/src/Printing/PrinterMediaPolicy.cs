/*
 * Filters a reader's result before any caller sees it. A non-Read result passes through re-stamped
 * with the caller's identity and with its count and unit cleared. A Read result must match the
 * requested queue, driver, port and model, be fresh, come from an integrated reader whose source
 * it names, and carry a non-negative count with a unit. Any failed check yields a ReadFailed
 * reading that keeps the raw code and names the failing rule as its reason.
 */
namespace CydaTro.Core.Printing;

/// <summary>Post-filter every reader result through this: identity / freshness /
/// empty-payload rules stay enforceable here.</summary>
public static class PrinterMediaPolicy
{
    /// <summary>
    /// Example: a reading taken at 10:00:00 and checked at 10:02:01 is 121 s old and fails as
    /// stale; at exactly 120 s it still passes, since the test is strictly greater.
    /// </summary>
    public static readonly TimeSpan Ttl = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan FutureSkew = TimeSpan.FromSeconds(5);

    public static PrinterMediaReading Accept(
        PrinterMediaReading r, IPrinterMediaReader reader,
        string queue, string driver, string port, string expectedModelId, DateTimeOffset now)
    {
        // The failure keeps the result's own Source and falls back to the reader's Source only
        // when the result names none.
        PrinterMediaReading fail(string reason) => new()
        {
            Queue = queue, Driver = driver, Port = port, ModelId = expectedModelId,
            State = PrinterMediaState.ReadFailed,
            Source = string.IsNullOrWhiteSpace(r.Source) ? reader.Source : r.Source,
            ReadAtUtc = now, Reason = reason, RawCode = r.RawCode,
        };

        if (r.State != PrinterMediaState.Read)
            return r with { Queue = queue, Driver = driver, Port = port, ModelId = expectedModelId, Remaining = null, Unit = null };

        if (string.IsNullOrWhiteSpace(queue) || string.IsNullOrWhiteSpace(driver)
            || string.IsNullOrWhiteSpace(port) || string.IsNullOrWhiteSpace(expectedModelId))
            return fail("identity_incomplete");
        if (!string.Equals(r.Queue, queue, StringComparison.Ordinal)) return fail("queue_mismatch");
        if (!string.Equals(r.Driver, driver, StringComparison.Ordinal)) return fail("driver_changed");
        // Only the port compares case-insensitively, so "USB001" and "usb001" count as the same
        // port.
        if (!string.Equals(r.Port, port, StringComparison.OrdinalIgnoreCase)) return fail("port_changed");
        if (!string.Equals(r.ModelId, expectedModelId, StringComparison.Ordinal)) return fail("model_mismatch");

        // freshness
        if (r.ReadAtUtc > now + FutureSkew) return fail("read_at_in_future");
        if (now - r.ReadAtUtc > Ttl) return fail("stale");

        // source must be the integrated production channel AND the one it claims
        if (!reader.Integrated) return fail("source_not_integrated");
        if (string.IsNullOrWhiteSpace(r.Source) || !string.Equals(r.Source, reader.Source, StringComparison.Ordinal))
            return fail("source_mismatch");

        // payload sanity
        if (r.Remaining is not { } n || n < 0) return fail("invalid_count");
        if (string.IsNullOrWhiteSpace(r.Unit)) return fail("count_without_unit");

        return r;
    }
}
