using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CydaTro.Core.Printing;

/// <summary>
/// Serializes media reads: at most one reader call is in flight, and no read starts while
/// print work is active. _lock only guards the inflight slot — IO runs off it.
/// </summary>
public sealed class PrinterMediaCoordinator
{
    /// <summary>
    /// Process-wide instance over the default reader table. Its PrintWorkActive reports no print
    /// work until a host assigns a real check.
    /// </summary>
    public static PrinterMediaCoordinator Shared { get; } = new(PrinterMediaReaders.Default);
    
private readonly object _lock = new();
    private Task? _inflight;
    private IReadOnlyDictionary<string, IPrinterMediaReader> _readers;

    public PrinterMediaCoordinator(IReadOnlyDictionary<string, IPrinterMediaReader> readers)
    {
        _readers = readers;
// With this default gate, reads are never deferred for printing.
PrintWorkActive = () => false;
    }

    public Func<bool> PrintWorkActive { get; set; }

    /// <summary>true while a reader call is in flight.</summary>
    public bool ReaderRunning { get { lock (_lock) return _inflight != null && !_inflight.IsCompleted; } }

    /// <param name="timeout">hard ceiling for waiting on the read</param>
    public PrinterMediaReading Read(
        string queue, string driver, string port, DateTimeOffset now, TimeSpan timeout)
    {
        // An empty or whitespace driver skips catalog matching and yields UnsupportedModel with
        // reason driver_unknown.
        var model = string.IsNullOrWhiteSpace(driver) ? null : PrinterModelCatalog.Match(null, driver);
        if (model == null)
            return new PrinterMediaReading
            {
                Queue = queue, Driver = driver, Port = port, ModelId = null,
                State = PrinterMediaState.UnsupportedModel, Source = "none",
                ReadAtUtc = now,
                Reason = string.IsNullOrWhiteSpace(driver) ? "driver_unknown" : "no_supported_model_for_driver",
            };
        // A matched model with no registered reader reports VendorInterfaceUnavailable with Source
        // "none", not UnsupportedModel.
        if (!_readers.TryGetValue(model.Id, out var reader))
            return new PrinterMediaReading
            {
                Queue = queue, Driver = driver, Port = port, ModelId = model.Id,
                State = PrinterMediaState.VendorInterfaceUnavailable, Source = "none",
                ReadAtUtc = now, Reason = "no_reader_registered",
            };

        // Non-integrated readers run inline on the caller's thread, take no inflight slot and
        // ignore the timeout. Accept passes their non-Read results through and fails any Read with
        // source_not_integrated.
        if (!reader.Integrated)
            // not integrated: plain synchronous read. Policy gates still run.
            return PrinterMediaPolicy.Accept(
                reader.Read(queue, driver, port, now, CancellationToken.None),
                reader, queue, driver, port, model.Id, now);

        // gate 0: is print work active at all? no mutable action if so.
        if (PrintWorkActive())
            return defer(PrinterMediaState.DeferredPrintActive, "print_work_active");

        // Created before the lock to keep the locked section short. Each early return inside the
        // lock disposes it; otherwise the continuation owns disposal.
        var cts = new CancellationTokenSource();
        Task<PrinterMediaReading> task;
        lock (_lock)
        {
            if (_inflight != null && !_inflight.IsCompleted)
            {
                cts.Dispose(); // nothing was started
                return defer(PrinterMediaState.ReadFailed, "reader_busy");
            }
            // re-check after winning the slot (the mutable print queue may have started)
            if (PrintWorkActive())
            {
                cts.Dispose();
                return defer(PrinterMediaState.DeferredPrintActive, "print_work_active");
            }
            // Task.Run keeps reader IO off the lock and off the caller's thread. The token lets a
            // timeout request cancellation.
            task = Task.Run(() => reader.Read(queue, driver, port, now, cts.Token));
            _inflight = task;
        }
        // Clears the slot whether the read succeeds, faults or is cancelled. ReferenceEquals stops
        // it from clearing a slot already taken by a later read.
        _ = task.ContinueWith(t =>
        {
            // Reading Exception marks a fault as observed, so a read abandoned after a timeout
            // does not raise an unobserved task exception.
            _ = t.Exception; // observe
            cts.Dispose(); // balances the CTS lifetime
            lock (_lock) if (ReferenceEquals(_inflight, t)) _inflight = null;
        }, TaskScheduler.Default);

        bool done;
        // A faulted reader surfaces as AggregateException. Only the inner type name is kept, e.g.
        // "reader_error:IOException".
        try { done = task.Wait(timeout); }
        catch (AggregateException ae) { return defer(PrinterMediaState.ReadFailed, "reader_error:" + ae.InnerException?.GetType().Name); }
        if (!done)
        {
            // On timeout only cancellation is requested; the slot stays taken until the
            // reader task ends, so a second concurrent read stays rejected.
            try { cts.Cancel(); } catch (ObjectDisposedException) { } // task already ended and disposed it
            // Does not wait for the reader; whatever it returns later is discarded.
            return defer(PrinterMediaState.ReadFailed, "timeout");
        }

        // Printing may have started while the read ran; such a result is dropped as deferred.
        if (PrintWorkActive()) return defer(PrinterMediaState.DeferredPrintActive, "print_work_active");
        return PrinterMediaPolicy.Accept(task.Result, reader, queue, driver, port, model.Id, now);

        // Deferred and failed results keep the matched model and the reader's Source but carry no
        // count.
        PrinterMediaReading defer(PrinterMediaState state, string reason) =>
            new()
            {
                Queue = queue, Driver = driver, Port = port, ModelId = model.Id,
                State = state, Source = reader.Source, ReadAtUtc = now, Reason = reason,
            };
    }

    /// <summary>Localized status text for a media reading; the state names stay
    /// machine-stable.</summary>
    public static string Describe(PrinterMediaReading? m, string? lang = null)
    {
        var l = ServiceStatusText.Lang(lang);
        if (m == null) return ServiceStatusText.Get("media_not_read", l);
        // Only Read shows a count; format arguments 0–3 are Remaining, Unit, ", " plus MediaFormat
        // or nothing, and Source. Known reason constants map to localized text, other reasons
        // appear raw, and a null reason adds nothing.
        return m.State switch
        {
            PrinterMediaState.Read => string.Format(CultureInfo.InvariantCulture,
                ServiceStatusText.Get("media_read", l),
                m.Remaining, m.Unit, m.MediaFormat == null ? "" : ", " + m.MediaFormat, m.Source),
            PrinterMediaState.VendorInterfaceUnavailable =>
                ServiceStatusText.Get("media_unreadable_prefix", l) + m.Reason switch
                {
                    PrinterMediaReaders.HiTiReason => ServiceStatusText.Get("media_reason_hiti", l),
                    PrinterMediaReaders.DnpReason => ServiceStatusText.Get("media_reason_dnp", l),
                    PrinterMediaReaders.CitizenReason => ServiceStatusText.Get("media_reason_citizen", l),
                    var r => r ?? "",
                },
            PrinterMediaState.UnsupportedModel =>
                ServiceStatusText.Get("media_unreadable_prefix", l) + ServiceStatusText.Get("media_reason_unsupported", l),
            PrinterMediaState.DeferredPrintActive => ServiceStatusText.Get("media_deferred", l),
            _ => ServiceStatusText.Get("media_unreadable_prefix", l) + "(" + m.Reason + ").",
        };
    }
}
