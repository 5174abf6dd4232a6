/*
 * Runs a recovery loop that, once a minute, reports the booth's app, print spooler, print queue
 * and update state to a fixed remote poll endpoint, then carries out the commands it gets back.
 * Every poll body is signed with an Ed25519 key. The agent creates that key on first run, keeps it
 * DPAPI-protected in a directory open only to SYSTEM and Administrators, and publishes its public
 * half for the app. Command results wait in memory as acks and leave with a later successful poll.
 * A done-commands file stops a command id from running twice. Update commands are staged with the
 * installer and finished by its tick on later polls. Spooler restarts must pass a policy check
 * and, while the app runs, hold a maintenance lease.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Printing;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;
using NSec.Cryptography;

namespace CydaTro.Watchdog;

/// <summary>
/// Herstelservice: meldt periodiek de toestand van de booth en voert de
/// ontvangen opdrachten uit (app starten/herstarten, Windows herstarten,
/// printservice herstarten, update klaarzetten). Elke melding is ondertekend
/// met de booth-sleutel; de koppeling komt uit recovery\binding.json.
/// </summary>
internal sealed class RecoveryAgent
{
    /// <summary>
    /// The delay starts only after a poll finishes, so the real period is 60 seconds plus the
    /// poll's own time.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Callback that starts the app and reports whether the start worked; used by the StartApp and
    /// RestartApp commands.
    /// </summary>
    private readonly Func<bool> _startApp;
    private readonly Action<string> _log;
    /// <summary>
    /// When this timeout hits, the caller gets a cancellation exception while ct is still live.
    /// RunAsync's filtered catch lets it through, so the general catch logs it as a failed poll.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };
    /// <summary>
    /// Holds anonymous ack objects until a poll sends them. It has no locking and relies on the
    /// single sequential loop in RunAsync.
    /// </summary>
    private readonly List<object> _pendingAcks = [];
    private readonly MachineDpapiProtector _protector = new();
    private readonly WindowsSpoolerServiceControl _spooler = new();
    /// <summary>
    /// Created on first use through the Updater property.
    /// </summary>
    private UpdateInstaller? _updater;

    public RecoveryAgent(Func<bool> startApp, Action<string> log)
    {
        _startApp = startApp;
        _log = log;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // Without a key no request can be signed, so a key failure ends the agent for good
            // instead of being retried each interval.
            EnsureKey();
        }
        catch (Exception ex)
        {
            _log($"herstelservice: sleutel niet beschikbaar ({ex.GetType().Name})");
            return;
        }

        // A failed poll is logged and the loop goes on; only cancellation of ct ends it.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log($"herstelservice: melding mislukt ({ex.GetType().Name})");
            }

            try
            {
                // Task.Delay throws once ct is cancelled; the catch turns that into a normal exit.
                await Task.Delay(Interval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    // ---- sleutel (door dit proces beheerd) ---------------------------------

    private void EnsureKey()
    {
        // DPAPI and Windows ACLs below exist only on Windows.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();

        var directory = Directory.CreateDirectory(RecoveryPaths.PrivateDirectory);
        var security = new DirectorySecurity();
        // Dropping inherited entries leaves only the two rules added below. This runs on every
        // start, so an existing directory is reset to these rules as well.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            // The inheritance flags pass the same rules to every file and subdirectory created
            // inside.
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        directory.SetAccessControl(security);

        // A key is generated only when the file is missing. A file that exists but cannot be
        // decrypted fails in LoadKey, and that stops the agent.
        if (!File.Exists(RecoveryPaths.PrivateKeyPath))
        {
            // Plaintext export must be allowed because the raw private bytes are exported so they
            // can be DPAPI-protected.
            using var created = Key.Create(SignatureAlgorithm.Ed25519, new KeyCreationParameters
            {
                ExportPolicy = KeyExportPolicies.AllowPlaintextExport,
            });
            var raw = created.Export(KeyBlobFormat.RawPrivateKey);
            try
            {
                File.WriteAllBytes(RecoveryPaths.PrivateKeyPath, _protector.Protect(raw));
            }
            finally
            {
                // The plaintext private key is wiped even when the write fails.
                CryptographicOperations.ZeroMemory(raw);
            }
        }

        // Publieke sleutel delen met de app.
        using var key = LoadKey();
        // Base64Url encoding of the raw public key. The same value is sent as a request header on
        // every poll.
        var publicHex = Base64Url.Encode(key.PublicKey.Export(KeyBlobFormat.RawPublicKey));
        AppPaths.EnsureSharedCreated();
        // The file is written only when it is missing or its trimmed content differs, so an
        // unchanged key causes no writes.
        if (!File.Exists(RecoveryPaths.PublicKeyPath) || File.ReadAllText(RecoveryPaths.PublicKeyPath).Trim() != publicHex)
            File.WriteAllText(RecoveryPaths.PublicKeyPath, publicHex);
    }

    /// <summary>
    /// Reads and decrypts the key file on each call; the caller owns the returned Key and must
    /// dispose it.
    /// </summary>
    private Key LoadKey()
    {
        var raw = _protector.Unprotect(File.ReadAllBytes(RecoveryPaths.PrivateKeyPath));
        try
        {
            return Key.Import(SignatureAlgorithm.Ed25519, raw, KeyBlobFormat.RawPrivateKey, new KeyCreationParameters
            {
                ExportPolicy = KeyExportPolicies.AllowPlaintextExport,
            });
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    // ---- binding + poll ----------------------------------------------------

    private static Binding? ReadBinding()
    {
        try
        {
            // Returns null if the file is missing, device_id is absent or not a string, blank, or
            // longer than 120 characters, or parsing fails. A null binding makes the poll skip
            // silently. The API base is fixed here, not read from the file.
            if (!File.Exists(RecoveryPaths.BindingPath))
                return null;
            using var document = JsonDocument.Parse(File.ReadAllText(RecoveryPaths.BindingPath));
            var deviceId = document.RootElement.GetProperty("device_id").GetString();
            return string.IsNullOrWhiteSpace(deviceId) || deviceId.Length > 120
                ? null
                : new Binding(deviceId, new Uri("https://recovery.kiosk-portal.example"));
        }
        catch
        {
            return null;
        }
    }

    private sealed record Binding(string DeviceId, Uri ApiBase);

    private async Task PollOnceAsync(CancellationToken ct)
    {
        var binding = ReadBinding();
        if (binding is null)
            return;

        // One snapshot of the app state feeds the whole status report.
        var (appRunning, statusAge, appBusy, holdKind) = AppState();
        // Acks queued while commands run below are appended after this snapshot, so the later
        // RemoveRange keeps them for the next poll.
        var acks = _pendingAcks.ToArray();
        // The status age is truncated to whole seconds, so 59.9 s is sent as 59, and it is null
        // without a status file. windows_queue keeps the same shape even when the queue cannot be
        // read, using nulls and the current time.
        var body = JsonSerializer.Serialize(new
        {
            status = new
            {
                version = WatchdogRuntime.Version,
                app_running = appRunning,
                app_status_age_seconds = statusAge is { } knownAge ? (int)knownAge.TotalSeconds : (int?)null,
                app_busy = appBusy,
                holding = holdKind,
                local_ip = LocalIp(),
                channel = Updater.Load()?.Version,
                capabilities = new[] { "spooler_restart" },
                spooler = PrintSpoolerMaintenance.Telemetry(_spooler.Query(), DateTimeOffset.UtcNow),
                spool_queue_files = SpoolQueueFiles(),
                windows_queue = WindowsSpoolerServiceControl.QueueJobs() is { } queueFacts
                    ? new
                    {
                        total_jobs = (int?)queueFacts.TotalJobs,
                        printers = (int?)queueFacts.Printers,
                        read_at = queueFacts.ReadAt.ToString("O"),
                    }
                    : new
                    {
                        total_jobs = (int?)null,
                        printers = (int?)null,
                        read_at = DateTimeOffset.UtcNow.ToString("O"),
                    },
            },
            acks,
        });
        // If sending fails, the exception leaves the acks queued for a retry and no commands are
        // run.
        var response = await SendAsync(binding, body, ct);
        // The acks just sent are exactly the first acks.Length entries, because new acks are only
        // ever appended.
        _pendingAcks.RemoveRange(0, Math.Min(acks.Length, _pendingAcks.Count));

        // An empty response counts as an object without commands.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(response) ? "{}" : response);
        if (!doc.RootElement.TryGetProperty("commands", out var commands)
            || commands.ValueKind != JsonValueKind.Array)
            return;

        // Commands run one after another in the order received. An exception here also skips the
        // remaining commands and the update tick.
        foreach (var command in commands.EnumerateArray())
        {
            var id = command.TryGetProperty("command_id", out var idElement) ? idElement.GetString() : null;
            var type = command.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;
            // Entries without command_id or type are skipped and never acknowledged.
            if (id is null || type is null)
                continue;
            // Only these two types get their own handlers; every other type goes through
            // RecoveryCommandPolicy in ExecuteAsync.
            if (type == "update_install")
                AcceptUpdate(id, command);
            else if (type == "recovery_spooler_restart")
                await RestartSpoolerAsync(id, command, ct);
            else
                await ExecuteAsync(binding, id, type, ct);
        }

        // Staat er een aangenomen update te wachten: de installer bepaalt of het nu kan.
        var pending = Updater.Load();
        // A staged update is ticked after every poll, even one without commands. AppState is read
        // again because the commands may have started or killed the app.
        if (pending is not null)
        {
            var (running, age, busy, _) = AppState();
            var result = await Updater.TickAsync(age, busy, running, ct);
            // A non-null result means the installer is finished. Only then is the id marked done,
            // and it is acked with the result's status and error.
            if (result is { } finished)
            {
                MarkDone(pending.CommandId);
                Ack(pending.CommandId, finished.Item1, finished.Item2);
            }
        }
    }

    private UpdateInstaller Updater => _updater ??= new UpdateInstaller(_log);

    /// <summary>
    /// Neemt een update-opdracht aan en zet hem klaar; de installatie volgt
    /// zodra de booth vrij is.
    /// </summary>
    private void AcceptUpdate(string id, JsonElement command)
    {
        // A repeated id in the done file is acked as succeeded, whatever its first outcome was.
        if (IsDone(id))
        {
            Ack(id, "succeeded", null);
            return;
        }
        // When params is missing or not an object, default(JsonElement) has kind Undefined, so
        // Field and NumberField both return null.
        var parameters = command.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object ? p : default;
        // Zonder geldige vervaldatum: 24 uur vanaf nu.
        var expires = command.TryGetProperty("expires_at", out var exElement)
                      && exElement.ValueKind == JsonValueKind.String
                      && DateTimeOffset.TryParse(exElement.GetString(), out var parsed)
            ? parsed
            : DateTimeOffset.UtcNow.AddHours(24);
        // A missing, non-string or unparsable expires_at becomes now plus 24 hours. A request that
        // fails validation is marked done so it is not tried again.
        if (!UpdateInstallPolicy.TryParse(
                id,
                Field("version"),
                Field("url"),
                Field("sha256"),
                NumberField("sizeBytes"),
                expires,
                out var request,
                out var error))
        {
            MarkDone(id);
            Ack(id, "rejected", error);
            return;
        }

        // The id is not marked done here; that waits for the installer tick. A repeated delivery
        // before then is validated and stored again.
        Updater.Store(new UpdateInstaller.Pending(
            id,
            request.Version,
            request.Url.ToString(),
            request.Sha256,
            request.SizeBytes,
            request.ExpiresAt,
            null));
        // A "running" ack tells the server the update was accepted but not yet installed.
        Ack(id, "running", null);
        _log($"herstelservice: update {request.Version} aangenomen, wacht tot de booth vrij is");

        // Gives null unless params is an object holding this key as a JSON string.
        string? Field(string key) => parameters.ValueKind == JsonValueKind.Object
                                     && parameters.TryGetProperty(key, out var value)
                                     && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

        // Gives null unless params is an object holding this key as a whole number within Int64
        // range.
        long? NumberField(string key) => parameters.ValueKind == JsonValueKind.Object
                                         && parameters.TryGetProperty(key, out var value)
                                         && value.TryGetInt64(out var number)
            ? number
            : null;
    }

    private async Task<string> SendAsync(Binding binding, string body, CancellationToken ct)
    {
        using var key = LoadKey();
        // This header is the signing public key, separate from the device id read from
        // binding.json.
        var deviceId = Base64Url.Encode(key.PublicKey.Export(KeyBlobFormat.RawPublicKey));
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        // 16 random bytes written as 32 lowercase hex characters.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // Lowercase hex SHA-256 of the UTF-8 body; the empty-body case cannot arise here because
        // the body is always serialized JSON.
        var bodySha = body.Length == 0 ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
        // Method, path, timestamp, nonce and body hash joined by newlines. The path here must
        // match the one in the request URI below, or the signature will not verify.
        var canonical = string.Join("\n", "POST", "/api/public/booth/recovery/poll", timestamp, nonce, bodySha);
        // The Ed25519 signature over the UTF-8 canonical string, encoded as Base64Url.
        var signature = Base64Url.Encode(SignatureAlgorithm.Ed25519.Sign(key, Encoding.UTF8.GetBytes(canonical)));

        // A path starting with a slash replaces any path part of ApiBase.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(binding.ApiBase, "/api/public/booth/recovery/poll"));
        request.Headers.TryAddWithoutValidation("x-torrinia-device", deviceId);
        request.Headers.TryAddWithoutValidation("x-torrinia-recovery-device", binding.DeviceId);
        request.Headers.TryAddWithoutValidation("x-torrinia-timestamp", timestamp);
        request.Headers.TryAddWithoutValidation("x-torrinia-nonce", nonce);
        request.Headers.TryAddWithoutValidation("x-torrinia-signature", signature);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");

        // The body is read before the status check; a non-success status throws with only the
        // numeric code, and the body is dropped.
        using var response = await _http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"recovery poll {(int)response.StatusCode}");
        return text;
    }

    // ---- commando's --------------------------------------------------------

    private async Task ExecuteAsync(Binding binding, string id, string type, CancellationToken ct)
    {
        // A repeated id is acked as succeeded and not run again.
        if (IsDone(id))
        {
            Ack(id, "succeeded", null);
            return;
        }

        // An unknown busy value, such as an unreadable status file, is passed to the policy as not
        // busy.
        var (_, statusAge, busy, _) = AppState();
        var decision = RecoveryCommandPolicy.Decide(type, statusAge, busy.GetValueOrDefault());
        _log($"herstelservice: opdracht {type} → {decision.Action}");
        try
        {
            // Any action value not listed below falls through with no ack and no done mark.
            switch (decision.Action)
            {
                case RecoveryAction.Reject:
                    MarkDone(id);
                    Ack(id, "rejected", decision.Reason);
                    return;
                case RecoveryAction.StartApp:
                    // The operator hold is cleared before starting, for both StartApp and
                    // RestartApp.
                    OperatorHoldStore.Clear(AppPaths.OperatorHoldPath);
                    MarkDone(id);
                    // The app is started only if no process is found. The error text comes from a
                    // second process check made after the start attempt.
                    Ack(id, AppRunning() || _startApp() ? "succeeded" : "failed",
                        AppRunning() ? null : "start_task_failed");
                    return;
                case RecoveryAction.RestartApp:
                    OperatorHoldStore.Clear(AppPaths.OperatorHoldPath);
                    // Waits up to 10 seconds for each app process to exit before starting again.
                    KillApp();
                    MarkDone(id);
                    Ack(id, _startApp() ? "succeeded" : "failed", null);
                    return;
                case RecoveryAction.RestartWindows:
                    // The id is marked done and acked before the reboot, so a repeated delivery
                    // afterwards will not restart Windows again.
                    MarkDone(id);
                    Ack(id, "succeeded", null);
                    try
                    {
                        // Tries to send the ack before restarting; any failure is ignored so the
                        // restart still goes ahead.
                        await PollAckOnlyAsync(binding, ct);
                    }
                    catch
                    {
                    }
                    // Starts shutdown.exe to restart Windows after 15 seconds with a visible
                    // message; the process handle is disposed at once.
                    Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 15 /c \"Kiosk herstelservice\"")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    })?.Dispose();
                    return;
            }
        }
        catch (Exception ex)
        {
            // Any exception still marks the id done and reports the exception type as the error.
            MarkDone(id);
            Ack(id, "failed", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Sends only the version and the queued acks; any commands in the response are ignored.
    /// </summary>
    private async Task PollAckOnlyAsync(Binding binding, CancellationToken ct)
    {
        var acks = _pendingAcks.ToArray();
        var body = JsonSerializer.Serialize(new
        {
            status = new
            {
                version = WatchdogRuntime.Version,
            },
            acks,
        });
        await SendAsync(binding, body, ct);
        // Clears the whole list, since nothing else adds acks during this call.
        _pendingAcks.Clear();
    }

    private async Task RestartSpoolerAsync(string id, JsonElement command, CancellationToken ct)
    {
        // Unlike updates, a missing or invalid expiry stays null and is left to the policy.
        var expires = command.TryGetProperty("expires_at", out var exElement)
                      && exElement.ValueKind == JsonValueKind.String
                      && DateTimeOffset.TryParse(exElement.GetString(), out var parsed)
            ? (DateTimeOffset?)parsed
            : null;
        // A repeated id returns without any ack, unlike the other command paths.
        if (IsDone(id))
            return;
        // The first check assumes the gate is held, so the command is rejected on other grounds
        // before any lease is taken.
        var facts = RemoteFacts(gateHeld: true, refusal: null);
        var autonomousReason = RemoteSpoolerRestartPolicy.BlockReason(facts);
        if (autonomousReason is not null)
        {
            RejectSpooler(facts, autonomousReason);
            return;
        }

        AppMaintenanceLease? lease = null;
        string? refusal = null;
        // A lease is sought only while the app runs; otherwise the lease stays null and there is
        // no refusal.
        if (facts.AppRunning)
        {
            (lease, refusal) = await AppMaintenanceLease.AcquireAsync(id, RemoteMaintenanceGate.MaxTtl, ct);
        }
        // A null lease is allowed in using. Disposing the lease after the restart releases the
        // gate.
        using (lease)
        {
            // Checks again with the real gate state and any refusal from the app.
            facts = RemoteFacts(gateHeld: lease is not null, refusal);
            var blockedReason = RemoteSpoolerRestartPolicy.BlockReason(facts);
            if (blockedReason is not null)
            {
                RejectSpooler(facts, blockedReason);
                return;
            }

            // Marked done before the restart, so a crash partway through does not repeat it.
            MarkDone(id);
            try
            {
                var cooldown = SpoolerCooldownPath;
                var acceptedAt = DateTimeOffset.UtcNow;
                // Stamped before the restart so LastSpoolerRestart sees the attempt even if the
                // restart fails; write errors are ignored.
                File.WriteAllText(cooldown, acceptedAt.ToString("O"));
            }
            catch
            {
            }

            var result = await PrintSpoolerMaintenance.RestartAsync(_spooler, RemoteSpoolerRestartPolicy.ToRestartFacts(facts), ct);
            // Only a successful restart is acked without a reason.
            Ack(
                id,
                result.Status == SpoolerRestartStatus.Succeeded ? "succeeded"
                : result.Status == SpoolerRestartStatus.Rejected ? "rejected" : "failed",
                result.Status == SpoolerRestartStatus.Succeeded ? null : result.Reason);
            _log($"herstelservice: printservice herstart {result.Status} ({result.Reason}, {result.Before}->{result.After}, gate={(lease is null ? "app_not_running" : "held")})");
        }

        // Alle Windows- en runtimebronnen worden hier één keer verzameld voor de policy.
        RemoteSpoolerFacts RemoteFacts(bool gateHeld, string? refusal)
        {
            // Counts the app as running if either AppState or a second process check finds it.
            var (appRunning, statusAge, appBusy, _) = AppState();
            return new RemoteSpoolerFacts
            {
                CommandId = id,
                ExpiresAt = expires,
                AppRunning = appRunning || AppRunning(),
                AppStatusAge = statusAge,
                AppBusy = appBusy,
                QueuedSpoolJobs = SpoolQueueFiles(),
                WindowsQueueJobs = WindowsSpoolerServiceControl.QueueJobs()?.TotalJobs,
                MaintenanceGateHeld = gateHeld,
                MaintenanceGateRefusal = refusal,
                LastRestartAt = LastSpoolerRestart(),
                Now = DateTimeOffset.UtcNow,
            };
        }

        void RejectSpooler(RemoteSpoolerFacts facts, string reason)
        {
            MarkDone(id);
            // Adds the count to queue reasons, e.g. "queue_has_jobs:3". If the count is unknown,
            // nothing follows the colon.
            var detail = reason switch
            {
                "queue_has_jobs" => $"queue_has_jobs:{facts.WindowsQueueJobs}",
                "spool_files_present" => $"spool_files_present:{facts.QueuedSpoolJobs}",
                _ => reason,
            };
            Ack(id, "rejected", detail);
            _log("herstelservice: printservice herstart geweigerd (" + reason + ")");
        }
    }

    /// <summary>Laatste geaccepteerde herstartpoging van de printservice.</summary>
    private static DateTimeOffset? LastSpoolerRestart()
    {
        // Returns the later of the cooldown stamp and the spooler result file's write time. It is
        // null when neither can be read, and each read error is ignored on its own.
        DateTimeOffset? last = null;
        try
        {
            if (File.Exists(SpoolerCooldownPath)
                && DateTimeOffset.TryParse(File.ReadAllText(SpoolerCooldownPath).Trim(), out var stamped))
            {
                last = stamped;
            }
        }
        catch
        {
        }
        // Vóór de tijdstempel bestond telde ook een geprobeerde herstart.
        try
        {
            if (File.Exists(AppPaths.SpoolerRestartResultPath))
            {
                // The file time is taken as UTC with a zero offset.
                var written = new DateTimeOffset(File.GetLastWriteTimeUtc(AppPaths.SpoolerRestartResultPath), TimeSpan.Zero);
                if (last is null || written > last)
                    last = written;
            }
        }
        catch
        {
        }
        return last;
    }

    private static string SpoolerCooldownPath
        => Path.Combine(RecoveryPaths.PrivateDirectory, "spooler-restart.last");

    /// <summary>Delegatie naar de Infrastructure-implementatie.</summary>
    internal static int? SpoolQueueFiles()
        => WindowsSpoolerServiceControl.SpoolQueueFiles();

    /// <summary>
    /// Appends every call; acks are not deduplicated.
    /// </summary>
    private void Ack(string id, string status, string? error)
        => _pendingAcks.Add(new { command_id = id, status, error });

    /// <summary>
    /// Looks for an exact line match and reads the file lazily.
    /// </summary>
    private static bool IsDone(string id)
        => File.Exists(RecoveryPaths.DoneCommandsPath)
           && File.ReadLines(RecoveryPaths.DoneCommandsPath).Contains(id);

    private static void MarkDone(string id)
    {
        // Keeps only the last 200 ids plus the new one, so the file holds at most 201 lines. Older
        // ids no longer count as done.
        var lines = File.Exists(RecoveryPaths.DoneCommandsPath)
            ? File.ReadAllLines(RecoveryPaths.DoneCommandsPath).TakeLast(200).ToList()
            : [];
        lines.Add(id);
        File.WriteAllLines(RecoveryPaths.DoneCommandsPath, lines);
    }

    private static bool AppRunning()
    {
        // Matches processes by name only, without the .exe extension.
        var processes = Process.GetProcessesByName("CydaTro.App");
        var any = processes.Length != 0;
        foreach (var process in processes)
            process.Dispose();
        return any;
    }

    private static void KillApp()
    {
        foreach (var process in Process.GetProcessesByName("CydaTro.App"))
        {
            try
            {
                // Kills the whole process tree. Errors are swallowed for each process, so one
                // failure does not stop the rest.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(10_000);
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    private static (bool Running, TimeSpan? StatusAge, bool? Busy, string? Hold) AppState()
    {
        TimeSpan? statusAge = null;
        bool? busy = null;
        try
        {
            // The status age is measured from the file's last write time. For example, a file
            // written 90 seconds ago gives 00:01:30.
            if (File.Exists(AppPaths.AppStatusPath))
            {
                statusAge = DateTimeOffset.UtcNow
                    - new DateTimeOffset(File.GetLastWriteTimeUtc(AppPaths.AppStatusPath), TimeSpan.Zero);
                // Busy stays null when the report cannot be parsed or the read fails.
                busy = AppStatusReport.TryParse(File.ReadAllText(AppPaths.AppStatusPath))?.ActivityBusy;
            }
        }
        catch
        {
        }
        // The hold is read outside the try, so its errors are not caught here.
        var hold = OperatorHoldStore.Read(AppPaths.OperatorHoldPath)?.Kind;
        return (AppRunning(), statusAge, busy, hold);
    }

    private static string? LocalIp()
    {
        try
        {
            // Returns the first IPv4, non-loopback address on an up, non-loopback interface, in
            // enumeration order; null if none or on error.
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                    || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                        && !System.Net.IPAddress.IsLoopback(unicast.Address))
                        return unicast.Address.ToString();
                }
            }
        }
        catch
        {
        }
        return null;
    }
}
