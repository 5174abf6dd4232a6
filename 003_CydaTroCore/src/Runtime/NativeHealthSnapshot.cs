namespace CydaTro.Core.Runtime;

/// Process-wide native facts the kiosk publishes in its health response.
/// The agent never probes hardware itself; every value is reported by the
/// kiosk that actually owns the camera. Thread-safe: the worker thread
/// writes, the agent's HTTP thread reads.
public static class NativeHealthSnapshot
{
    private static readonly object Gate = new();
    private static string? _cameraStatus;
    private static string? _cameraName;
    private static string? _cameraSource;
    private static DateTimeOffset? _cameraProofAtUtc;
    private static bool? _rendererReady;
    private static bool? _dbHealthy;
    private static string? _dbError;

    /// Frame age must be negative-cheat-resistant: a fixed old or clock-skewed
    /// timestamp cannot become ready. It is a freshness proof, not a live wire heartbeat.
    public static readonly TimeSpan CameraFrameMaxAge = TimeSpan.FromSeconds(10);

    /// A completed still capture remains a valid readiness proof after the user
    /// leaves the rear/placeholder screen and a successful transfer tears down
    /// the Live View wire.
    public static readonly TimeSpan CameraProofLease = TimeSpan.FromSeconds(45);

    public static bool ReportCameraFrame(
        bool streaming, TimeSpan? frameAge, string? name, string? source, DateTimeOffset nowUtc)
    {
        lock (Gate)
        {
            // Name and source are updated on every report, even when readiness is not.
            _cameraName = name;
            _cameraSource = source;
            // A null age, a negative age from clock skew, or an age over 10 s never marks the
            // camera ready.
            if (streaming && frameAge != null &&
                frameAge.Value >= TimeSpan.Zero && frameAge.Value <= CameraFrameMaxAge)
            {
                _cameraStatus = "ready";
                // The proof is dated when the frame was taken, not when it was reported. With now
                // at 12:00:10 and an age of 4 s, 12:00:06 is stored, so the 45 s lease runs from
                // the frame.
                _cameraProofAtUtc = nowUtc - frameAge.Value;
                return true;
            }

            // A failed frame report never downgrades an earlier "ready". Camera() instead reports
            // "unknown" once the proof lease has run out.
            if (_cameraStatus != "ready")
                _cameraStatus = streaming ? "unknown" : "missing";
            return false;
        }
    }

    /// A non-fresh observation is never durable readiness and clears any prior
    /// optimistic "ready" the agent may have seen on an earlier health probe.
    public static void ReportCameraWithoutFrame(string status, string? name, string? source)
    {
        lock (Gate)
        {
            // This path can never set "ready". Only a fresh frame or a capture proof can.
            _cameraStatus = status is "ready" ? "unknown" : status;
            _cameraName = name;
            _cameraSource = source;
        }
    }

    /// Called only after successful SDK saveResult. This is intentionally not
    /// a heartbeat; it is the same durable proof that resets the 3-miss Code 27.
    public static void ReportCaptureProof(string? name, string? source, DateTimeOffset nowUtc)
    {
        lock (Gate)
        {
            _cameraStatus = "ready";
            _cameraName = name;
            _cameraSource = source;
            _cameraProofAtUtc = nowUtc;
        }
    }

    public static bool HasFreshCameraProof(DateTimeOffset nowUtc)
    {
        lock (Gate) return ProofFresh(nowUtc);
    }

    /// <summary>
    /// A proof dated in the future is not fresh, so a skewed clock cannot extend the lease.
    /// </summary>
    private static bool ProofFresh(DateTimeOffset nowUtc)
        => _cameraProofAtUtc is { } at && at <= nowUtc && nowUtc - at <= CameraProofLease;

    public static void ResetForTests()
    {
        lock (Gate)
        {
            _cameraStatus = null; _cameraName = null; _cameraSource = null;
            _cameraProofAtUtc = null; _rendererReady = null; _dbHealthy = null; _dbError = null;
        }
    }

    public static void ReportRenderer(bool ready)
    {
        lock (Gate) _rendererReady = ready;
    }

    public static void ReportDatabase(bool healthy, string? error)
    {
        lock (Gate)
        {
            _dbHealthy = healthy;
            // The error text is dropped whenever the database is reported healthy.
            _dbError = healthy ? null : error;
        }
    }

    public static Dictionary<string, object?>? Camera(DateTimeOffset nowUtc)
    {
        lock (Gate)
        {
            // This stays null until the first camera report of any kind.
            if (_cameraStatus is null) return null;
            // The stored "ready" is left as is. Only the published status falls back to "unknown"
            // after the lease expires.
            var status = _cameraStatus is "ready" && !ProofFresh(nowUtc) ? "unknown" : _cameraStatus;
            return new Dictionary<string, object?>
            {
                ["status"] = status,
                ["name"] = _cameraName,
                ["source"] = _cameraSource,
                ["proof_at"] = _cameraProofAtUtc?.ToString("O")
            };
        }
    }

    /// <summary>
    /// Each of these is null until its first report.
    /// </summary>
    public static bool? RendererReady { get { lock (Gate) return _rendererReady; } }
    public static bool? DatabaseHealthy { get { lock (Gate) return _dbHealthy; } }
    public static string? DatabaseError { get { lock (Gate) return _dbError; } }
}
