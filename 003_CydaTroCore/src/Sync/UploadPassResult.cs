namespace CydaTro.Core.Sync;

// What one upload pass did: how many items were sent, failed or deferred,
// and whether a pass was already running.
public sealed record UploadPassResult(int Sent, int Failed, int Deferred, bool AlreadyRunning);
