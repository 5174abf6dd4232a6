using System.Security.Cryptography;
using System.Text.Json;
using CydaTro.Core.Sessions;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// A motion or video-message capture of one session round, written before the countdown and again
/// as it progresses (State "planned" → "recorded" → "encoded", or "interrupted").
/// </summary>
public sealed record MotionCapturePlan
{
    public required string SessionId { get; init; }
    public required string Mode { get; init; }
    public int Round { get; init; }
    public string ConfigFingerprint { get; init; } = "";
    public string? DesiredVersion { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public string State { get; init; } = "planned";
    public string? FilePath { get; init; }
    public long FileBytes { get; init; }
    public string? FileSha256 { get; init; }
    public double? CapturedFps { get; init; }
    public List<long> FrameTimestampsMs { get; init; } = [];
}

/// <summary>What a restarted session may do with the stored plan of its round.</summary>
public enum MotionResume
{
    /// <summary>Nothing reusable: no plan, another round or config, never finished, or a changed file.</summary>
    Refuse,
    /// <summary>A finished video message (encoded, file intact) stays the session's result.</summary>
    Adopt,
    /// <summary>The recorded video is intact; its still can be rebuilt from the file.</summary>
    ReuseEncoded,
    /// <summary>The encoded animation is intact; the round's still serves as its placeholder.</summary>
    ReuseDecodedPlaceholder,
    /// <summary>The media was recorded but the still for it failed; the round must be retried.</summary>
    RetryAfterStillFailure,
}

/// <summary>One JSON file per session in a directory, replaced atomically on every save.</summary>
public sealed class MotionCapturePlanStore(string directory)
{
    private readonly object _gate = new();

    private string PathFor(string sessionId)
        => Path.Combine(directory, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sessionId)))[..32] + ".json");

    public void Save(MotionCapturePlan plan)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(directory);
            var path = PathFor(plan.SessionId);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(plan));
            File.Move(tmp, path, overwrite: true);
        }
    }

    /// <summary>The session's plan; null when there is none or it cannot be read.</summary>
    public MotionCapturePlan? Load(string sessionId)
    {
        lock (_gate)
        {
            var path = PathFor(sessionId);
            if (!File.Exists(path)) return null;
            try
            {
                var plan = JsonSerializer.Deserialize<MotionCapturePlan>(File.ReadAllText(path));
                return plan?.SessionId == sessionId ? plan : null;
            }
            catch (JsonException) { return null; }
        }
    }

    /// <summary>Removes the session's plan once its media is committed; a missing plan is fine.</summary>
    public void Delete(string sessionId)
    {
        lock (_gate)
        {
            var path = PathFor(sessionId);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// Only a plan of this round and config whose file still has its recorded size and hash is
    /// reused; a plan that never got past "planned" is refused, so nothing is taken as recorded
    /// that was not.
    /// </summary>
    public static MotionResume Decide(MotionCapturePlan? plan, int round, string configFingerprint)
    {
        if (plan is null || plan.Round != round || plan.ConfigFingerprint != configFingerprint)
            return MotionResume.Refuse;
        if (plan.State is not ("recorded" or "encoded") || !FileIntact(plan))
            return MotionResume.Refuse;
        var video = plan.Mode == TestimonialPolicy.Mode;
        return plan.State == "encoded"
            ? video ? MotionResume.Adopt : MotionResume.ReuseDecodedPlaceholder
            : video ? MotionResume.ReuseEncoded : MotionResume.RetryAfterStillFailure;
    }

    private static bool FileIntact(MotionCapturePlan plan)
        => plan.FilePath is { } path && File.Exists(path)
           && new FileInfo(path).Length == plan.FileBytes
           && string.Equals(Sha256(path), plan.FileSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>Lower-case hex SHA-256 of the file.</summary>
    public static string Sha256(string path) => EventMediaArchive.HashFile(path);
}
