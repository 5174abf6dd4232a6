using System.Text.Json;

namespace CydaTro.Core.Cameras;

/// <summary>
/// Bestuurt een draaiende digiCamControl: selecteert een camera op serienummer, start
/// liveview, doet het volledige af-opnameproces. Alle camera-aangestuurde toestand wordt
/// serieel geserialiseerd (één semafoor): DCC heeft één globale actieve camera.
/// </summary>
public sealed class DccCameraSession
{
    private readonly IDccTransport _transport;
    private readonly IDccFiles _files;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// SelectLockedAsync and the Try helpers never take this gate themselves. They assume the
    /// public caller already holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DccCameraSession(IDccTransport transport, IDccFiles? files = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _transport = transport;
        // The file probe and the delay can be injected. The defaults read the real disk and wait
        // in real time.
        _files = files ?? new RealDccFiles();
        _delay = delay ?? Task.Delay;
    }

    /// <summary>De laatst gekozen camera — om te zien of een nieuwe selectie nodig is.</summary>
    public string? SelectedSerial { get; private set; }

    public async Task<bool> PingAsync(CancellationToken ct)
    {
        // The wait happens before the try, so a cancelled wait never reaches the finally and never
        // releases a gate it does not hold.
        await _gate.WaitAsync(ct);
        try
        {
            var map = DccProtocol.ParseMap(await _transport.SendAsync(":;request:session", CommandTimeout, ct));
            return map?.GetValueOrDefault("response") == "session";
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any failure except cancellation counts as "not reachable". Cancellation still
            // reaches the caller.
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    // ---------------------------------------------------------------------- detectie

    /// <summary>
    /// Leest en kiest de camera en bepaalt zijn vermogens. Een serienummer dat DCC niet
    /// exact kan kiezen is <b>nooit</b> selecteerbaar (die regel zit in één ingang:
    /// <see cref="DccProtocol.IsDccSelectableSerial"/>).
    /// </summary>
    public async Task<DccDetectResult> DetectAsync(string? preferredSerial, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            IReadOnlyList<DccCameraEntry> cameras;
            try
            {
                cameras = DccProtocol.ParseCameras(await _transport.SendAsync(":;request:cameras", CommandTimeout, ct));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Every outcome other than Selected clears SelectedSerial. It only names a camera
                // confirmed by read-back.
                SelectedSerial = null;
                return new(CameraSelectionState.DccUnavailable, Array.Empty<DccCameraEntry>(), null, CameraCapabilitySet.AllUnknown("DCC antwoordt niet"), null, e.Message);
            }

            // Entries without a usable serial are left out of the choice but stay in the returned
            // list, so they can still be shown.
            var selectable = cameras.Where(c => DccProtocol.IsSafeSerial(c.Serial)).ToList();
            if (selectable.Count == 0)
            {
                SelectedSerial = null;
                // The message is set only when cameras exist but none has a usable serial. An
                // empty list gives null.
                return new(CameraSelectionState.NoCamera, cameras, null, CameraCapabilitySet.AllUnknown("geen camera"), null,
                    cameras.Count > 0 ? "camera zonder bruikbaar serienummer" : null);
            }

            DccCameraEntry pick;
            if (!string.IsNullOrWhiteSpace(preferredSerial))
            {
                // The match is ordinal and case-sensitive, so a configured serial that differs
                // only in case counts as missing.
                var match = selectable.FirstOrDefault(c => string.Equals(c.Serial, preferredSerial, StringComparison.Ordinal));
                if (match is null)
                {
                    SelectedSerial = null;
                    return new(CameraSelectionState.ConfiguredMissing, cameras, null, CameraCapabilitySet.AllUnknown("gekozen camera ontbreekt"), null, null);
                }
                pick = match;
            }
            else if (selectable.Count == 1)
            {
                // Without a preferred serial, a camera is chosen automatically only when it is the
                // only selectable one.
                pick = selectable[0];
            }
            else
            {
                SelectedSerial = null;
                return new(CameraSelectionState.Ambiguous, cameras, null, CameraCapabilitySet.AllUnknown("meerdere camera's"), null, null);
            }

            // Gelijke serienummers zijn niet betrouwbaar te onderscheiden — geen gok.
            if (selectable.Count(c => string.Equals(c.Serial, pick.Serial, StringComparison.Ordinal)) > 1)
            {
                // This also covers a preferred match, where FirstOrDefault would otherwise quietly
                // take the first of two.
                SelectedSerial = null;
                return new(CameraSelectionState.Ambiguous, cameras, null, CameraCapabilitySet.AllUnknown("dubbel serienummer"), null, "twee camera's melden hetzelfde serienummer");
            }

            // Alleen een serienummer dat DCC via 'set camera' exact kan kiezen.
            if (!DccProtocol.IsDccSelectableSerial(pick.Serial))
            {
                SelectedSerial = null;
                return new(CameraSelectionState.SelectFailed, cameras, pick, CameraCapabilitySet.AllUnknown("serial niet selecteerbaar"), null,
                    "digiCamControl kan via 'set camera' alleen numerieke serienummers kiezen; deze camera is niet exact te selecteren");
            }

            // Success needs the DCC ack and also a read-back of 'get camera' that equals the
            // serial.
            if (!await SelectLockedAsync(pick.Serial, ct))
            {
                SelectedSerial = null;
                return new(CameraSelectionState.SelectFailed, cameras, pick, CameraCapabilitySet.AllUnknown("selectie niet bevestigd"), null, "DCC bevestigt de gekozen camera niet");
            }

            // These probes are best-effort. A null transfer or focus list goes to FromDcc as it is
            // and does not fail detection.
            var transfer = await TryDccStringAsync("get transfer", ct);
            var focusModes = await TryDccArrayAsync("list focusmode", ct);
            // The lookup tries the reported model first, then the display name.
            var model = DccCatalog.Find(pick.Model) ?? DccCatalog.Find(pick.Name);
            return new(CameraSelectionState.Selected, cameras, pick,
                CameraCapabilitySet.FromDcc(transfer, focusModes, model), model, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    // ---------------------------------------------------------------------- liveview

    /// <summary>Zorgt dat de gewenste camera in DCC geselecteerd is.</summary>
    public async Task<bool> WakeAsync(string serial, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Is de camera al actief, dan is geen nieuwe selectie nodig.
            var typed = string.Equals(
                await TryDccStringAsync("get camera", ct), serial, StringComparison.Ordinal);
            // If 'get camera' fails it returns null, which counts as not active, so a selection is
            // attempted.
            return typed || await SelectLockedAsync(serial, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Start (of stopt) de liveview. Falen is geen fout van de host.</summary>
    public async Task<bool> SetLiveViewAsync(string serial, bool on, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var raw = await _transport.SendAsync(DccProtocol.Command(on ? "starliveview" : "stopliveview", serial), CommandTimeout, ct);
            return DccProtocol.ParseAck(raw).IsOk;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    // ---------------------------------------------------------------------- opname

    /// <summary>
    /// Het complete af-opnameproces: selecteer de camera zo nodig, stuur één
    /// <c>capture</c>-opdracht, wacht tot DCC een nieuw bestand meldt, laat het volledig
    /// wegschrijven en geef het pad terug.
    /// </summary>
    public async Task<DccCaptureOutcome> CaptureAsync(string serial, string folder, string stem, bool autofocus, CancellationToken ct)
    {
        // Timing starts before the gate wait, so the reported duration includes time spent queued
        // behind other operations.
        var started = DateTimeOffset.UtcNow;
        DccCaptureOutcome Fail(DccCaptureFailure f, string m) =>
            new(false, null, 0, f, m, DateTimeOffset.UtcNow - started);

        // Het doelpad gaat als opdrachtregel naar `capture`: een scheidingsteken of
        // regeleinde in het pad zou de opdracht breken.
        if (!IsSafeStem(stem) || string.IsNullOrWhiteSpace(folder) || folder.IndexOfAny(new[] { ';', '\r', '\n' }) >= 0
            || !Path.IsPathRooted(folder))
            return Fail(DccCaptureFailure.DccError, "ongeldig doelpad voor de opname");

        // Invalid paths are rejected before the gate, so they never wait on other operations.
        await _gate.WaitAsync(ct);
        try
        {
            // De opname is gekoppeld aan de gekozen camera: eerst kijken of die actief is,
            // anders selecteren.
            var typed = string.Equals(
                await TryDccStringAsync("get camera", ct), serial, StringComparison.Ordinal);
            if (!typed && !await SelectLockedAsync(serial, ct))
                return Fail(DccCaptureFailure.NotSelected, "camera niet geselecteerd (not connected)");

            // The earlier value lets the poll tell a new file from the previous one. It is null if
            // the read fails.
            var before = await TryDccStringAsync("get lastcaptured", ct);
            var target = Path.Combine(folder, stem);
            DccResponse response;
            try
            {
                response = DccProtocol.ParseDcc(await _transport.SendAsync(
                    DccProtocol.Dcc((autofocus ? "capture " : "capturenoaf ") + target), CaptureCommandTimeout, ct));
            }
            catch (TimeoutException) { return Fail(DccCaptureFailure.Timeout, "timeout: camera reageerde niet op tijd"); }
            catch (Exception e) when (e is not OperationCanceledException) { return Fail(DccCaptureFailure.Transport, "DCC niet bereikbaar: " + e.Message); }

            // Any kind other than Error or Malformed continues to polling.
            if (response.Kind == DccResponseKind.Error)
                return Fail(DccCaptureFailure.DccError, "capture failed: " + response.Message);
            if (response.Kind == DccResponseKind.Malformed)
                return Fail(DccCaptureFailure.DccError, "capture failed: onverwacht antwoord");

            // Pollen op `lastcaptured` tot een nieuwe bestandsnaam van deze opname verschijnt.
            var deadline = DateTimeOffset.UtcNow + TransferTimeout;
            string? name = null;
            while (DateTimeOffset.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                var current = await TryDccStringAsync("get lastcaptured", ct);
                // "?" and "-" are treated as no file. The name must differ from the earlier value
                // and match the stem, so another capture's file is not taken.
                if (current is { Length: > 0 } && current != "?" && current != "-" && current != before && BelongsTo(current, stem))
                {
                    name = current;
                    break;
                }
                // Polling every 150 ms until the 30 s deadline gives about 200 reads at most,
                // fewer when each read is slow.
                await _delay(TimeSpan.FromMilliseconds(150), ct);
            }
            if (name is null)
                return Fail(DccCaptureFailure.NoNewFile, "timeout: geen nieuw bestand van de camera ontvangen");

            // The check ignores case. A non-JPEG is rejected straight away instead of being waited
            // on.
            if (!name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                return Fail(DccCaptureFailure.NotJpeg, "camera leverde " + Path.GetExtension(name) + " in plaats van JPEG (camera-instelling RAW?)");

            // DCC gives only a file name, and BelongsTo already refused separators, so the file is
            // looked up in the requested folder.
            var path = Path.Combine(folder, name);
            long? last = null;
            // The file counts as stable when two reads in a row give the same positive length and
            // an exclusive open succeeds. The first round can never pass, because last is null. 40
            // × 150 ms is about 6 s at most.
            for (var i = 0; i < 40; i++)
            {
                var length = _files.Length(path);
                if (length is > 0 && last == length && _files.CanOpenExclusive(path))
                    return new(true, path, length.Value, DccCaptureFailure.None, "Opname overgedragen via digiCamControl.", DateTimeOffset.UtcNow - started);
                last = length;
                await _delay(TimeSpan.FromMilliseconds(150), ct);
            }
            return Fail(DccCaptureFailure.FileUnstable, "bestand van de camera werd niet volledig weggeschreven");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Een bestandsstam van 1–80 tekens: ASCII-letters, cijfers, '-' en '_'.</summary>
    public static bool IsSafeStem(string? stem) =>
        stem is { Length: > 0 and <= 80 } && stem.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Een bestandsnaam van de gekozen opname: precies de stam, of de stam met een
    /// numeriek suffix. Namen met een pad tellen niet.
    /// </summary>
    public static bool BelongsTo(string fileName, string stem)
    {
        // Any separator fails the check, so Path.Combine cannot be given a path instead of a name.
        if (fileName.IndexOfAny(new[] { '\\', '/' }) >= 0) return false;
        var without = Path.GetFileNameWithoutExtension(fileName);
        // For stem "shot-1", the names "shot-1.jpg" and "SHOT-1_2.JPG" match, while "shot-10.jpg"
        // and "shot-1_a.jpg" do not. "shot-1_.jpg" also matches, because All is true for an empty
        // suffix.
        if (string.Equals(without, stem, StringComparison.OrdinalIgnoreCase)) return true;
        return without.StartsWith(stem + "_", StringComparison.OrdinalIgnoreCase)
            && without[(stem.Length + 1)..].All(char.IsAsciiDigit);
    }

    private async Task<bool> SelectLockedAsync(string serial, CancellationToken ct)
    {
        // Dezelfde toelatingsregel als detectie (één ingang).
        if (!DccProtocol.IsDccSelectableSerial(serial)) return false;
        try
        {
            var ack = DccProtocol.ParseDcc(await _transport.SendAsync(DccProtocol.Dcc("set camera " + serial), CommandTimeout, ct));
            if (ack.Kind != DccResponseKind.Ok) return false;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return false;
        }
        // SelectedSerial is set from the read-back only. If 'get camera' fails, it becomes null.
        var now = string.Equals(await TryDccStringAsync("get camera", ct), serial, StringComparison.Ordinal);
        SelectedSerial = now ? serial : null;
        return now;
    }

    private async Task<string?> TryDccStringAsync(string param, CancellationToken ct)
    {
        try
        {
            var r = DccProtocol.ParseDcc(await _transport.SendAsync(DccProtocol.Dcc(param), CommandTimeout, ct));
            // A non-OK answer and a transport failure both give null, so callers cannot tell them
            // apart.
            return r.IsOk ? r.AsString() : null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }

    private async Task<IReadOnlyList<string>?> TryDccArrayAsync(string param, CancellationToken ct)
    {
        try
        {
            var r = DccProtocol.ParseDcc(await _transport.SendAsync(DccProtocol.Dcc(param), CommandTimeout, ct));
            // An OK answer whose value is not a JSON array also gives null.
            return r.IsOk && r.Value is { ValueKind: JsonValueKind.Array } ? r.AsStringArray() : null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Timeout voor een gewone DCC-opdracht.</summary>
    public static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan CaptureCommandTimeout = TimeSpan.FromSeconds(40);
    /// <summary>Hoe lang na de opname gewacht wordt tot DCC een nieuw bestand meldt.</summary>
    public static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(30);
}
