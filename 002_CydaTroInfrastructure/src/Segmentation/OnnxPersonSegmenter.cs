/*
 * Loads a person-segmentation ONNX model only after its file size and SHA-256 match expected
 * values, then checks that its single input and single output are float tensors that the shape
 * check accepts. Run feeds one 256x256x3 float frame through the session and returns the output as
 * a flat array. Runs are serialized by one lock, which also guards the counters, the last timing,
 * the last error and the timestamps of recent live frames. Status reads the same state under that
 * lock to report averages and a live frame rate, and RecordError lets callers set the last error
 * outside Run.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using CydaTro.Core.Looks;

namespace CydaTro.Infrastructure.Segmentation;

/// <summary>Lokale persoonssegmentatie op de booth-PC.</summary>
public sealed class OnnxPersonSegmenter : IDisposable
{
    private readonly InferenceSession _session;
    public string ModelSha256 { get; }
    public double LoadMs { get; }
    private long _count;
    private double _totalMs;
    private double? _lastMs;
    /// <summary>
    /// Serializes session runs and guards every mutable field below, so Status sees a consistent
    /// snapshot.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds the times of live runs only, trimmed in Run to about the last five seconds; Status
    /// derives the frame rate from its oldest and newest entries.
    /// </summary>
    private readonly Queue<DateTimeOffset> _liveTimes = new();
    private string? _lastError;
    private DateTimeOffset? _lastAt;

    private OnnxPersonSegmenter(InferenceSession session, string sha, double loadMs)
    {
        _session = session;
        ModelSha256 = sha;
        LoadMs = loadMs;
    }

    public static string RuntimeLabel
        => $"ONNX Runtime {typeof(InferenceSession).Assembly.GetName().Version} CPU";

    /// <summary>
    /// Laadt het vastgelegde model. null = niet beschikbaar (met reden, nooit een stille aanname).
    /// Controleert grootte én SHA-256 voordat het model wordt gebruikt.
    /// </summary>
    public static (OnnxPersonSegmenter? Segmenter, string? Reason) TryLoad(string path, string? expectedSha256 = null, long? expectedSize = null)
    {
        // Started before the file checks, so LoadMs includes reading, hashing and session
        // creation.
        var sw = Stopwatch.StartNew();
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return (null, "Persoonsmodel ontbreekt op deze booth");
            }
            var wantedSize = expectedSize ?? 450024L;
            // A size mismatch is refused before the file is read and hashed.
            if (info.Length != wantedSize)
            {
                return (null, "Persoonsmodel heeft een onverwachte grootte");
            }
            // The bytes are read once and used for both the hash and the session, so the model
            // that runs is exactly the one that was hashed.
            var bytes = File.ReadAllBytes(path);
            var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            var wanted = expectedSha256 ?? "c448c8e0ad097efcac87f0569757382ab8a35052b1be0cfdfb53d7afaedfcb9f";
            // The comparison is ordinal and the computed hash is lowercase, so an expected hash
            // given in uppercase never matches.
            if (sha != wanted)
            {
                return (null, "Persoonsmodel komt niet overeen met de vastgelegde versie (hash)");
            }
            var options = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
            };
            using var _ = options;
            var session = new InferenceSession(bytes, options);
            // Single throws InvalidOperationException unless the model has exactly one input and
            // one output; the filter below turns that into a load failure.
            var inputMeta = session.InputMetadata.Single();
            var outputMeta = session.OutputMetadata.Single();
            var refusal = PersonSegmentationModel.MetadataRefusal(
                inputMeta.Key,
                [.. inputMeta.Value.Dimensions.Select(d => (long)d)],
                outputMeta.Key,
                [.. outputMeta.Value.Dimensions.Select(d => (long)d)]);
            if (refusal is not null || inputMeta.Value.ElementType != typeof(float) || outputMeta.Value.ElementType != typeof(float))
            {
                // No segmenter will own the session on refusal, so it is disposed here.
                session.Dispose();
                return (null, refusal ?? "Model gebruikt geen float32");
            }
            return (new OnnxPersonSegmenter(session, sha, sw.Elapsed.TotalMilliseconds), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OnnxRuntimeException or InvalidOperationException or DllNotFoundException or TypeInitializationException or BadImageFormatException)
        {
            // Only the exception type name is reported; exception types outside the filter
            // propagate to the caller.
            return (null, "Persoonsmodel kon niet worden geladen: " + ex.GetType().Name);
        }
    }

    /// <param name="live">true = live-camerabeeld, telt mee in de FPS.</param>
    public float[] Run(float[] input, bool live = false)
    {
        // 196608 is 256 × 256 × 3; the check happens before taking the lock.
        if (input.Length != 196608)
        {
            throw new ArgumentException("Invoer heeft niet 256x256x3 waarden.");
        }
        lock (_gate)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var tensor = new DenseTensor<float>(input.AsMemory(), PersonSegmentationModel.InputShape);
                // The input and output names are fixed; if no result is named "activation_10",
                // Single throws, and the catch below records the error and rethrows it.
                using var results = _session.Run([NamedOnnxValue.CreateFromTensor("input_1", tensor)]);
                // The output is copied into an array before the results are disposed at the end of
                // the scope.
                var output = results.Single(r => r.Name == "activation_10").AsTensor<float>().ToArray();
                var ms = sw.Elapsed.TotalMilliseconds;
                _count++;
                _totalMs += ms;
                _lastMs = ms;
                _lastAt = DateTimeOffset.UtcNow;
                _lastError = null;
                // Only live frames feed the frame rate; timing counters above also include
                // non-live runs.
                if (live)
                {
                    _liveTimes.Enqueue(_lastAt.Value);
                    // Entries more than 5 s older than the newest are dropped; at 30 live frames
                    // per second about 150 remain.
                    while (_liveTimes.Count > 0 && _lastAt.Value - _liveTimes.Peek() > TimeSpan.FromSeconds(5))
                    {
                        _liveTimes.Dequeue();
                    }
                }
                return output;
            }
            catch (Exception ex)
            {
                // The counters are left unchanged on failure; only the error text is kept before
                // the exception is rethrown.
                _lastError = ex.GetType().Name + ": " + ex.Message;
                throw;
            }
        }
    }

    /// <summary>Registreert een fout buiten run om, zodat diagnose ‘laatste fout’ niet leeg blijft.</summary>
    public void RecordError(string error)
    {
        lock (_gate)
        {
            _lastError = error;
        }
    }

    /// <summary>FPS telt alleen zolang de camera live data levert.</summary>
    public SegmenterStatus Status()
    {
        lock (_gate)
        {
            double? fps = null;
            // At least two entries are needed for an interval, and once the newest is 3 s old the
            // frame rate becomes null, so a stopped camera shows no stale FPS.
            if (_liveTimes.Count >= 2 && DateTimeOffset.UtcNow - _liveTimes.Last() < TimeSpan.FromSeconds(3))
            {
                var span = (_liveTimes.Last() - _liveTimes.Peek()).TotalSeconds;
                if (span > 0)
                {
                    // For example, 11 entries spanning 2.0 s give 10 intervals / 2.0 = 5.0 fps.
                    fps = Math.Round((_liveTimes.Count - 1) / span, 1);
                }
            }
            // State and Reason are fixed because an instance exists only after a successful
            // TryLoad.
            return new SegmenterStatus(
                State: "ready",
                Reason: null,
                ModelVersion: "mediapipe-selfie-segmenter-square-f16-v1/onnx-opset17",
                ModelSha256: ModelSha256,
                Runtime: RuntimeLabel,
                LoadMs: Math.Round(LoadMs, 1),
                Inferences: _count,
                LastMs: _lastMs is null ? null : Math.Round(_lastMs.Value, 1),
                AverageMs: _count > 0 ? Math.Round(_totalMs / _count, 1) : null,
                LiveFps: fps,
                LastError: _lastError,
                LastAt: _lastAt);
        }
    }

    public void Dispose() => _session.Dispose();
}

/// <summary>Status van lokale persoonssegmentatie, gerapporteerd via diagnose.</summary>
public sealed record SegmenterStatus(
    string State,
    string? Reason,
    string ModelVersion,
    string ModelSha256,
    string Runtime,
    double? LoadMs,
    long Inferences,
    double? LastMs,
    double? AverageMs,
    double? LiveFps,
    string? LastError,
    DateTimeOffset? LastAt);
