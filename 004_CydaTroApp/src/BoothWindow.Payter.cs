/*
 * Keeps a payment terminal connection in step with the booth's current owner and payment settings.
 * ApplyPayterConfigAsync compares a fingerprint of owner ids plus serialized settings with the
 * last one, tears down any old timer and terminal when it changed, and, if enabled, starts a timer
 * that runs PayterTickAsync every PayterTerminal.KeepAlive. Each tick reconnects over serial or
 * TCP when there is no terminal or it failed, initializes it, ticks it, and feeds the computed
 * payment readiness back to it. _payterError and PayterStatus expose the outcome for telemetry.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using CydaTro.Core.Payments;
using CydaTro.Core.Printing;
using CydaTro.Core.Serial;
using CydaTro.Core.Tools;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow
{
    private async Task ApplyPayterConfigAsync()
    {
        var psp = PayterConfigParser.Parse(_config.PayterPsp);
        // Device id alone is ambiguous: another tenant may reuse the id, and
        // a moved device keeps the id while its enrollment is renewed.
        var identity = string.Join("|", _config.OwnerTenantId, _config.OwnerDeviceId, _config.OwnerEnrollmentId)
            + System.Text.Json.JsonSerializer.Serialize(psp);
        // An unchanged fingerprint keeps the running terminal and timer untouched; only a real
        // change triggers a rebuild.
        if (identity == _payterFingerprint) return;
        _payterFingerprint = identity;
        _payterConfig = psp;
        _payterTimer?.Dispose();
        _payterTimer = null;
        // A tick already in flight can still finish after this teardown, which is why
        // PayterTickAsync re-checks the config references after each await.
        if (_payter is not null) { await _payter.DisposeAsync(); _payter = null; }
        // A disabled configuration surfaces the parser's Problem as the error; an enabled one
        // clears it.
        _payterError = psp.Enabled ? null : psp.Problem;
        if (!psp.Enabled) return;
        // Due time zero runs the first tick at once; the callback discards the task, so
        // PayterTickAsync catches its own exceptions.
        _payterTimer = new Timer(_ => _ = PayterTickAsync(), null, TimeSpan.Zero,
            PayterTerminal.KeepAlive);
    }

    private async Task PayterTickAsync()
    {
        // Re-entrancy guard: if the previous tick is still running, for example on a slow connect,
        // this tick is skipped; finally resets the flag.
        if (Interlocked.Exchange(ref _payterTicking, 1) == 1) return;
        try
        {
            // Snapshotting both references lets the ReferenceEquals checks below detect a config
            // swap during any await.
            var psp = _payterConfig;
            var owner = _config;
            if (psp is null || !psp.Enabled) return;
            if (_payter is null || _payter.State == PayterTerminalState.Failed)
            {
                // A failed terminal's last error is kept before it is disposed and replaced.
                if (_payter is not null) { _payterError = _payter.LastError; await _payter.DisposeAsync(); _payter = null; }
                ISerialLink link = psp.Transport == "serial"
                    ? OpenBoundSerial(owner, "payter", psp.SerialPort, psp.BaudRate)
                    : await TcpByteLink.ConnectAsync(psp.Host, psp.Port, TimeSpan.FromSeconds(5),
                        CancellationToken.None);
                // A pairing, moved config, or server unpair wins over any
                // connection that was opened before the border changed.
                if (!ReferenceEquals(owner, _config) || !ReferenceEquals(psp, _payterConfig)
                    || ServerUnpairPending)
                {
                    await link.DisposeAsync();
                    return;
                }
                _payter = new PayterTerminal(new PayterPspClient(link), psp,
                    new PayterJournal(Path.Combine(AppPaths.DataDirectory, "payter-sessions.jsonl")),
                    new PayterOutboxSink(this, owner));
                _payterHold.Reset();
                if (!await _payter.InitializeAsync(CancellationToken.None))
                {
                    _payterError = _payter.LastError;
                    return;
                }
            }
            await _payter.TickAsync(CancellationToken.None);
            if (!ReferenceEquals(owner, _config) || !ReferenceEquals(psp, _payterConfig)
                || ServerUnpairPending) return;
            var ready = await ProtocolPaymentReadyAsync(_payterHold, _payter.ReadyToRelease, psp.PriceCents);
            await _payter.ApplyReadinessAsync(ready, CancellationToken.None);
            _payterError = _payter.LastError;
            ExternalDeviceTelemetry.PayterPsp = PayterStatus();
        }
        catch (Exception ex) { _payterError = "payter_connect:" + ex.GetType().Name; }
        finally { Interlocked.Exchange(ref _payterTicking, 0); }
    }

    /// <summary>
    /// Returns one of two anonymous shapes: a minimal "Off" record when no terminal exists, or the
    /// live state with last outcome and protocol price problem.
    /// </summary>
    internal object PayterStatus() => _payter is null
        ? new { Enabled = _payterConfig?.Enabled ?? false, State = "Off", Error = _payterError }
        : new { Enabled = true, State = _payter.State.ToString(), Error = _payterError,
            _payter.LastOutcome, ProtocolError = _protocolPriceProblem };
}
