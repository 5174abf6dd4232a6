/*
 * Maps each guest-facing notice to a fixed message in one of four languages (nl, en, de, fr).
 * Texts is built once when the type initialises, and nothing here writes to it afterwards, so For
 * and All only read it. For picks a language table and indexes it by the notice, while All
 * flattens every table. Each language table holds the same twenty notice keys in the same order.
 * None maps to an empty string in every language, so a caller can show that value as a blank
 * message.
 */
namespace CydaTro.Core.Offline;

/// <summary>
/// Holds no mutable state, and both lookups go through the single Texts table below. Changing a
/// message means editing its entry there, and the change shows up in both For and All.
/// </summary>
public static class GuestNoticeText
{
    /// <summary>
    /// Outer keys are compared with StringComparer.Ordinal, so a language code must match exactly.
    /// "en" finds the English table, but "EN", "en-GB" or " en" miss it, and For then falls back to
    /// Dutch. A notice missing from one language is not filled in from another: For indexes the
    /// chosen table directly, so a key absent there throws KeyNotFoundException even if Dutch has
    /// it. When adding a notice, add an entry to all four tables. When adding a language, copy
    /// every key, including None with an empty string.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<GuestNotice, string>> Texts = new(StringComparer.Ordinal)
    {
        ["nl"] = new()
        {
            [GuestNotice.Starting] = "CydaTro wordt gestart…",
            [GuestNotice.LocalStarting] = "De booth wordt gestart…",
            [GuestNotice.LocalFailed] = "De booth kan op dit moment niet starten. Het servicemenu blijft bereikbaar voor de beheerder.",
            [GuestNotice.NotPrepared] = "Geen internet en deze booth is nog niet voorbereid voor offline gebruik. Het servicemenu blijft bereikbaar. Nieuwe betalingen zijn geblokkeerd.",
            [GuestNotice.NoConnection] = "Verbinding maken… De booth probeert het automatisch opnieuw.",
            [GuestNotice.Verifying] = "CydaTro wordt gestart… Koppeling controleren…",
            [GuestNotice.OnlineStalled] = "De booth kon niet volledig starten. Het servicemenu blijft bereikbaar; de booth probeert het over enkele minuten opnieuw.",
            [GuestNotice.None] = "",
            [GuestNotice.Loading] = "Laden…",
            [GuestNotice.KioskBooting] = "Het boothscherm wordt geladen…",
            [GuestNotice.LocalBooting] = "De booth wordt lokaal gestart…",
            [GuestNotice.LocalRecovery] = "De booth herstelt zich… Een ogenblik geduld.",
            [GuestNotice.NeedsRecovery] = "De booth heeft aandacht nodig. Het servicemenu blijft bereikbaar voor de beheerder.",
            [GuestNotice.OnlineRetrying] = "Verbinding verbroken. De booth maakt automatisch opnieuw verbinding…",
            [GuestNotice.Unreachable] = "De dienst is niet bereikbaar. De booth probeert het automatisch opnieuw.",
            [GuestNotice.SystemNotReady] = "De booth is nog niet gereed. Een ogenblik geduld…",
            [GuestNotice.RendererLost] = "Het scherm wordt hersteld… Een ogenblik geduld.",
            [GuestNotice.LocalRendererLost] = "Het boothscherm wordt hersteld… Een ogenblik geduld.",
            [GuestNotice.GuestUnavailable] = "De booth is tijdelijk niet beschikbaar.",
            [GuestNotice.Error] = "De booth is op dit moment niet beschikbaar. Vraag de beheerder om hulp.",
        },
        ["en"] = new()
        {
            [GuestNotice.Starting] = "CydaTro is starting…",
            [GuestNotice.LocalStarting] = "The booth is starting…",
            [GuestNotice.LocalFailed] = "The booth cannot start right now. The service menu remains available to the operator.",
            [GuestNotice.NotPrepared] = "No internet and this booth has not been prepared for offline use yet. The service menu remains available. New payments are blocked.",
            [GuestNotice.NoConnection] = "Connecting… The booth will retry automatically.",
            [GuestNotice.Verifying] = "CydaTro is starting… Checking pairing…",
            [GuestNotice.OnlineStalled] = "The booth could not finish starting. The service menu remains available; the booth will retry in a few minutes.",
            [GuestNotice.None] = "",
            [GuestNotice.Loading] = "Loading…",
            [GuestNotice.KioskBooting] = "The booth screen is loading…",
            [GuestNotice.LocalBooting] = "The booth is starting locally…",
            [GuestNotice.LocalRecovery] = "The booth is recovering… One moment please.",
            [GuestNotice.NeedsRecovery] = "The booth needs attention. The service menu remains available to the operator.",
            [GuestNotice.OnlineRetrying] = "Connection lost. The booth is reconnecting automatically…",
            [GuestNotice.Unreachable] = "The service cannot be reached. The booth will retry automatically.",
            [GuestNotice.SystemNotReady] = "The booth is not ready yet. One moment please…",
            [GuestNotice.RendererLost] = "The screen is being restored… One moment please.",
            [GuestNotice.LocalRendererLost] = "The booth screen is being restored… One moment please.",
            [GuestNotice.GuestUnavailable] = "The booth is temporarily unavailable.",
            [GuestNotice.Error] = "The booth is not available right now. Please ask the operator for help.",
        },
        ["de"] = new()
        {
            [GuestNotice.Starting] = "CydaTro wird gestartet…",
            [GuestNotice.LocalStarting] = "Die Booth wird gestartet…",
            [GuestNotice.LocalFailed] = "Die Booth kann gerade nicht starten. Das Servicemenü bleibt für den Betreiber erreichbar.",
            [GuestNotice.NotPrepared] = "Kein Internet und diese Booth ist noch nicht für den Offline-Betrieb vorbereitet. Das Servicemenü bleibt erreichbar. Neue Zahlungen sind gesperrt.",
            [GuestNotice.NoConnection] = "Verbindung wird hergestellt… Die Booth versucht es automatisch erneut.",
            [GuestNotice.Verifying] = "CydaTro wird gestartet… Kopplung wird geprüft…",
            [GuestNotice.OnlineStalled] = "Die Booth konnte nicht vollständig starten. Das Servicemenü bleibt erreichbar; die Booth versucht es in einigen Minuten erneut.",
            [GuestNotice.None] = "",
            [GuestNotice.Loading] = "Wird geladen…",
            [GuestNotice.KioskBooting] = "Der Booth-Bildschirm wird geladen…",
            [GuestNotice.LocalBooting] = "Die Booth wird lokal gestartet…",
            [GuestNotice.LocalRecovery] = "Die Booth stellt sich wieder her… Einen Moment bitte.",
            [GuestNotice.NeedsRecovery] = "Die Booth braucht Aufmerksamkeit. Das Servicemenü bleibt für den Betreiber erreichbar.",
            [GuestNotice.OnlineRetrying] = "Verbindung unterbrochen. Die Booth verbindet sich automatisch neu…",
            [GuestNotice.Unreachable] = "Der Dienst ist nicht erreichbar. Die Booth versucht es automatisch erneut.",
            [GuestNotice.SystemNotReady] = "Die Booth ist noch nicht bereit. Einen Moment bitte…",
            [GuestNotice.RendererLost] = "Der Bildschirm wird wiederhergestellt… Einen Moment bitte.",
            [GuestNotice.LocalRendererLost] = "Der Booth-Bildschirm wird wiederhergestellt… Einen Moment bitte.",
            [GuestNotice.GuestUnavailable] = "Die Booth ist vorübergehend nicht verfügbar.",
            [GuestNotice.Error] = "Die Booth ist gerade nicht verfügbar. Bitte wenden Sie sich an den Betreiber.",
        },
        ["fr"] = new()
        {
            [GuestNotice.Starting] = "Démarrage de CydaTro…",
            [GuestNotice.LocalStarting] = "Démarrage de la borne…",
            [GuestNotice.LocalFailed] = "La borne ne peut pas démarrer pour le moment. Le menu de service reste accessible à l’opérateur.",
            [GuestNotice.NotPrepared] = "Pas d’internet et cette borne n’est pas encore préparée pour le mode hors ligne. Le menu de service reste accessible. Les nouveaux paiements sont bloqués.",
            [GuestNotice.NoConnection] = "Connexion en cours… La borne réessaie automatiquement.",
            [GuestNotice.Verifying] = "Démarrage de CydaTro… Vérification de l’association…",
            [GuestNotice.OnlineStalled] = "La borne n’a pas pu terminer son démarrage. Le menu de service reste accessible ; la borne réessaiera dans quelques minutes.",
            [GuestNotice.None] = "",
            [GuestNotice.Loading] = "Chargement…",
            [GuestNotice.KioskBooting] = "Chargement de l’écran de la borne…",
            [GuestNotice.LocalBooting] = "Démarrage local de la borne…",
            [GuestNotice.LocalRecovery] = "La borne se rétablit… Un instant, s’il vous plaît.",
            [GuestNotice.NeedsRecovery] = "La borne nécessite une intervention. Le menu de service reste accessible à l’opérateur.",
            [GuestNotice.OnlineRetrying] = "Connexion perdue. La borne se reconnecte automatiquement…",
            [GuestNotice.Unreachable] = "Le service est injoignable. La borne réessaie automatiquement.",
            [GuestNotice.SystemNotReady] = "La borne n’est pas encore prête. Un instant, s’il vous plaît…",
            [GuestNotice.RendererLost] = "Rétablissement de l’écran… Un instant, s’il vous plaît.",
            [GuestNotice.LocalRendererLost] = "Rétablissement de l’écran de la borne… Un instant, s’il vous plaît.",
            [GuestNotice.GuestUnavailable] = "La borne est temporairement indisponible.",
            [GuestNotice.Error] = "La borne n’est pas disponible pour le moment. Veuillez demander de l’aide à l’opérateur.",
        },
    };

    /// <summary>
    /// A null or unrecognised language falls back to Dutch rather than failing. For example,
    /// For(GuestNotice.Starting, "es") returns "CydaTro wordt gestart…". An unknown notice value
    /// still throws, even in the fallback.
    /// </summary>
    public static string For(GuestNotice notice, string language)
        => (language != null && Texts.TryGetValue(language, out var texts) ? texts : Texts["nl"])[notice];

    /// <summary>
    /// Yields every stored message from every language table, with no grouping and no removal of
    /// duplicates. Four languages of twenty entries each give 80 strings, four of them the empty
    /// None entries. The result is lazy, reading Texts only when enumerated. It carries no notice
    /// or language key, so it can show that a text exists but not which notice or language it
    /// belongs to. A caller that checks these strings, for example that none is blank, has to allow
    /// for the empty None entries.
    /// </summary>
    public static IEnumerable<string> All()
        => Texts.Values.SelectMany(t => t.Values);
}
