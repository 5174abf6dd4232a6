using CydaTro.Core.Sync;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// Outcome of staging or committing session media. Added counts the outbox rows a commit
/// inserted; AlreadyStaged (Duplicate) marks an idempotent repeat of work already done.
/// </summary>
public sealed record HandoffResult(bool Ok, string? Error, int Added, bool AlreadyStaged = false)
{
    public bool Duplicate => AlreadyStaged;
}

/// <summary>One staged media item named in a commit: its role/index identity, type, size and hash.</summary>
public sealed record HandoffItemRef(MediaRole Role, int? Index, string ContentType, long Bytes, string Sha256);
