/*
 * Two JSON file stores for printer state. PrinterProofStore wraps a proof in a versioned envelope.
 * It treats a missing file as empty, and any parse failure, missing proof or other version as
 * corrupt. Its Evaluate reports corruption itself only when printing is required and otherwise
 * passes the loaded proof to PrinterProofEvaluator. PendingPrinterSelectionStore guards the
 * pending selection with a lock, saves through a temporary file with read-back checking, and on
 * each load migrates a legacy plain-text name into an archive file, returning that name with the
 * result.
 */
using System.Text.Json;
using CydaTro.Core.Printing;

namespace CydaTro.Infrastructure.Storage;

/// <summary>
/// Proof is null whenever Corrupt is true; Corrupt is false for an absent file.
/// </summary>
public sealed record PrinterProofLoad(PrinterProof? Proof, bool Corrupt);

public sealed class PrinterProofStore
{
    private const int Version = 1;
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    public PrinterProofStore(string path) => _path = path;
    public PrinterProofLoad Load()
    {
        try
        {
            if (!File.Exists(_path)) return new(null, false);
            var envelope = JsonSerializer.Deserialize<Envelope>(File.ReadAllText(_path), Json);
            // An envelope with another version number is reported as corrupt, not as empty.
            return envelope is not null && envelope.Version == Version && envelope.Proof is not null ? new(envelope.Proof, false) : new(null, true);
        }
        catch { return new(null, true); }
    }
    /// <summary>
    /// Any I/O or serialization failure is reported as false rather than thrown.
    /// </summary>
    public bool Save(PrinterProof proof)
    {
        try
        {
            // A bare file name gives an empty directory, so CreateDirectory throws and Save
            // returns false.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Envelope(Version, proof), Json));
            // The overwriting move replaces an existing proof file in one step.
            File.Move(tmp, _path, true);
            return true;
        }
        catch { return false; }
    }
    public PrinterProofStatus Evaluate(
        bool printRequired, string deviceId, string queue, string profileHash, string? printerFingerprint, DateTimeOffset now)
    {
        var loaded = Load();
        // When printing is not required, a corrupt store reaches the evaluator as a null proof,
        // and the evaluator decides the status.
        if (printRequired && loaded.Corrupt)
            return new(PrinterProofState.Corrupt, "printer_proof_store_corrupt");
        return PrinterProofEvaluator.Evaluate(loaded.Proof, printRequired, deviceId, queue, profileHash, now, null, printerFingerprint);
    }
    private sealed record Envelope(int Version, PrinterProof Proof);
}

/// <summary>
/// Atomic printer-selection store. An old printer-selection.txt is read, archived once and its
/// name surfaced alongside the pending selection.
/// </summary>
public sealed class PendingPrinterSelectionStore
{
    private readonly string _dir;
    private readonly object _gate = new();

    public PendingPrinterSelectionStore(string? directory = null)
        => _dir = directory ?? AppPaths.DataDirectory;

    public string PendingPath => Path.Combine(_dir, "printer-selection.pending.json");
    public string LegacyPath => Path.Combine(_dir, "printer-selection.txt");
    public string LegacyArchivePath => Path.Combine(_dir, "printer-selection.legacy.txt");

    /// <summary>
    /// LegacyArchivedName is the trimmed legacy printer name, or null when there is none or it is
    /// blank.
    /// </summary>
    public sealed record LoadResult(PendingPrinterSelection? Pending, bool Unreadable, string? LegacyArchivedName);

    /// <summary>
    /// Returns the pending selection, or flags the pending file as unreadable when it cannot be parsed
    /// or holds no printer name. An absent file is no selection. The legacy plain-text name is returned
    /// in every case.
    /// </summary>
    public LoadResult Load()
    {
        lock (_gate)
        {
            string? legacyText = null;
            try
            {
                // On first sight the legacy file is moved to the archive. If an archive already
                // exists, the legacy file is read and then deleted, so the archive keeps its
                // earlier name but this load returns the newer text.
                if (File.Exists(LegacyPath))
                {
                    legacyText = File.ReadAllText(LegacyPath).Trim();
                    if (!File.Exists(LegacyArchivePath))
                        File.Move(LegacyPath, LegacyArchivePath);
                    else
                        File.Delete(LegacyPath);
                }
                else if (File.Exists(LegacyArchivePath))
                {
                    legacyText = File.ReadAllText(LegacyArchivePath).Trim();
                }
            }
            catch { }

            if (!File.Exists(PendingPath))
                return new LoadResult(null, false, NullIfEmpty(legacyText));

            try
            {
                var json = File.ReadAllText(PendingPath);
                var selection = JsonSerializer.Deserialize<PendingPrinterSelection>(json);
                // A blank name counts as unreadable, which matches the rule Save enforces.
                if (selection is null || string.IsNullOrWhiteSpace(selection.Name))
                    return new LoadResult(null, true, NullIfEmpty(legacyText));
                return new LoadResult(selection, false, NullIfEmpty(legacyText));
            }
            catch
            {
                return new LoadResult(null, true, NullIfEmpty(legacyText));
            }
        }
    }

    /// <summary>Atomic tmp-file + replace, with read-back verification.</summary>
    public void Save(PendingPrinterSelection selection)
    {
        // The name is checked before taking the lock, so an invalid selection never touches the
        // disk.
        if (string.IsNullOrWhiteSpace(selection.Name))
            throw new ArgumentException("printer_name_required");
        lock (_gate)
        {
            Directory.CreateDirectory(_dir);
            var tmp = PendingPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(selection));
            // File.Replace requires the destination to exist, so the first save moves the
            // temporary file instead.
            if (File.Exists(PendingPath))
                File.Replace(tmp, PendingPath, null);
            else
                File.Move(tmp, PendingPath);
            var readBack = JsonSerializer.Deserialize<PendingPrinterSelection>(File.ReadAllText(PendingPath));
            // Only Name and BaseDesiredVersion are checked on read-back; other fields are not
            // compared.
            if (readBack is null || readBack.Name != selection.Name || readBack.BaseDesiredVersion != selection.BaseDesiredVersion)
                throw new IOException("printer_selection_readback_mismatch");
        }
    }

    public void Clear()
    {
        lock (_gate)
            if (File.Exists(PendingPath)) File.Delete(PendingPath);
    }

    /// <summary>
    /// Whitespace-only text becomes null. Otherwise the already-trimmed value is returned
    /// unchanged.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
