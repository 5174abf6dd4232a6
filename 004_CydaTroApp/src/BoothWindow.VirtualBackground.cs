/*
 * This code runs the background work around a photo handoff and manages the virtual background.
 * After a handoff it measures the first camera original for the service screen and archives the
 * session files, together with matching raw camera files, under the event name. It also reports
 * the upload outbox to the online status endpoint and to the service screen, where a device fence
 * is checked after each await so that a stale result never overwrites the screen. For the virtual
 * background, RefreshVirtualBackgroundAsync checks policy, the model hash and every background,
 * then builds the _vbReady snapshot. PrepareVirtualSessionAsync binds a session to that snapshot
 * and a stored choice, and VbBackgroundFor maps each shot to one background. The fields _vbState,
 * _vbReason, _vbSegmenter, _vbReady and _vbSession are shared by these methods and are published
 * through PublishVbTelemetry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CydaTro.Core.Cameras;
using CydaTro.Core.Looks;
using CydaTro.Core.Sync;
using CydaTro.Core.Tools;
using CydaTro.Infrastructure.Segmentation;
using CydaTro.Infrastructure.Storage;
namespace CydaTro.App;

/// <summary>
/// Opnamediagnose, eventarchief, uploadwachtrij en virtuele achtergrond.
/// </summary>
public partial class BoothWindow
{
    /// <summary>
    /// Opnamediagnose als achtergrondtaak na het veilige overdragen: leest de camerafoto van schijf
    /// (bron = het origineel van het gastscherm), meet de échte afmetingen uit de bytes en zet de
    /// INFO tekst daarna pas naar het scherm. Het overdragen zelf wacht hier niet op.
    /// </summary>
    private void PublishCaptureInfoInBackground(MediaHandoffStore handoff, string sessionId,
        IReadOnlyList<HandoffItemRef> items)
    {
        // Only originals are measured; with none, the method returns and the previous INFO text
        // stays on screen.
        var originals = items.Where(i => i.Role == MediaRole.Original).ToList();
        if (originals.Count == 0)
            return;
        // The task is discarded so the caller never waits; every exception is caught inside it and
        // logged, so none escapes the task.
        _ = Task.Run(async () =>
        {
            try
            {
                // Only the first original is read and measured, while the text counts all
                // originals.
                var first = originals[0];
                var bytes = await File.ReadAllBytesAsync(
                    handoff.PathFor(sessionId, first.Role, first.Index, first.ContentType));
                // Width and height come from the bytes themselves; when Inspect yields no Info the
                // size reads "onbekend".
                var inspection = CameraOriginal.Inspect(bytes, CameraBackend.Android);
                var info = inspection.Info;
                var size = info is null ? "onbekend" : $"{info.Width}x{info.Height}";
                // KB is integer division, so 3,500,000 bytes shows as 3417 KB; Math.Min keeps the
                // SHA slice valid for hashes shorter than 12 characters.
                var line = $"Laatste opname ({DateTime.Now:HH:mm:ss}): {originals.Count} origine(e)l(en), " +
                           $"eerste {size} px, {bytes.Length / 1024} KB, SHA {first.Sha256[..Math.Min(12, first.Sha256.Length)]}… " +
                           $"Bron: camerafoto van het gastscherm (onbewerkt origineel).";
                // The text box belongs to the UI thread, so the assignment is marshalled through
                // the Dispatcher.
                await Dispatcher.InvokeAsync(() => ServiceCaptureInfoText.Text = line);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                AppendRuntimeLog("Opnamediagnose mislukt: " + ex.GetType().Name);
            }
        });
    }

    /// <summary>Archiveert de sessiebestanden (en de bijbehorende ruwe camerabestanden) op de
    /// achtergrond onder het event; het resultaat komt in event-archive.log.</summary>
    private static void ArchiveSessionInBackground(MediaHandoffStore handoff, SessionPayload session,
        IReadOnlyList<HandoffItemRef> items, string eventName)
    {
        // The file list and the RawBySha lookups are built on the calling thread before the task
        // starts.
        var files = new List<ArchiveFile>();
        foreach (var item in items)
        {
            var path = handoff.PathFor(session.SessionId, item.Role, item.Index, item.ContentType);
            var extension = Path.GetExtension(path);
            // Originals get a one-based name, and a null Index counts as 0: Index 2 with ".jpg"
            // becomes foto-3.jpg. Other roles keep the store's file name.
            var name = item.Role == MediaRole.Original
                ? $"foto-{(item.Index ?? 0) + 1}{extension}"
                : Path.GetFileName(path);
            files.Add(new ArchiveFile(path, name, item.Sha256));

            // Raw camera files are found through the lowercased SHA of the original. Each raw file
            // that still exists gets the same foto-N stem with its own lowercased extension and a
            // freshly computed hash.
            if (item.Role == MediaRole.Original
                && RawBySha.TryGetValue(item.Sha256.ToLowerInvariant(), out var raws))
            {
                foreach (var raw in raws.Where(File.Exists))
                {
                    files.Add(new ArchiveFile(raw,
                        $"foto-{(item.Index ?? 0) + 1}{Path.GetExtension(raw).ToLowerInvariant()}",
                        EventMediaArchive.HashFile(raw)));
                }
            }
        }
        // The archive time is the session's StartedAt in local time, and the current time when
        // StartedAt does not parse.
        var when = DateTimeOffset.TryParse(session.StartedAt, out var st) ? st.ToLocalTime() : DateTimeOffset.Now;
        _ = Task.Run(async () =>
        {
            // The archive result is written to event-archive.log below, as ok with copied and
            // skipped counts or as failed with the error.
            var result = await new EventMediaArchive(null).ArchiveAsync(eventName, session.SessionId, when, files);
            try
            {
                Directory.CreateDirectory(AppPaths.LogsDirectory);
                // Each line starts with a UTC round-trip timestamp and at most the first 8
                // characters of the session id; any failure while logging is swallowed.
                await File.AppendAllTextAsync(
                    Path.Combine(AppPaths.LogsDirectory, "event-archive.log"),
                    $"{DateTimeOffset.UtcNow:O} {session.SessionId[..Math.Min(8, session.SessionId.Length)]} " +
                    (result.Ok ? $"ok copied={result.Copied} skipped={result.Skipped}" : "failed " + result.Error) + Environment.NewLine);
            }
            catch { }
        });
    }

    /// <summary>
    /// Pending and parked come from at most 200 open rows, while uploaded comes from the full state
    /// counts and defaults to 0. Pending counts the Pending, Sending and Failed states.
    /// </summary>
    private async Task<object> UploadStatusForOnlineAsync()
    {
        var (outbox, _, worker) = await UploaderAsync();
        var counts = await outbox.CountsAsync();
        var open = await outbox.ListOpenAsync(200);
        return new
        {
            available = true,
            backend = "native",
            pending = open.Count(r => r.State is "Pending" or "Sending" or "Failed"),
            parked = open.Count(r => r.State == "Parked"),
            uploaded = counts.TryGetValue(OutboxState.Uploaded, out var uploaded) ? uploaded : 0,
            oldestPendingUtc = open.Count == 0 ? null : open.Min(r => r.CreatedUtc).ToString("O"),
            lastError = string.IsNullOrEmpty(worker.LastError) ? null : worker.LastError,
            lastSuccessUtc = worker.LastSuccessUtc?.ToString("O")
        };
    }

    /// <summary>
    /// True only for an object whose property is the JSON literal true; a missing property, false,
    /// or the string "true" all give false.
    /// </summary>
    private static bool Bool(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object &&
        p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Gives null for a non-object, a missing property, a non-number, or a number that does not fit
    /// an Int32, such as 3.5 or 3e10.
    /// </summary>
    private static int? Int(JsonElement p, string name) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
    private async Task RefreshUploadServiceAsync()
    {
        // A null fence means there is no current service-device operation, so nothing is read or
        // shown.
        var fence = CaptureServiceDeviceFence();
        if (fence is null)
            return;
        try
        {
            var (outbox, _, worker) = await UploaderAsync();
            var rows = await outbox.ListOpenAsync(50);
            // If the fence changed during the awaits, the rows are dropped so this refresh cannot
            // overwrite a newer screen.
            if (!IsCurrentServiceDeviceOperation(fence))
                return;
            var parked = rows.Count(r => r.State == "Parked");
            // Waiting is rows minus parked: 7 rows with 2 parked shows "5 wachtend · 2 apart
            // gezet". Only the first 50 open rows are counted.
            ServiceUploadSummaryText.Text = rows.Count == 0
                ? "Uploadwachtrij leeg. Alles wat is overgedragen, is door de cloud bevestigd."
                : $"{rows.Count - parked} wachtend · {parked} apart gezet · oudste {rows.Min(r => r.CreatedUtc).ToLocalTime():dd-MM HH:mm}" +
                  (string.IsNullOrEmpty(worker.LastError) ? "" : "\nLaatste fout: " + worker.LastError) +
                  (worker.LastSuccessUtc is { } ok ? $"\nLaatst bevestigd: {ok.ToLocalTime():HH:mm:ss}" : "");
            // One list line per row, made of local time, key, state, attempt count and, when
            // present, the last error.
            ServiceUploadList.ItemsSource = rows.Select(r =>
                $"{r.CreatedUtc.ToLocalTime():HH:mm} · {r.Key} · {r.State} · {r.Attempts}×" +
                (r.LastError is { } err ? $" · {err}" : "")).ToList();
        }
        catch (Exception ex)
        {
            // The error text is shown only while the fence is still current.
            if (IsCurrentServiceDeviceOperation(fence))
                ServiceUploadSummaryText.Text = "Uploadwachtrij kon niet worden gelezen. (" + ex.GetType().Name + ")";
        }
    }

    /// <summary>
    /// The handler is async void because WPF event handlers must return void.
    /// </summary>
    private async void ServiceUploadRefresh_Click(object sender, RoutedEventArgs e) =>
        await RefreshUploadServiceAsync();

    private async void ServiceUploadRetry_Click(object sender, RoutedEventArgs e)
    {
        // The fence is checked again after every await before acting or writing to the screen.
        var fence = CaptureServiceDeviceFence();
        if (fence is null)
            return;
        try
        {
            var (outbox, _, _) = await UploaderAsync();
            if (!IsCurrentServiceDeviceOperation(fence))
                return;
            // The returned count is the number of items rescheduled; KickUploader then wakes the
            // worker so the retry starts now.
            var n = await outbox.RetryNowAsync();
            if (!IsCurrentServiceDeviceOperation(fence))
                return;
            KickUploader();
            ServiceUploadResultText.Text = $"{n} item(s) worden opnieuw geprobeerd.";
        }
        catch (Exception ex)
        {
            if (IsCurrentServiceDeviceOperation(fence))
                ServiceUploadResultText.Text = "Opnieuw proberen mislukt (" + ex.GetType().Name + ").";
        }
        // The list is refreshed even after a failure or a fence change; that refresh does its own
        // fence check.
        await RefreshUploadServiceAsync();
    }

    // ───────────────────────── Virtuele achtergrond ─────────────────────────

    private bool VirtualBackgroundConfigured =>
        VirtualBackgroundPolicy.Applies(_config.Experience?.Looks?.ToVirtualFacts());

    /// <summary>
    /// A smoke-test model path, when set, replaces the default models/selfie_segmenter.onnx under
    /// the application base directory.
    /// </summary>
    private string VbModelPath =>
        _vbSmokeModelPath ?? Path.Combine(AppContext.BaseDirectory, "models", "selfie_segmenter.onnx");

    /// <summary>Bereidt de virtuele achtergrond voor: beleid, persoonsmodel (hash-gecontroleerd)
    /// en alle achtergronden lokaal ingelezen. Pas als alles klopt staat de toestand op gereed.</summary>
    private async Task<GreenscreenPilotStatus> RefreshVirtualBackgroundAsync(string activeMode, CancellationToken ct, bool restoring = false)
    {
        // The steps are policy, config refusal, model hash, segmenter load and then every
        // background; the first failure returns a not-ready status.
        var facts = _config.Experience?.Looks?.ToVirtualFacts();
        // A session restoring its stored choice still needs the backgrounds after the booth
        // switched the feature off.
        if (!VirtualBackgroundPolicy.Applies(facts) && !(restoring && facts is not null))
        {
            // Clearing _vbReady when the feature is off makes the next session preparation run a
            // full refresh.
            SetVb("off", null);
            _vbReady = null;
            return new GreenscreenPilotStatus(GreenscreenPilotState.Off, "Virtuele achtergrond uit", null, null);
        }
        // A null active mode is checked as an empty mode list.
        IReadOnlyList<string> modes = activeMode is null ? [] : [activeMode];
        var refusal = VirtualBackgroundPolicy.ConfigRefusal(facts, modes);
        if (refusal is not null)
            return VbNotReady(refusal);
        // The whole model file is read and hashed on the thread pool; a missing file gives null.
        var modelHash = await Task.Run(() => File.Exists(VbModelPath)
            ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(VbModelPath))).ToLowerInvariant()
            : null, ct);
        if (modelHash is null)
        {
            DisposeVbSegmenterIfIdle();
            return VbNotReady("Persoonsmodel ontbreekt op deze booth");
        }
        // The lowercase hex hash must equal the pinned value exactly; on a mismatch the segmenter
        // is released if no session holds it.
        if (modelHash != "c448c8e0ad097efcac87f0569757382ab8a35052b1be0cfdfb53d7afaedfcb9f")
        {
            DisposeVbSegmenterIfIdle();
            return VbNotReady("Persoonsmodel komt niet overeen met de vastgelegde versie (hash)");
        }
        // The segmenter is loaded only after the hash matches, and it is reused across later
        // refreshes.
        if (_vbSegmenter is null)
        {
            var (segmenter, error) = await Task.Run(() => OnnxPersonSegmenter.TryLoad(VbModelPath, null, null), ct);
            if (segmenter is null)
                return VbNotReady(error ?? "Persoonsmodel kon niet worden geladen");
            _vbSegmenter = segmenter;
        }
        // Assets are keyed by option Id with ordinal comparison; a duplicate Id overwrites the
        // earlier entry.
        var assets = new Dictionary<string, VbAsset>(StringComparer.Ordinal);
        foreach (var option in facts!.Backgrounds)
        {
            // A smoke-test resolver, when set, replaces the normal look-background resolution.
            var path = _greenscreenSmokeBackground is not null
                ? await _greenscreenSmokeBackground(option.Url, ct)
                : await ResolveLookBackgroundAsync(option.Url, ct);
            if (path is null)
                return VbNotReady("Achtergrond '" + option.Label + "' is niet lokaal voorbereid");
            try
            {
                // Hashing and decoding run on the thread pool; the stored hash is what restored
                // sessions compare against.
                var (sha, bitmap) = await Task.Run(() => (
                    Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant(),
                    DecodeBgra(path)), ct);
                // Backgrounds must be at least 64 by 64 pixels, so a 63-pixel-wide image is
                // refused.
                if (bitmap.PixelWidth < 64 || bitmap.PixelHeight < 64)
                    return VbNotReady("Achtergrond '" + option.Label + "' is te klein");
                assets[option.Id] = new VbAsset(option, path, sha, bitmap);
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException
                                           or InvalidOperationException or FileFormatException)
            {
                // Only the listed exception types are turned into "onleesbaar"; any other
                // exception propagates to the caller.
                return VbNotReady("Achtergrond '" + option.Label + "' is onleesbaar");
            }
        }
        // The snapshot keeps the config fingerprint, so PrepareVirtualSessionAsync can tell when
        // the config has changed since this refresh.
        _vbReady = new VbSnapshot(facts, assets, _vbSegmenter, _config.ConfigFingerprint);
        SetVb("ready", null);
        return new GreenscreenPilotStatus(GreenscreenPilotState.Ready,
            $"Gereed: {assets.Count} achtergrond(en), persoonsmodel geverifieerd", null, null);
    }

    /// <summary>Rapport virtuele achtergrond op /api/service-mode. Model-hash en runtime
    /// zichtbaar; meetcijfers alleen uit gemeten inferenties.</summary>
    private string VirtualBackgroundServiceLine()
    {
        // The off state short-circuits, and the model and its measurements are not reported.
        if (_vbState == "off")
            return "virtuele achtergrond: uit";
        var status = _vbSegmenter?.Status();
        // Timings are shown only after at least one inference has been measured.
        var meting = status is null || status.Inferences <= 0
            ? "nog niet gemeten"
            : $"{status.Inferences}× gemeten, gem. {status.AverageMs} ms" +
              (status.LiveFps is { } fps ? $", live {fps} b/s" : "");
        return $"virtuele achtergrond: {(_vbState == "ready" ? "gereed" : "niet gereed")}" +
               (_vbReason is null ? "" : " — " + _vbReason) +
               $"; model {status?.ModelSha256?[..12] ?? "niet geladen"}; {status?.Runtime ?? "geen runtime"}; {meting}" +
               (status?.LastError is { } fout ? "; laatste fout: " + fout : "");
    }

    /// <summary>Geeft het persoonsmodel vrij zolang er geen sessie aan vastzit.</summary>
    private void DisposeVbSegmenterIfIdle()
    {
        // The segmenter is kept while a session exists, because that session's snapshot refers to
        // it.
        if (_vbSession is null && _vbSegmenter is not null)
        {
            _vbSegmenter.Dispose();
            _vbSegmenter = null;
        }
    }

    /// <summary>Zet toestand en reden van de virtuele achtergrond en publiceert die.</summary>
    private void SetVb(string state, string? reason)
    {
        // Every state change is published at once, so telemetry always carries the latest state
        // and reason.
        _vbState = state;
        _vbReason = reason;
        PublishVbTelemetry();
    }

    /// <summary>Publiceert toestand, configuratie en modelmetingen van de virtuele achtergrond
    /// als apparaattelemetrie.</summary>
    private void PublishVbTelemetry()
    {
        var status = _vbSegmenter?.Status();
        var looksConfig = _config.Experience?.Looks;
        var facts = looksConfig?.ToVirtualFacts();
        // These are the configured capture modes outside SupportedModes; they are reported only
        // when the list is non-empty and the state is not off.
        var uncovered = (_config.Experience?.Session.CaptureModes ?? [])
            .Where(m => !VirtualBackgroundPolicy.SupportedModes.Contains(m))
            .ToArray();
        // The whole telemetry object is replaced on each publish, not patched field by field.
        ExternalDeviceTelemetry.VirtualBackground = new
        {
            updatedUtc = DateTimeOffset.UtcNow,
            state = _vbState,
            reason = _vbReason,
            backgroundMode = facts?.BackgroundMode,
            backgroundPick = facts?.BackgroundPick,
            backgrounds = _vbReady?.Assets.Count,
            unsupportedModes = uncovered.Length > 0 && _vbState != "off" ? uncovered : null,
            model = "mediapipe-selfie-segmenter-square-f16-v1/onnx-opset17",
            modelSha256 = status?.ModelSha256,
            runtime = status?.Runtime,
            loadMs = status?.LoadMs,
            inferences = status?.Inferences,
            lastMs = status?.LastMs,
            averageMs = status?.AverageMs,
            liveFps = status?.LiveFps,
            lastError = status?.LastError,
            lastAt = status?.LastAt
        };
    }

    /// <summary>Wordt bij het aanmaken van de sessie awaited, vóór de foto's: de achtergrondkeuze
    /// wordt vastgelegd in de sessie (of daaruit hersteld), zodat alle opnamen dezelfde keuze gebruiken.</summary>
    private async Task PrepareVirtualSessionAsync(
        NativeSessionToken token, CancellationToken ct)
    {
        // Derivatives are cleared on every call, even when the session is already prepared.
        _vbDerivatives.Clear();
        // A session that is already prepared keeps its choice, which makes repeated calls
        // harmless.
        if (_vbSession?.SessionId == token.SessionId)
            return;
        _vbSession = null;
        RefreshVirtualPreviewContext();
        // When there is no stored choice and the feature is not configured, the method returns
        // with _vbSession left null.
        var storedJson = await NativeSessions.LookChoiceAsync(token, ct);
        if (storedJson is null && !VirtualBackgroundConfigured)
            return;
        // A refresh runs when there is no snapshot or the config fingerprint has changed; the
        // restoring flag lets a stored choice load even after the feature was switched off.
        if (_vbReady is null || _vbReady.ConfigFingerprint != _config.ConfigFingerprint)
        {
            var refreshed = await RefreshVirtualBackgroundAsync(_activeMode, ct, restoring: storedJson is not null);
            // Throwing stops session creation before any photo is processed; the message says
            // photos and payment stay stored.
            if (!refreshed.Active)
                throw new InvalidOperationException(
                    "Virtuele achtergrond niet gereed: " + refreshed.Reason
                    + "; foto's en betaling blijven bewaard voor herstel.");
        }
        var snap = _vbReady!;
        StoredVbChoice choice;
        if (storedJson is not null)
        {
            // Herstelde sessie blijft ongewijzigd: de vastgelegde achtergronden en maskerstand
            // winnen, ook van een latere wijziging van de booth.
            choice = JsonSerializer.Deserialize<StoredVbChoice>(storedJson, VbJson)
                ?? throw new InvalidOperationException("Achtergrondkeuze onleesbaar.");
            // A restored choice needs the same model hash, and every stored background must exist
            // under its Id with an identical file hash.
            if (choice.ModelSha256 != snap.Segmenter.ModelSha256)
                throw new InvalidOperationException(
                    "Persoonsmodel is gewijzigd sinds de achtergrondkeuze; de sessie blijft bewaard.");
            foreach (var stored in choice.Backgrounds)
            {
                if (!snap.Assets.TryGetValue(stored.Id, out var asset) || asset.Sha256 != stored.Sha256)
                    throw new InvalidOperationException(
                        "Gekozen achtergrond is niet meer exact aanwezig; de sessie blijft bewaard voor herstel.");
            }
            // Only the pick, mask adjustment and edge refinement come from the stored choice;
            // every other fact comes from the current snapshot.
            snap = snap with
            {
                Facts = snap.Facts with
                {
                    BackgroundPick = choice.Pick,
                    MaskAdjust = choice.MaskAdjust,
                    EdgeRefine = choice.EdgeRefine
                }
            };
            AppendRuntimeLog("Virtuele achtergrond: keuze uit sessie hersteld.");
        }
        else
        {
            // With "peropname" all backgrounds become candidates and rotate per shot; otherwise
            // one background is picked for shot 0 using the guard.
            var adaptive = snap.Facts.BackgroundPick == "peropname";
            // The guard comes from the chooser only when policy lets the guest choose, and is null
            // otherwise.
            string? guard = VirtualBackgroundPolicy.GuestChooses(snap.Facts) ? await ShowVirtualChooserAsync(snap, ct) : null;
            var candidates = adaptive
                ? (IReadOnlyList<VirtualBackgroundOption>)snap.Facts.Backgrounds
                : [VirtualBackgroundPolicy.Pick(snap.Facts, token.SessionId, 0, guard)
                    ?? throw new InvalidOperationException("Geen achtergrond gekozen.")];
            choice = new StoredVbChoice(
                Mode: "ai", Pick: snap.Facts.BackgroundPick,
                ModelSha256: snap.Segmenter.ModelSha256, Guard: guard,
                Backgrounds: candidates
                    .Select(o => new StoredVbBackground(o.Id, snap.Assets[o.Id].Sha256))
                    .ToArray(),
                MaskAdjust: snap.Facts.MaskAdjust, EdgeRefine: snap.Facts.EdgeRefine);
            // The save returns the JSON that is actually stored, which may be another writer's,
            // and that choice replaces the local one.
            var firstJson = await NativeSessions.SaveLookChoiceAsync(
                token, JsonSerializer.Serialize(choice, VbJson), ct);
            // Eerste schrijver wint: de daadwerkelijk opgeslagen keuze wordt bindend gemaakt.
            choice = JsonSerializer.Deserialize<StoredVbChoice>(firstJson, VbJson)!;
        }
        // The preview shot counter restarts at 0 for the new session.
        _vbSession = new VbSession(token.SessionId, snap, choice);
        _vbPreviewShot = 0;
        RefreshVirtualPreviewContext();
        PublishVbTelemetry();
    }

    /// <summary>Gekozen achtergrond van opname i (cyclisch over de keuze).</summary>
    private VbAsset VbBackgroundFor(VbSession s, int shotIndex)
    {
        var backgrounds = s.Choice.Backgrounds;
        // The double modulo keeps the index in range for negative shots too: with 3 backgrounds,
        // shot -1 gives ((-1 % 3) + 3) % 3 = 2, and shot 4 gives 1.
        var stored = backgrounds[((shotIndex % backgrounds.Count) + backgrounds.Count) % backgrounds.Count];
        return s.Snapshot.Assets[stored.Id];
    }
}
