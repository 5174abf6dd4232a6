/*
 * Turns optional, read-only measurements of a booth into a fixed checklist of eight lines: two
 * services, the local bridge, the print spooler, the chosen printer queue, the configuration
 * version, the runtime version and the camera frame. Evaluate calls one small helper per check,
 * and each helper decides Pass, Fail or Unknown on its own input only. Format then renders the
 * list as plain text, one line per check. Nothing is stored between calls.
 */
namespace CydaTro.Core.Runtime;

// Deze pure checker vertaalt read-only gemeten bewijs naar een checklist die
// een niet-technische serviceman letterlijk kan volgen.
public sealed record SmokeLine(string Check, SmokeResult Result, string Detail);

// Alle velden optioneel: ontbrekend bewijs wordt ONBEKEND, nooit PASS.
public sealed record SmokeInputs
{
    public string? BridgeServiceStatus { get; init; }
    public string? WatchdogServiceStatus { get; init; }
    public bool? BridgeListening { get; init; }
    public string? SpoolerStatus { get; init; }
    public string? SelectedQueue { get; init; }
    public bool? SelectedQueueInstalled { get; init; }
    public bool? SelectedQueueOffline { get; init; }
    public string? DesiredVersion { get; init; }
    public string? AppliedVersion { get; init; }
    public string? RuntimeVersion { get; init; }
    public bool? CameraFrameFresh { get; init; }
}

public static class ServiceSmokeCheck
{
    // Minimale runtimeversie; een oudere versie → FAIL, niet ONBEKEND.
    public static readonly Version MinimumRuntime = new(1, 0, 0);

    /// <summary>
    /// The lines always come in the same order and number, whatever the inputs. Missing values
    /// mostly become Unknown; a blank SelectedQueue or a missing AppliedVersion gives Fail instead.
    /// </summary>
    public static IReadOnlyList<SmokeLine> Evaluate(SmokeInputs i)
    {
        var lines = new List<SmokeLine>
        {
            Service("Bridge-service", i.BridgeServiceStatus),
            Service("Watchdog-service", i.WatchdogServiceStatus),
            i.BridgeListening is { } bl
                ? bl
                    ? new SmokeLine("Lokale brug", SmokeResult.Pass, "Luistert op 127.0.0.1.")
                    : new SmokeLine("Lokale brug", SmokeResult.Fail,
                        "Niet bereikbaar; camera/print/betaalinvoer werken niet.")
                : new SmokeLine("Lokale brug", SmokeResult.Unknown, "Niet gemeten."),
            Spooler(i.SpoolerStatus),
            Queue(i),
            Versions(i.DesiredVersion, i.AppliedVersion),
            Runtime(i.RuntimeVersion),
            i.CameraFrameFresh is { } cam
                ? cam
                    ? new SmokeLine("Camerabeeld", SmokeResult.Pass, "Vers beeld (≤10 s).")
                    : new SmokeLine("Camerabeeld", SmokeResult.Fail, "Geen vers camerabeeld.")
                : new SmokeLine("Camerabeeld", SmokeResult.Unknown, "Geen beeldbewijs gemeld."),
        };
        return lines;
    }

    /// <summary>
    /// Each line reads as label, two spaces, then "Check: Detail", for example "PASS  Printspooler:
    /// Draait.". Lines are joined by Environment.NewLine, with no trailing newline.
    /// </summary>
    public static string Format(IEnumerable<SmokeLine> lines)
        => string.Join(Environment.NewLine,
            lines.Select(l => $"{l.Result switch
            {
                SmokeResult.Pass => "PASS",
                SmokeResult.Fail => "FAIL",
                _ => "ONBEKEND",
            }}  {l.Check}: {l.Detail}"));

    /// <summary>
    /// The status is lowercased before matching, so "Running" passes. Any other non-empty value
    /// fails and is echoed in lowercase, so "Stopped" shows as "Status stopped".
    /// </summary>
    private static SmokeLine Service(string name, string? status) => (status?.ToLowerInvariant()) switch
    {
        "running" => new SmokeLine(name, SmokeResult.Pass, "Draait."),
        "notinstalled" => new SmokeLine(name, SmokeResult.Fail,
            "Niet geïnstalleerd; installeer CydaTro opnieuw (versie ≥ 1.0.0)."),
        null or "" => new SmokeLine(name, SmokeResult.Unknown, "Status niet leesbaar."),
        var s => new SmokeLine(name, SmokeResult.Fail,
            $"Status {s}; Windows herstart de service automatisch volgens het herstelbeleid."),
    };

    /// <summary>
    /// Unlike Service, "unknown" and "unsupported" give Unknown rather than Fail. Any other value,
    /// such as "Paused", fails.
    /// </summary>
    private static SmokeLine Spooler(string? status) => (status?.ToLowerInvariant()) switch
    {
        "running" => new SmokeLine("Printspooler", SmokeResult.Pass, "Draait."),
        null or "" or "unknown" or "unsupported" => new SmokeLine("Printspooler", SmokeResult.Unknown,
            "Status niet leesbaar."),
        var s => new SmokeLine("Printspooler", SmokeResult.Fail, $"Status {s}; afdrukken is niet mogelijk."),
    };

    private static SmokeLine Queue(SmokeInputs i)
    {
        // A null, empty or whitespace-only name fails before the installed and offline flags are
        // looked at.
        if (string.IsNullOrWhiteSpace(i.SelectedQueue))
            return new SmokeLine("Gekozen printer", SmokeResult.Fail,
                "Geen printer gekozen in Booth → Camera & printer.");
        if (i.SelectedQueueInstalled is null)
            return new SmokeLine("Gekozen printer", SmokeResult.Unknown,
                $"'{i.SelectedQueue}' niet gecontroleerd.");
        if (i.SelectedQueueInstalled == false)
            return new SmokeLine("Gekozen printer", SmokeResult.Fail,
                $"'{i.SelectedQueue}' staat niet in Windows.");
        // Only an explicit true fails here; an unmeasured offline flag (null) falls through to
        // Pass.
        if (i.SelectedQueueOffline == true)
            return new SmokeLine("Gekozen printer", SmokeResult.Fail, $"'{i.SelectedQueue}' staat offline.");
        // Pass only means the queue is installed and not reported offline, as the detail text
        // says.
        return new SmokeLine("Gekozen printer", SmokeResult.Pass,
            $"'{i.SelectedQueue}' geïnstalleerd. Fysieke afdruk niet bewezen.");
    }

    private static SmokeLine Versions(string? desired, string? applied)
    {
        if (string.IsNullOrWhiteSpace(desired))
            return new SmokeLine("Configuratie", SmokeResult.Unknown, "Geen gewenste versie ontvangen.");
        if (string.IsNullOrWhiteSpace(applied))
            return new SmokeLine("Configuratie", SmokeResult.Fail, $"Gewenst {desired}, nog niet toegepast.");
        // The comparison is exact and ordinal, so "1.2" against "1.2.0" fails.
        if (!string.Equals(desired, applied, StringComparison.Ordinal))
            return new SmokeLine("Configuratie", SmokeResult.Fail, $"Gewenst {desired}, toegepast {applied}.");
        return new SmokeLine("Configuratie", SmokeResult.Pass, $"Gewenst = toegepast ({applied}).");
    }

    /// <summary>
    /// Only the part before the first '+' or '-' is parsed, so "1.2.3-beta+abc" yields token
    /// "1.2.3". A null version gives a null token, which fails to parse and returns Unknown.
    /// </summary>
    private static SmokeLine Runtime(string? version)
    {
        // "1.0.0+abc" / pre-releasevarianten: eerste versie-token.
        var token = version?.Split('+', '-')[0];
        // Version.TryParse needs at least two components, so "1" returns Unknown.
        if (!Version.TryParse(token, out var parsed))
            return new SmokeLine("Runtimeversie", SmokeResult.Unknown, "Onbekend.");
        // A two-part "1.0" has Build -1, so it sorts below 1.0.0 and fails.
        if (parsed < MinimumRuntime)
            return new SmokeLine("Runtimeversie", SmokeResult.Fail,
                $"{version} is te oud; minimaal {MinimumRuntime}.");
        // The detail shows the full input string, suffix included. The value is non-null here
        // because parsing succeeded.
        return new SmokeLine("Runtimeversie", SmokeResult.Pass, version!);
    }
}
