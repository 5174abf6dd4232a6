using System.IO;
using System.Security.Cryptography;

namespace CydaTro.Core.Printing.Agent;

/// <summary>What the agent host hands to <see cref="PrintAgentServer"/>.</summary>
public sealed record PrintAgentServerOptions
{
    /// <summary>The agent build version reported by health.</summary>
    public required string Version { get; init; }
    public required PreparedPrinterFactsStore Facts { get; init; }
    /// <summary>The agent's own request ledger; its blocked reason makes the agent not ready.</summary>
    public required PrintRequestLedger Ledger { get; init; }
    /// <summary>The spooler that owns the driver in the agent process.</summary>
    public required IPrintSpooler Spooler { get; init; }
    /// <summary>Where submitted photo files may live.</summary>
    public required AgentSpoolPaths Paths { get; init; }
    /// <summary>Turns a validated submit into the payload the spooler prints.</summary>
    public required Func<AgentSubmit, object> PayloadFactory { get; init; }
    /// <summary>How long a first prepare or a refresh waits for discovery before answering.</summary>
    public TimeSpan PrepareWait { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan ResultWriteTimeout { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>Covers the started write and the client's ack together.</summary>
    public TimeSpan StartedAckTimeout { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>The current shutdown token; null refuses every shutdown.</summary>
    public Func<string?> ShutdownToken { get; init; } = () => null;
    /// <summary>Runs after an accepted shutdown has been answered.</summary>
    public Action? OnShutdown { get; init; }
    public Action<string>? Log { get; init; }
}

/// <summary>
/// The agent prints only photo files inside its spool directory, and only when the file still
/// has the SHA-256 the client declared.
/// </summary>
public sealed class AgentSpoolPaths(string spoolDirectory)
{
    /// <summary>Null when the image may be printed, else a reason code.</summary>
    public string? Check(string imagePath, string imageSha256)
    {
        string full;
        string root;
        try
        {
            full = Path.GetFullPath(imagePath);
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(spoolDirectory)) + Path.DirectorySeparatorChar;
        }
        catch (Exception)
        {
            return "image_path_not_allowed";
        }
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return "image_path_not_allowed";
        if (!File.Exists(full))
            return "image_missing";
        try
        {
            using var stream = File.OpenRead(full);
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            return string.Equals(actual, imageSha256, StringComparison.OrdinalIgnoreCase) ? null : "image_hash_mismatch";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "image_unreadable";
        }
    }
}
