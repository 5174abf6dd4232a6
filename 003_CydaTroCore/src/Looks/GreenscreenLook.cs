namespace CydaTro.Core.Looks;

/// <summary>
/// Immutable operator-approved facts used to form the one-finish greenscreen
/// pilot. These are plain facts, not settings objects, so evaluation stays
/// deterministic and testable.
/// </summary>
public sealed record GreenscreenLookFacts(
    bool LooksEnabled,
    bool BackgroundEnabled,
    string BackgroundMode,
    string BackgroundPick,
    string ChromaColor,
    int Tolerance,
    int Softness,
    int Despill,
    IReadOnlyList<string> BackgroundUrls);

/// <summary>
/// The pilot fails closed: it handles exactly one static wall colour, one
/// single-photo session, and one stable background reference. Everything else
/// is either ordinary Off or an explicit NotReady reason that blocks admission.
/// </summary>
public sealed record GreenscreenPilotStatus(
    GreenscreenPilotState State,
    string Reason,
    ChromaSettings? Settings = null,
    string? BackgroundUrl = null)
{
    /// <summary>
    /// Only NotReady blocks admission; Off means the pilot is simply not in use and does not block.
    /// </summary>
    public bool BlocksAdmission => this.State is GreenscreenPilotState.NotReady;

    public bool Active => this.State is GreenscreenPilotState.Ready;
}

public static class GreenscreenPilot
{
    public const int MinBackgroundPixels = 64;

    public static GreenscreenPilotStatus EvaluateConfig(
        bool installOptIn,
        GreenscreenLookFacts? looks,
        IReadOnlyList<string> captureModes)
    {
        // The install opt-in is checked first, so an install without it is always Off whatever the
        // looks contain.
        if (!installOptIn)
            return new GreenscreenPilotStatus(GreenscreenPilotState.Off, "Niet ingeschakeld bij installatie");

        if (looks is null || !looks.BackgroundEnabled)
            return new GreenscreenPilotStatus(GreenscreenPilotState.Off, "Niet ingeschakeld in Beheer");

        // With guest look choice on, the result is NotReady rather than Off, because the operator
        // did ask for a background.
        if (looks.LooksEnabled)
            return new GreenscreenPilotStatus(
                GreenscreenPilotState.NotReady,
                "Gastkeuze voor opmaak staat aan; bèta ondersteunt alleen één vaste achtergrond");

        if (looks.BackgroundMode != "chroma")
            return new GreenscreenPilotStatus(
                GreenscreenPilotState.NotReady,
                "Alleen vaste-kleur greenscreen wordt ondersteund");

        if (looks.BackgroundPick != "vast")
            return new GreenscreenPilotStatus(
                GreenscreenPilotState.NotReady,
                "Achtergrondkeuze moet 'vast' zijn");

        // The count is checked before index 0 is read, so an empty list gives NotReady instead of
        // throwing.
        if (looks.BackgroundUrls.Count != 1 || string.IsNullOrWhiteSpace(looks.BackgroundUrls[0]))
            return new GreenscreenPilotStatus(
                GreenscreenPilotState.NotReady,
                "Precies één achtergrond vereist");

        if (captureModes.Count != 1 || captureModes[0] != "photo")
            return new GreenscreenPilotStatus(
                GreenscreenPilotState.NotReady,
                "Alleen foto wordt ondersteund");

        // Any colour that fails to parse is NotReady; no fallback key colour is ever used.
        if (!ChromaSettings.TryParseHex(looks.ChromaColor, out byte r, out byte g, out byte b))
            return new GreenscreenPilotStatus(GreenscreenPilotState.NotReady, "Sleutelkleur ongeldig");

        // Out-of-range values are clamped, not refused. Tolerance has a floor of 1, so 0 becomes 1
        // and 250 becomes 100; softness and despill may be 0.
        var settings = new ChromaSettings(
            r,
            g,
            b,
            Math.Clamp(looks.Tolerance, 1, 100),
            Math.Clamp(looks.Softness, 0, 100),
            Math.Clamp(looks.Despill, 0, 100));
        return new GreenscreenPilotStatus(
            GreenscreenPilotState.Ready,
            "Configuratie gereed",
            settings,
            looks.BackgroundUrls[0]);
    }

    /// <summary>
    /// Gives a bound background a final Ready/NotReady decision once it has
    /// been prepared locally. Missing, unreadable or undersized media is never
    /// a best-effort run.
    /// </summary>
    public static GreenscreenPilotStatus WithBackground(
        GreenscreenPilotStatus config,
        string? localPath,
        int? decodedWidth,
        int? decodedHeight)
    {
        // A status that is not Ready is returned unchanged, so Off stays Off and an earlier
        // NotReady reason is kept.
        if (!config.Active)
            return config;
        if (localPath is null)
            return config with
            {
                State = GreenscreenPilotState.NotReady,
                Reason = "Achtergrond niet lokaal voorbereid of niet aan deze booth gebonden",
            };
        if (decodedWidth is not { } width || decodedHeight is not { } height)
            return config with
            {
                State = GreenscreenPilotState.NotReady,
                Reason = "Achtergrond onleesbaar",
            };
        // The minimum applies to each side separately: 64x1000 passes, 63x1000 fails.
        if (width < MinBackgroundPixels || height < MinBackgroundPixels)
            return config with
            {
                State = GreenscreenPilotState.NotReady,
                Reason = "Achtergrond te klein",
            };
        // Only the reason changes; the Ready state, settings and background URL are kept from the
        // config result.
        return config with { Reason = $"Gereed: achtergrond {width}x{height} lokaal geverifieerd" };
    }
}
