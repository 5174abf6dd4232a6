namespace CydaTro.Core.Runtime;

/// The early service glance (operator trust surface): true lines from real, cached state.
/// Backend-free; no file I/O. Each line says "unknown" rather than guessing. Pure DTO in, text out.
public static class ServiceGlance
{
    /// "Camera: Canon EOS 500D (spiegelreflex) - actief" or "Camera: geen actieve camera gevonden".
    public static string Camera(bool dslrConnected, string? dslrModel, bool webcamReady, string? webcamName)
    {
        // A connected DSLR wins even when a webcam is also ready.
        if (dslrConnected) return $"Camera: {Or(dslrModel, "spiegelreflex")} (spiegelreflex) · actief";
        if (webcamReady) return $"Camera: {Or(webcamName, "webcam")} (webcam) · actief";
        return "Camera: geen actieve camera gevonden";
    }

    /// "Offline draaien: ja, alles staat op deze booth" / the preflight reason when not ready.
    public static string Offline(bool ready, string? reason) =>
        ready ? "Offline draaien: ja, alles staat op deze booth" : $"Offline draaien: nee ({Or(reason, "nog niet voorbereid")})";

    /// "Ontwerp: <scherm>, strip <template>". null fields mean the design was not received yet.
    public static string Design(string? screenName, string? templateName) =>
        screenName is null && templateName is null
            ? "Ontwerp: nog geen ontwerp ontvangen"
            : $"Ontwerp: {Or(screenName, "geen startscherm")} · strip {Or(templateName, "geen")}";

    /// "Windows-instellingen: goed voor events (18 gecontroleerd)" / "N afwijkend (label, label)"
    /// / "onbekend (niet leesbaar)" / "nog niet gecontroleerd". Plain text.
    public static string Windows(BoothWindowsTuning.Status? s) =>
        s is null ? "Windows-instellingen: nog niet gecontroleerd" : s.State switch
        {
            "ok" => $"Windows-instellingen: goed voor events ({s.Checked} gecontroleerd)",
            "drift" => $"Windows-instellingen: {s.Drift.Count} afwijkend ({string.Join(", ", s.Drift)})",
            _ => "Windows-instellingen: onbekend (niet leesbaar)",
        };

    /// "Software: 1.1.513" or "Software: onbekende versie".
    public static string Software(string? version) => $"Software: {Or(version, "onbekende versie")}";

    /// <summary>
    /// Whitespace-only counts as missing. Values are trimmed, so " 1.1.513 " prints as "1.1.513".
    /// </summary>
    private static string Or(string? v, string fallback) => string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
}
