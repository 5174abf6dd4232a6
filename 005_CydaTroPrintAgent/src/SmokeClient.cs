/*
 * Runs a smoke test against a print agent reached over a named pipe and writes a JSON report of
 * named pass/fail steps, returning 0 when every step passed and 1 otherwise. Run uses one
 * PrintAgentClient for a fixed sequence: health polling, prepare, twenty timed photo submits,
 * duplicate and conflicting submits, a path outside the spool, an unknown queue, a job read-back
 * and a process count. Later steps depend on earlier ones: the first prepared printer's facts feed
 * every submission, and the last warm job id is read back. Photo writes random image files into
 * the spool and hashes them with Sha.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CydaTro.App;
using CydaTro.Core.Printing;
using CydaTro.Core.Printing.Agent;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.PrintAgent;

/// <summary>
/// Prueba de humo del agente sobre la tubería nombrada. Escribe informe JSON.
/// </summary>
internal static class SmokeClient
{
    public static async Task<int> Run(string pipe, string reportPath, string? spoolOverride = null)
    {
        var steps = new List<object>();
        string? failure = null;
        // Records each check; failure keeps only the first failing step name, so the report points
        // at the earliest break even when later steps also fail.
        void Step(string name, bool ok, object? detail = null)
        {
            steps.Add(new { name, ok, detail });
            if (!ok && failure is null) failure = name;
        }

        // Any exception skips the remaining steps and becomes a failing "exception" step; the
        // report below is still written.
        try
        {
            var client = new PrintAgentClient(ct => PrintAgentPipe.ConnectAsync(pipe, ct));

            // Health tolerante a arranque en frío (40×250ms ≈10 s máx): solo el sondeo de
            // disponibilidad del agente; la política (p95 IPC < 100 ms) no se relaja.
            AgentHealth? health = null;
            for (var attempt = 0; attempt < 40 && health is null; attempt++)
            { health = await client.HealthAsync().ConfigureAwait(false); if (health is null) await Task.Delay(250).ConfigureAwait(false); }
            Step("health_over_named_pipe", health is not null, health);

            var prepared = await client.PrepareAsync().ConfigureAwait(false);
            // Only the first printer is used. If prepare returns none, facts is null and the first
            // Photo call throws on facts.Name, ending the run in the catch.
            var facts = prepared?.Facts?.FirstOrDefault();
            Step("prepare_returns_facts", facts is not null, new { facts?.Name, facts?.DriverSignature, generation = prepared?.Generation });

            var before = await client.HealthAsync().ConfigureAwait(false);
            // Missing health reads give -1 before and -2 after, so two failed reads never compare
            // equal and the discovery step fails.
            var discoveriesBefore = before?.Discoveries ?? -1;
            var spool = spoolOverride ?? AppPaths.PrintSpoolDirectory; Directory.CreateDirectory(spool);
            // 20 envíos: p95 del roundtrip IPC ≤ 100 ms; el tiempo de StartDoc se registra aparte.
            var ipcSamples = new List<double>();
            var startDocSamples = new List<double>();
            var started = 0;
            for (var i = 0; i < 20; i++)
            {
                var (submission, _) = Photo(spool, facts!, $"smoke-{Guid.NewGuid():n}");
                var observedStart = 0;
                var sw = Stopwatch.StartNew();
                var result = client.Submit(submission, j => observedStart = j);
                sw.Stop();
                // The callback must have fired with a nonzero id equal to the result's JobId. On
                // the first bad submit the loop stops, so fewer than 20 samples are collected and
                // the warm step fails too.
                if (result.Outcome != SpoolerSubmitOutcome.Submitted || observedStart == 0 || result.JobId != observedStart) { Step("warm_submit_" + i, false, result); break; }
                started = observedStart;
                // Reads the static timing right after Submit. A submit with no IpcMs is not
                // counted, so the warm_submits_started_before_result step fails.
                var timing = PrintAgentClient.LastTiming;
                if (timing is { IpcMs: { } ipc })
                {
                    ipcSamples.Add(ipc);
                    if (timing.StartDocMs is { } sd) startDocSamples.Add(sd);
                }
            }
            Step("warm_submits_started_before_result", ipcSamples.Count == 20, new { warm = ipcSamples.Count });
            var afterWarm = await client.HealthAsync().ConfigureAwait(false);
            var discoveriesAfter = afterWarm?.Discoveries ?? -2;
            Step("submit_does_no_discovery", discoveriesAfter == discoveriesBefore, new { before = discoveriesBefore, after = discoveriesAfter });
            // Nearest-rank p95: with 20 samples, Ceiling(19) - 1 = 18, the 19th smallest value.
            // With no samples it is NaN, which fails the comparison and serializes thanks to
            // AllowNamedFloatingPointLiterals.
            var p95 = ipcSamples.Count == 0 ? double.NaN : ipcSamples.OrderBy(x => x).ElementAt((int)Math.Ceiling(ipcSamples.Count * 0.95) - 1);
            // startDocP95 is reported as the largest StartDoc sample, or 0 when there are none.
            Step("ipc_p95_under_100ms", p95 < 100.0, new { p95, max = ipcSamples.DefaultIfEmpty(0).Max(), startDocP95 = startDocSamples.DefaultIfEmpty().OrderBy(x => x).LastOrDefault() });

            // Duplicado idempotente: mismo id + mismo payload, pedido inmediato.
            var dupId = $"smoke-dup-{Guid.NewGuid():n}";
            var (asDoc, payloadSha) = Photo(spool, facts!, dupId);
            var first = client.Submit(asDoc, _ => { });
            // Writes a new random image but reuses the first payload hash, so the same id and
            // payload hash are sent again; the agent must return the first job id.
            var second = Photo(spool, facts!, dupId, payloadSha).Item1;
            var recorded = 0;
            var dup = client.Submit(second, j => recorded = j);
            Step("duplicate_is_idempotent", first.Outcome == SpoolerSubmitOutcome.Submitted && dup.Outcome == SpoolerSubmitOutcome.Submitted && dup.JobId == first.JobId && recorded == first.JobId, new { first, dup });

            // Same id with a payload hash different from payloadSha; the agent must refuse it as a
            // conflict.
            var conflict = Photo(spool, facts!, dupId, "0000000000000000000000000000000000000000000000000000000000000000").Item1;
            var conflictResult = client.Submit(conflict, _ => { });
            Step("same_id_other_payload_conflict", conflictResult.Outcome == SpoolerSubmitOutcome.NotStarted && conflictResult.Message == "print_request_conflict", conflictResult);

            // A real file in the temp directory, outside the spool, so the rejection comes from
            // the path rule rather than a missing file.
            var outside = Path.Combine(Path.GetTempPath(), $"torrinia-outside-{Guid.NewGuid():n}.jpg");
            await File.WriteAllBytesAsync(outside, [1, 2, 3]).ConfigureAwait(false);
            var pathReject = client.Submit(new PrintSubmission($"smoke-path-{Guid.NewGuid():n}", facts!.Name, "x", "smoke", PrintKind.Photo, new AgentPayload("photo", new AgentPhotoJob { ImagePath = outside, ImageSha256 = Sha(outside), Settings = new AgentPhotoSettings() }, null)), _ => { });
            Step("path_outside_spool_rejected", pathReject.Outcome == SpoolerSubmitOutcome.NotStarted && pathReject.Message == "image_path_not_allowed", pathReject);
            File.Delete(outside);

            // A queue name that prepare never returned; only the message is checked.
            var unknown = client.Submit(new PrintSubmission($"smoke-np-{Guid.NewGuid():n}", "Unknown Queue", "x", "smoke", PrintKind.TestPage, new AgentPayload("test_page", null, new AgentTestPage())), _ => { });
            Step("unknown_queue_not_prepared", unknown.Message == "not_prepared", unknown);

            // started is the job id of the last successful warm submit, or 0 if none succeeded.
            var jobRead = client.ReadJob(facts!.Name, started);
            Step("job_status_exact", jobRead.Kind == SpoolerJobReadKind.Found, jobRead);

            // Solo UNA instancia del agente; se excluye el proceso actual.
            var all = Process.GetProcessesByName("CydaTro.PrintAgent").Where(p => p.Id != Environment.ProcessId).ToArray();
            // Exactly one other process with the agent's name must exist, and its id must match
            // the one health reported.
            Step("single_instance", all.Length == 1 && all[0].Id == health!.ProcessId, new { pids = all.Select(p => p.Id) });
        }
        catch (Exception ex) { Step("exception", false, $"{ex.GetType().Name}: {ex.Message}"); }

        // GetFullPath ensures a relative report path still has a parent directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
        await File.WriteAllTextAsync(reportPath,
            JsonSerializer.Serialize(new { failure, steps }, new JsonSerializerOptions { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals })).ConfigureAwait(false);
        return failure is null ? 0 : 1;
    }

    /// <summary>
    /// Each call writes 2048 random bytes to a fresh .jpg in the spool. The payload hash is the
    /// file's SHA-256 unless payloadSha is given, and that hash is returned so a later call can
    /// reuse it.
    /// </summary>
    private static (PrintSubmission, string hash) Photo(string spool, AgentPrinterFacts facts, string id, string? payloadSha = null)
    {
        var image = Path.Combine(spool, $"smoke-{Guid.NewGuid():n}.jpg");
        File.WriteAllBytes(image, RandomNumberGenerator.GetBytes(2048));
        var sha = Sha(image);
        var submission = new PrintSubmission(id, facts.Name, payloadSha ?? sha, "TORRINIA smoke " + id, PrintKind.Photo,
            new AgentPayload("photo", new AgentPhotoJob { ImagePath = image, ImageSha256 = sha, Settings = new AgentPhotoSettings() }, null, facts.DriverSignature));
        return (submission, payloadSha ?? sha);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the file contents, 64 characters.
    /// </summary>
    private static string Sha(string path) { using var fs = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant(); }

}
