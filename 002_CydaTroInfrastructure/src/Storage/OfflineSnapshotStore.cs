/*
 * Installs offline snapshots under one root and picks which one to use at startup. Each manifest
 * file is streamed into a fresh staging folder and checked for size and hash. The whole folder is
 * then moved into versions/ under a name made of the version and the content id. Only after that
 * move are the pointer files current.json and previous.json replaced, each through a temp file and
 * a rename. Readers try current, then previous, then the newest complete versions folder, and
 * check the name, the stored manifest and the file hashes each time. A semaphore runs installs one
 * at a time, and leases plus both pointers decide what Prune keeps.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using CydaTro.Core.Offline;

namespace CydaTro.Infrastructure.Storage;

/// <summary>Atomic snapshot: versioned dirs + current.json/previous.json; never overwrite live content.</summary>
public sealed class OfflineSnapshotStore
{
    /// <summary>
    /// Resolved to an absolute path once, so later changes to the working directory do not move the
    /// store.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Only StageAndActivateAsync takes this gate; the read paths run without it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = false };
    /// <summary>
    /// A version of 1 to 64 characters (letters, digits, '_' or '-', starting with a letter or
    /// digit), then '~', then 16 lowercase hex characters, then an optional -r plus 8 hex retag.
    /// For example "v2~0123456789abcdef-r0a1b2c3d" matches, but a version containing '.' or a path
    /// separator never does.
    /// </summary>
    private static readonly Regex DirName = new("^[A-Za-z0-9][A-Za-z0-9_-]{0,63}~[0-9a-f]{16}(-r[0-9a-f]{8})?$", RegexOptions.CultureInvariant);
    // Lease-based GC protection. A leased version directory is never pruned.
    private readonly object _leaseLock = new();
    /// <summary>
    /// Lease count per directory name (last path segment, not full path), guarded by _leaseLock; an
    /// entry exists only while its count is above zero.
    /// </summary>
    private readonly Dictionary<string, int> _leases = new(StringComparer.Ordinal);
    // Crash-injection seam. The producer awaits this at each phase. Null in production.
    public Func<string, Task>? FaultHook { get; set; }
    public OfflineSnapshotStore(string root) => _root = Path.GetFullPath(root);

    private string VersionsDir => Path.Combine(_root, "versions");
    private string StagingDir => Path.Combine(_root, "staging");
    private string CurrentPointer => Path.Combine(_root, "current.json");
    private string PreviousPointer => Path.Combine(_root, "previous.json");

    /// <summary>
    /// With no hook this is a completed task; a hook that throws surfaces from
    /// StageAndActivateAsync like any other exception, usually as Failed.
    /// </summary>
    private Task Fault(string phase) => FaultHook?.Invoke(phase) ?? Task.CompletedTask;

    // Safely locate a pointer-cycle version dir.
    private string? SafeVersionDir(string name)
    {
        // The regex leaves no room for separators or "..", so a pointer's Dir value cannot leave
        // versions/ before any path is built.
        if (name is null || !DirName.IsMatch(name)) return null;
        var resolved = Path.GetFullPath(Path.Combine(VersionsDir, name));
        var root = Path.GetFullPath(VersionsDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Besides the prefix check, the parent folder must be versions/ itself, so only direct
        // children are accepted.
        if (!resolved.StartsWith(root, StringComparison.Ordinal) ||
            Path.GetDirectoryName(resolved) != root.TrimEnd(Path.DirectorySeparatorChar))
            return null;
        return resolved;
    }
    /// <summary>Directory name self-describes version AND content. Two manifests with the same
    /// version but different files/hashes can never share a directory or a pointer content claim.</summary>
    private static string BaseName(OfflineManifest m, string contentId) => m.Version + "~" + contentId[..16];

    private sealed class LeaseHandle : IDisposable
    {
        private readonly OfflineSnapshotStore store; private readonly string name; private int _done;
        public LeaseHandle(OfflineSnapshotStore s, string n) { store = s; name = n; }
        public void Dispose()
        {
            // Interlocked.Exchange makes a second Dispose a no-op, so one handle cannot release
            // another holder's count.
            if (Interlocked.Exchange(ref _done, 1) == 1) return;
            // Decrements the count, and removes the entry at the last release so Prune stops
            // pinning that directory.
            lock (store._leaseLock) { if (store._leases.TryGetValue(name, out var c) && c > 1) store._leases[name] = c - 1; else store._leases.Remove(name); }
        }
    }

    /// <summary>Lease-based GC protection. A snapshot directory is
    /// held for the duration of a concrete file use; prune skips it while it is leased.</summary>
    public IDisposable Lease(string directory)
    {
        // Trailing separators are trimmed so "x/v~…/" and "x/v~…" share one lease key, matching
        // the name Prune compares against.
        var name = Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar));
        // A missing entry counts as 0, so the first lease stores 1.
        lock (_leaseLock) _leases[name] = _leases.GetValueOrDefault(name) + 1;
        return new LeaseHandle(this, name);
    }

    /// <summary>
    /// Returns Invalid, AlreadyCurrent, Corrupt, Activated, DiskFull or Failed; only cancellation
    /// escapes as an exception.
    /// </summary>
    public async Task<SnapshotStageResult> StageAndActivateAsync(OfflineManifest manifest,
        Func<OfflineFile, CancellationToken, Task<Stream>> fetch, CancellationToken ct = default, Action<int>? reportVerified = null)
    {
        // Serialize the mutating snapshot sequence so two stage calls don't race each other.
        var invalid = OfflineManifestRules.Validate(manifest);
        // Validation runs before the gate, so a bad manifest never waits behind another install.
        if (invalid != null) return new SnapshotStageResult(SnapshotStageOutcome.Invalid, invalid, manifest.Version);
        var contentId = OfflineManifestRules.ContentId(manifest);
        var baseName = BaseName(manifest, contentId);
        // A cancelled wait throws before the try, so the finally block never releases a gate this
        // call did not take.
        await _gate.WaitAsync(ct);
        string? staging = null;
        // Disk-full IOExceptions become DiskFull, cancellation is rethrown, and any other
        // exception becomes Failed with its type name; the finally block removes unmoved staging
        // and releases the gate.
        try
        {
            var current = await LoadCurrentAsync(ct);
            // Same content id and every file still hashing correctly means nothing changes: no
            // pointer write and no prune.
            if (current is not null && current.ContentId == contentId
                && await VerifyAsync(current.Manifest, current.Directory, ct) is null)
            {
                // In this case progress is reported once, with the full file count.
                reportVerified?.Invoke(manifest.Files.Count);
                return new SnapshotStageResult(SnapshotStageOutcome.AlreadyCurrent, null, manifest.Version);
            }
            Directory.CreateDirectory(StagingDir);
            Directory.CreateDirectory(VersionsDir);
            // An existing directory with the same name is reused only if its stored manifest
            // yields this content id and every file verifies.
            var existing = SafeVersionDir(baseName);
            string target;
            if (existing is not null && Directory.Exists(existing)
                && await VerifyStoredAsync(existing, contentId, ct) is null)
            {
                target = existing;                                  // byte-identical copy already present
                reportVerified?.Invoke(manifest.Files.Count);
            }
            else
            {
                // A random folder name keeps this attempt apart from leftovers of crashed
                // attempts.
                staging = Path.Combine(StagingDir, Guid.NewGuid().ToString("n"));
                Directory.CreateDirectory(staging);
                var verified = 0;
                foreach (var f in manifest.Files)
                {
                    var err = await DownloadAsync(staging, f, fetch, ct);
                    // Returning here leaves staging set, so the finally block deletes the partial
                    // download.
                    if (err != null) return new SnapshotStageResult(SnapshotStageOutcome.Corrupt, err, manifest.Version);
                    reportVerified?.Invoke(++verified);
                }
                // The manifest is written after every file has checked out; a folder without it is
                // rejected by ReadStoredManifestAsync and by recovery.
                await File.WriteAllTextAsync(Path.Combine(staging, "_torrinia-manifest.json"), JsonSerializer.Serialize(manifest, Json), ct);
                await Fault("after_files");                          // before target selection
                // If a folder with the base name exists but failed verification, the new copy goes
                // under a retagged name (base plus -r and 8 hex), leaving that folder as it is.
                target = Directory.Exists(existing!)
                    ? SafeVersionDir(baseName + "-r" + Guid.NewGuid().ToString("n")[..8])!   // retagged version → unique dir; no blind overwrite
                    : existing!;
                Directory.Move(staging, target);
                // Cleared so the finally block does not delete the folder that now lives in
                // versions/.
                staging = null;
                await Fault("after_move");                           // before pointer publication
            }
            // Pointers change only after the move; a crash before this leaves the old current in
            // place and the new folder unreferenced, so a later Prune can delete it.
            await SwitchPointersAsync(Path.GetFileName(target), contentId, manifest.Version, current, ct);
            // Prune runs while the gate is still held, after the new pointers are on disk.
            Prune();
            return new SnapshotStageResult(SnapshotStageOutcome.Activated, null, manifest.Version);
        }
        catch (IOException ex) when (IsDiskFull(ex))
        { return new SnapshotStageResult(SnapshotStageOutcome.DiskFull, "disk_full", manifest.Version); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        { return new SnapshotStageResult(SnapshotStageOutcome.Failed, ex.GetType().Name, manifest.Version); }
        finally
        {
            if (staging != null) TryDelete(staging);
            _gate.Release();
        }
    }

    // Returns error string or null (stream lifetime scoped here).
    private static async Task<string?> DownloadAsync(string staging, OfflineFile f,
        Func<OfflineFile, CancellationToken, Task<Stream>> fetch, CancellationToken ct)
    {
        // SafeCombine throws InvalidDataException for an unsafe manifest path, which the caller
        // reports as Failed.
        var target = SafeCombine(staging, f.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await using Stream src = await fetch(f, ct);
        // FileMode.CreateNew: a fresh exclusive file; flushed to disk before the size/hash checks.
        await using var dst = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long written = 0;
        int n;
        while ((n = await src.ReadAsync(buffer, ct)) > 0)
        {
            written += n;
            // Stops as soon as the running total passes the declared size. With Size 100 and two
            // 80-byte reads, the second read gives 160 and returns before those bytes are written.
            if (written > f.Size) return $"size_exceeded:{f.Path}";
            sha.AppendData(buffer, 0, n);
            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
        }
        await dst.FlushAsync(ct);
        // FlushAsync hands the buffered bytes to the OS; Flush(true) then forces them to the
        // storage device before the result is trusted.
        dst.Flush(flushToDisk: true);
        // A short stream is caught here, after the loop, since the loop only catches overruns.
        if (written != f.Size) return $"size_mismatch:{f.Path}";
        if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
            return $"hash_mismatch:{f.Path}";
        return null;
    }

    // Previous is only rewritten when the content id actually changes.
    private async Task SwitchPointersAsync(string dir, string contentId, string version, LoadedSnapshot? old, CancellationToken ct)
    {
        // Reinstalling the same content leaves previous.json alone, so it keeps naming the older
        // content and not a copy of current.
        if (old != null && old.ContentId != contentId)
        {
            // Previous is written before current, so a crash between them leaves current on the
            // old folder and previous naming that same folder; both stay loadable.
            await WritePointerAtomicAsync(PreviousPointer,
                new Pointer(Path.GetFileName(old.Directory), old.ContentId, old.Manifest.Version, DateTimeOffset.UtcNow.ToString("O")), ct);
            await Fault("after_previous");                            // after previous publish
        }
        await WritePointerAtomicAsync(CurrentPointer,
            new Pointer(dir, contentId, version, DateTimeOffset.UtcNow.ToString("O")), ct);
        await Fault("after_current");                                // after current publish
    }

    // Temp+atomic-rename pointer write.
    private async Task WritePointerAtomicAsync(string path, Pointer p, CancellationToken ct)
    {
        // The temp file sits next to the target, so the rename stays inside one folder.
        var tmp = path + ".tmp";
        await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(fs, p, Json, ct);
            await fs.FlushAsync(ct);
            fs.Flush(flushToDisk: true);
        }
        await Fault("pointer_tmp_written");
        // The overwrite rename swaps the pointer in one step, so readers see the whole old file or
        // the whole new one.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Checks pointer and manifest identity only, not file hashes; use ResolveStartableAsync for a
    /// fully verified choice.
    /// </summary>
    public async Task<LoadedSnapshot?> LoadCurrentAsync(CancellationToken ct = default)
    {
        // Current-first read that may fall back to previous.
        foreach (var (ptr, source) in new[] { (CurrentPointer, "current"), (PreviousPointer, "previous") })
        {
            try
            {
                // Parse errors, IO errors and identity mismatches in current all lead to trying
                // previous; cancellation is rethrown only when this token asked for it.
                var loaded = await LoadPointerAsync(ptr, source, ct);   // current fallback to previous
                if (loaded != null) return loaded;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { /* falls through to previous */ }
        }
        return null;
    }

    private async Task<LoadedSnapshot?> LoadPointerAsync(string path, string source, CancellationToken ct)
    {
        if (!File.Exists(path)) return null;
        var pointer = JsonSerializer.Deserialize<Pointer>(await File.ReadAllTextAsync(path, ct), Json);
        if (pointer == null) return null;
        // The content id must be exactly 64 hex characters before any slice or compare uses it.
        if (pointer.ContentId is not { } cid || cid.Length != 64 || !cid.All(Uri.IsHexDigit))
            return null;
        var dir = SafeVersionDir(pointer.Dir);
        if (dir == null) return null;
        // The folder name must carry "~" plus the first 16 characters of the pointer's content id.
        if (!pointer.Dir.Contains("~" + cid[..16], StringComparison.Ordinal)) return null;
        var manifest = await ReadStoredManifestAsync(dir, ct);
        // The stored manifest must give the pointer's version and, when recomputed, its content
        // id, so a pointer cannot claim content the folder does not hold.
        if (manifest == null || manifest.Version != pointer.Version
            || OfflineManifestRules.ContentId(manifest) != cid) return null;   // manifest identity = directory identity
        // The folder name must also begin with that version and '~'.
        if (!pointer.Dir.StartsWith(manifest.Version + "~", StringComparison.Ordinal)) return null;
        return new LoadedSnapshot(manifest, dir, cid, source);
    }

    private static async Task<OfflineManifest?> ReadStoredManifestAsync(string dir, CancellationToken ct)
    {
        var p = Path.Combine(dir, "_torrinia-manifest.json");
        if (!File.Exists(p)) return null;
        var m = JsonSerializer.Deserialize<OfflineManifest>(await File.ReadAllTextAsync(p, ct), Json);
        // A stored manifest that fails the same rules as an incoming one is treated as absent.
        return m != null && OfflineManifestRules.Validate(m) == null ? m : null;
    }

    private static async Task<string?> VerifyStoredAsync(string dir, string contentId, CancellationToken ct)
    {
        try
        {
            // Reject a same-version different-content directory (manifest content id is the truth).
            var m = await ReadStoredManifestAsync(dir, ct);
            // A folder can share the base name yet hold other content; its own manifest decides.
            if (m is null || OfflineManifestRules.ContentId(m) != contentId) return "manifest_mismatch";
            return await VerifyAsync(m, dir, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        { return "unreadable"; }
    }

    /// <summary>Manifest of the active (current-or-fallback-valid) snapshot, or null.</summary>
    public async Task<OfflineManifest?> LoadCurrentManifestAsync(CancellationToken ct = default)
        => (await LoadCurrentAsync(ct))?.Manifest;

    /// <summary>
    /// Resolve the snapshot to configure NOW: current first, then previous on any failure (hash/config
    /// mismatch, unreadable, missing file), then the newest complete stored version. Returns null only if
    /// nothing is usable (cannot start).
    /// </summary>
    public async Task<(LoadedSnapshot? Snapshot, string? Reason)> ResolveStartableAsync(
        CancellationToken ct = default, string? expectedFingerprint = null)
    {
        // Keeps the last failure seen. If current fails with hash_mismatch and previous.json is
        // missing, the result reason is that hash_mismatch.
        string reason = "no_snapshot";
        foreach (var (ptr, source) in new[] { (CurrentPointer, "current"), (PreviousPointer, "previous") })
        {
            try
            {
                var snapshot = await LoadPointerAsync(ptr, source, ct);
                if (snapshot is null) continue;
                // With a fingerprint given, a snapshot built for another config is skipped, not
                // verified.
                if (expectedFingerprint is not null && snapshot.Manifest.ConfigFingerprint != expectedFingerprint)
                {
                    reason = "config_fingerprint_mismatch";
                    continue;
                }
                var bad = await VerifyAsync(snapshot.Manifest, snapshot.Directory, ct);
                if (bad is null) return (snapshot, null);
                reason = bad;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { reason = "unreadable:" + ex.GetType().Name; }
        }
        // Last-resort scan for a complete stored artifact.
        var fallback = await RecoverFromVersionsAsync(ct, expectedFingerprint);
        if (fallback is not null) return (fallback, null);
        return (null, reason);
    }

    /// <summary>Complete stored snapshot with newest activation time (pointer missing or both pointers unusable).</summary>
    public async Task<LoadedSnapshot?> RecoverFromVersionsAsync(CancellationToken ct = default, string? expectedFingerprint = null)
    {
        if (!Directory.Exists(VersionsDir)) return null;
        // Ordered by folder last-write time, newest first, not by any time stored in the pointers.
        var candidates = Directory.GetDirectories(VersionsDir).Select(d => new DirectoryInfo(d))
            .OrderByDescending(d => d.LastWriteTimeUtc);
        foreach (var info in candidates)
        {
            try
            {
                var m = await ReadStoredManifestAsync(info.FullName, ct);
                if (m is null) continue;
                if (expectedFingerprint != null && m.ConfigFingerprint != expectedFingerprint) continue;
                // Directory identity = version + content id from its own manifest.
                var cid = OfflineManifestRules.ContentId(m);
                // The folder name must match its own manifest's version and content id prefix, so
                // a folder copied in under another name is skipped.
                if (!info.Name.StartsWith(m.Version + "~", StringComparison.Ordinal)
                    || !info.Name.Contains("~" + cid[..16], StringComparison.Ordinal)) continue;
                // Every file is fully hashed, so this scan can be slow on large stores.
                if (await VerifyAsync(m, info.FullName, ct) is not null) continue;   // complete only
                return new LoadedSnapshot(m, info.FullName, cid, "recovered");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { continue; }
        }
        return null;
    }

    public async Task<string?> VerifyCurrentAsync(CancellationToken ct = default)
    {
        // No fingerprint is passed, so any config passes this check.
        var (snapshot, reason) = await ResolveStartableAsync(ct);
        if (snapshot is null) return reason;
        // Null only when the verified snapshot came from current.json; previous or recovered
        // snapshots both report "fallback_previous".
        return snapshot.Source == "current" ? null : "fallback_previous";
    }

    public string DirectoryOf(LoadedSnapshot s) => s.Directory;

    /// <summary>
    /// Paths only; nothing here reads or writes these files.
    /// </summary>
    public string AppliedSetPath => Path.Combine(_root, "applied-set.json");
    public string OfflineReadyPath => Path.Combine(_root, "offline-ready.json");

    /// <summary>The stored file with exactly this identity (path+sha+size),
    /// for applied-set reuse across snapshot versions. Returns null if no retained snapshot has it.</summary>
    public string? FindLocalFile(OfflineFile file)
    {
        // Rejects unsafe paths early, since SafeCombine would throw on them inside the loop
        // anyway.
        if (!Directory.Exists(VersionsDir) || !OfflineManifestRules.IsSafePath(file.Path)) return null;
        // All folders in versions/ are searched, pointed-to or not.
        foreach (var dir in Directory.GetDirectories(VersionsDir))
        {
            try
            {
                var candidate = SafeCombine(dir, file.Path);
                // Size is compared first, so files of the wrong length are never hashed.
                if (!File.Exists(candidate) || new FileInfo(candidate).Length != file.Size) continue;
                using var fs = File.OpenRead(candidate);
                // The first matching folder in enumeration order wins.
                if (Convert.ToHexString(SHA256.HashData(fs)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            catch (Exception) { continue; }
        }
        return null;
    }

    /// <summary>
    /// Stops at the first missing, wrong-size or wrong-hash file, in manifest order; a manifest
    /// with no files passes.
    /// </summary>
    private static async Task<string?> VerifyAsync(OfflineManifest m, string dir, CancellationToken ct)
    {
        // Cancellable full hash-on-use — fail closed, never serve an unverified mutable file.
        foreach (var f in m.Files)
        {
            var p = SafeCombine(dir, f.Path);
            if (!File.Exists(p)) return "missing:" + f.Path;
            var fi = new FileInfo(p);
            if (fi.Length != f.Size) return "size_mismatch:" + f.Path;
            await using var fs = File.OpenRead(p);
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct));
            if (!actual.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)) return "hash_mismatch:" + f.Path;
        }
        return null;
    }

    private void Prune()
    {
        // Directories named by a pointer or held by a lease are kept; everything else in versions/ goes.
        var pinned = new HashSet<string>(StringComparer.Ordinal);
        foreach (var ptr in new[] { CurrentPointer, PreviousPointer })
        {
            try
            {
                if (!File.Exists(ptr)) continue;
                var p = JsonSerializer.Deserialize<Pointer>(File.ReadAllText(ptr), Json);
                if (p?.Dir is { } d) pinned.Add(d);
            }
            catch { return; }                         // unreadable pointer ⇒ delete nothing
        }
        // Leased names join the pinned set under the lease lock, so no lease can end partway
        // through building the set.
        lock (_leaseLock) pinned.UnionWith(_leases.Keys);   // RAII-leased dirs are never deleted
        if (!Directory.Exists(VersionsDir)) return;
        foreach (var pathDir in Directory.GetDirectories(VersionsDir))
        {
            // Only the last path segment is compared, the same form used for pointer Dir values
            // and lease keys.
            if (pinned.Contains(Path.GetFileName(pathDir))) continue;
            TryDelete(pathDir);
        }
        // Called while the gate is held, so no install by this instance has a staging folder in
        // use.
        CleanupStaging();
    }

    public void CleanupStaging()
    {
        // Leftover staging dirs from crashed installs are removed.
        if (!Directory.Exists(StagingDir)) return;
        // Each folder is deleted on its own; one that cannot be removed does not stop the rest.
        foreach (var d in Directory.GetDirectories(StagingDir)) TryDelete(d);
    }

    // Defense-in-depth containment at the file write/read boundary (no "..", no rooted paths).
    private static string SafeCombine(string root, string relative)
    {
        // The manifest rules reject the path first; the full-path prefix check below covers
        // anything those rules allow.
        if (!OfflineManifestRules.IsSafePath(relative)) throw new InvalidDataException("unsafe_path");
        // Manifest paths use '/', which is converted to the platform separator before combining.
        var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(rootFull, StringComparison.Ordinal)) throw new InvalidDataException("unsafe_path");
        return combined;
    }

    public static bool IsDiskFull(IOException ex)
    {
        const int ERROR_DISK_FULL = 0x70;   // 112
        const int ERROR_HANDLE_DISK_FULL = 39;
        // The low 16 bits of HResult hold the OS error code; the message check matches errors
        // whose text says "No space left".
        var hr = ex.HResult & 0xFFFF;
        return hr is ERROR_DISK_FULL or ERROR_HANDLE_DISK_FULL || ex.Message.Contains("No space left", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Failures are ignored, so a folder that is still locked stays until a later prune or cleanup.
    /// </summary>
    private static void TryDelete(string dir) { try { Directory.Delete(dir, recursive: true); } catch { } }

    /// <summary>
    /// Serialized with the web defaults, so property names are camelCase in current.json and
    /// previous.json.
    /// </summary>
    private sealed record Pointer(string Dir, string ContentId, string Version, string ActivatedUtc);
}
