/*
 * Two immutable records: one holds a staging outcome with optional reason and version, the other a
 * loaded manifest with its location and origin.
 */
using System.Security.Cryptography;
using CydaTro.Core.Offline;
using Microsoft.Data.Sqlite;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// Version defaults to null, so callers reporting an outcome can leave it out.
/// </summary>
public sealed record SnapshotStageResult(SnapshotStageOutcome Outcome, string? Reason, string? Version = null);

public sealed record LoadedSnapshot(
    OfflineManifest Manifest,
    string Directory,
    string ContentId,
    string Source);
