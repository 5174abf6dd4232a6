using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTro.Core.Printing.Agent;

/// <summary>
/// The user-scoped print-agent pipe protocol: a length-prefixed JSON frame carrying a versioned
/// envelope — 4-byte little-endian length, then a UTF-8 JSON object. ONE shared codec for both
/// processes so the protocol cannot drift.
///
/// Pipe naming: the agent serves `CydaTro.PrintAgent.v1.&lt;hash&gt;` where `&lt;hash&gt;` is a
/// stable digest of the interactive user's SID.
/// </summary>
public static class PrintAgentProtocol
{
    /// <summary>
    /// Used both as the envelope's V and inside the pipe name, so changing it also changes the pipe
    /// both sides connect to.
    /// </summary>
    public const int Version = 1;

    /// <summary>Hard cap on one frame.</summary>
    public const int MaxFrameBytes = 256 * 1024;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Nulls are left off the wire,
    /// and an unknown member throws, which surfaces as frame_json_invalid. Both processes must
    /// therefore share the exact schema.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>Deterministic, prefix-squat-resistant pipe name for one interactive SID.</summary>
    public static string PipeName(string userSid)
    {
        if (string.IsNullOrWhiteSpace(userSid))
            throw new ArgumentException("user_sid_required", nameof(userSid));
        // Trimming and upper-casing make differently formatted copies of one SID hash alike.
        // Keeping 16 hex characters gives 64 bits of the SHA-256, lower-cased.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(userSid.Trim().ToUpperInvariant())))[..16].ToLowerInvariant();
        return $"CydaTro.PrintAgent.v{Version}.{hash}";
    }

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        // Checked before anything is written, so an oversize message never leaves a partial frame
        // on the pipe.
        if (body.Length > MaxFrameBytes) throw new PrintAgentProtocolException("frame_too_large");
        // Header and body share one buffer and go out in a single write.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Read one frame; null only on a clean EOF before the header (peer closed).</summary>
    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken ct) where T : class
    {
        var header = new byte[4];
        if (!await FillAsync(stream, header, ct).ConfigureAwait(false)) return null;
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A zero, negative or oversize length is refused before allocating. This keeps a corrupt
        // header from forcing a large buffer; an empty body is never a valid frame.
        if (length <= 0 || length > MaxFrameBytes) throw new PrintAgentProtocolException("frame_size_invalid");
        var body = new byte[length];
        if (!await FillAsync(stream, body, ct).ConfigureAwait(false))
            throw new PrintAgentProtocolException("frame_truncated");
        try
        {
            return JsonSerializer.Deserialize<T>(body, Json)
                ?? throw new PrintAgentProtocolException("frame_empty");
        }
        catch (JsonException)
        {
            throw new PrintAgentProtocolException("frame_json_invalid");
        }
    }

    private static async Task<bool> FillAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        var read = 0;
        while (read < buf.Length)
        {
            var n = await s.ReadAsync(buf.AsMemory(read), ct).ConfigureAwait(false);
            if (n == 0)
            {
                // Only an EOF before the first byte is a clean close. An EOF partway through a
                // header or body is a truncation.
                if (read == 0) return false;
                throw new PrintAgentProtocolException("frame_truncated");
            }
            read += n;
        }
        return true;
    }

    /// <summary>Wall-clock milliseconds (UTC ticks / 10 000) stamped at each pipe handoff — two
    /// send/receive instants, never a cross-branch mouth-to-print claim.</summary>
    public static double NowMs() => DateTimeOffset.UtcNow.Ticks / 10000d;
}

public sealed class PrintAgentProtocolException : Exception
{
    public PrintAgentProtocolException(string code) : base(code) => Code = code;
    public string Code { get; }
}

/// <summary>The command names both processes share.</summary>
public static class AgentCommands
{
    public const string Health = "health";
    public const string Prepare = "prepare";
    public const string Refresh = "refresh";
    public const string Submit = "submit";
    public const string JobStatus = "jobStatus";
    public const string Invalidate = "invalidate";
    public const string Shutdown = "shutdown";

    /// <summary>
    /// Matching is ordinal, so command names are case-sensitive.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Health, Prepare, Refresh, Submit, JobStatus, Invalidate, Shutdown,
    };
}
