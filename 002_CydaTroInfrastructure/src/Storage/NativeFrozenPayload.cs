/*
 * Builds a photo print payload from a frozen source image, but only after a series of checks:
 * printing is enabled, the driver name and signature still match the context, and the file on disk
 * still has the recorded length and SHA-256. The checks run in order, and the first failure throws
 * an IOException with a short code. Later steps therefore depend on earlier guards.
 */
using System.IO;
using CydaTro.Core.Printing;
using CydaTro.Core.Printing.Agent;
using CydaTro.Infrastructure.Networking;

namespace CydaTro.Infrastructure.Storage;

public sealed record NativePrintContext(
    LocalDeviceConfig Config,
    bool Active,
    bool Auto,
    string Queue,
    string DriverName,
    string DriverSignature,
    AgentPhotoSettings? Settings,
    string ProductId)
{
}

public static class NativeFrozenPrintPayload
{
    public static AgentPayload Create(
        NativePrintContext context,
        string source,
        string sha,
        long bytes,
        string driverName,
        string driverSignature)
    {
        if (!context.Active || context.Settings is null || context.Queue is null)
        {
            throw new IOException("frozen_print_disabled");
        }
        if (driverName != context.DriverName
            || driverSignature != context.DriverSignature)
        {
            throw new IOException("frozen_printer_changed");
        }
        if (!File.Exists(source))
        {
            throw new IOException("frozen_print_source_missing");
        }
        // The length and hash are both checked against this one in-memory read, so a file that
        // changed size or content is rejected.
        var copy = File.ReadAllBytes(source);
        if (copy.Length != bytes
            || PrintPayloadHash.Of(copy) != sha)
        {
            throw new IOException("frozen_print_source_changed");
        }
        // The job carries the source path and expected hash rather than the bytes. The signature
        // is taken from the context, which matches the caller's value after the earlier check.
        return new AgentPayload(
            "photo",
            new AgentPhotoJob
            {
                ImagePath = source,
                ImageSha256 = sha,
                Settings = context.Settings
            },
            (AgentTestPage?)null,
            context.DriverSignature);
    }
}
