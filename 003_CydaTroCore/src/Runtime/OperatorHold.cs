using System;
using System.IO;
using System.Text.Json;

namespace CydaTro.Core.Runtime;

/// <summary>
/// The machine-wide stop/resume marker (<c>operator-hold.json</c>). The desktop
/// pause owner writes <c>desktop_pause</c>; a tray-held desktop restart writes
/// <c>stopped</c>. A desktop pause self-clears when its managed app exits — the
/// stores below stay the primitives either way. Shared by the Cockpit desktop
/// stop/start and the validation front door so operator stop/resume works
/// without the whole-app Kill switch.
/// </summary>
public sealed record OperatorHold(string Kind, DateTimeOffset At, string Reason);

public static class OperatorHoldStore
{
    /// <summary>
    /// Writes a sibling .tmp file and moves it over the target, so readers see the old or the new
    /// complete marker, never partial JSON.
    /// </summary>
    public static void Write(string path, OperatorHold hold)
    {
        string? dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(
            new { kind = hold.Kind, at = hold.At.ToString("O"), reason = hold.Reason }));
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// Reads the marker. Missing file → null. A present but UNREADABLE/UNKNOWN marker FAILS
    /// CLOSED (a recovery authority must never read damage as "clear to recover"): it is
    /// reported as an indefinite operator hold. Deleting <c>operator-hold.json</c> is the
    /// only automatic clear — and the Promotion Gate (<c>Promote-AppUpdate.ps1</c>) refuses
    /// to promote while this marker exists at all.
    /// </summary>
    public static OperatorHold? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement root = doc.RootElement;
            string? kind = root.TryGetProperty("kind", out JsonElement k) ? k.GetString() : null;
            // A missing kind, or any value other than these two, fails closed as an indefinite
            // stop.
            if (kind is not ("stopped" or "desktop_pause"))
                return new OperatorHold("stopped", DateTimeOffset.MinValue, "unreadable_marker");
            // A missing or unparsable "at" becomes MinValue, but the hold itself still stands.
            DateTimeOffset at = root.TryGetProperty("at", out JsonElement a)
                && DateTimeOffset.TryParse(a.GetString(), out DateTimeOffset parsed)
                ? parsed : DateTimeOffset.MinValue;
            return new OperatorHold(kind, at,
                root.TryGetProperty("reason", out JsonElement r) ? r.GetString() ?? "" : "");
        }
        catch
        {
            // Parse errors, I/O errors and a non-string kind all end here and are reported as
            // held.
            return new OperatorHold("stopped", DateTimeOffset.MinValue, "unreadable_marker");
        }
    }

    /// <summary>
    /// Idempotent clear. This is the ONLY automatic way an operator stop is removed — and it
    /// is removed only by the process that took it (desktop resume by the desktop owner,
    /// stopped-app resume by the tray). Never delete <c>operator-hold.json</c> from another
    /// module while either owner may still hold, or the desktop app restarts with no resume.
    /// </summary>
    public static void Clear(string path)
    {
        // Errors are swallowed, so a marker that cannot be deleted stays in place and keeps
        // reading as a hold.
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }
}
