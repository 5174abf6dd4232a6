/*
 * Turns a fixed set of message keys into operator text in Dutch, English, German or French. Lang
 * reduces a requested or current-UI language to one of the four supported codes, and Get uses it
 * to pick a column from the row that Table holds for the key. Table is filled once during static
 * initialization, and none of the code here changes it afterwards. Some entries contain
 * composite-format placeholders such as {0} to {3}. Get returns these unformatted, so the caller
 * must fill them in.
 */
using System.Globalization;

namespace CydaTro.Core.Printing;

// Operator-facing wording for the service environment, in the four languages
// the booth admin supports (Dutch first, then English, German and French).
public static class ServiceStatusText
{
    /// <summary>
    /// Lang only uses this list for a membership test. Every entry is a lowercase two-letter code,
    /// matching the lowercased input. Adding a code here is not enough on its own: Row also needs a
    /// column and Get's switch needs an arm, or the new code falls through to the Dutch text.
    /// </summary>
    public static readonly string[] Languages = ["nl", "en", "de", "fr"];

    /// <summary>
    /// Resolves the language code that Get uses. A null argument means the current UI culture's
    /// two-letter name is used. Anything outside Languages becomes "nl", so "EN" gives "en" while
    /// "es" gives "nl".
    /// </summary>
    public static string Lang(string? lang)
    {
        // Lowercasing lets "DE" match "de". Only bare two-letter codes can match, so an explicit
        // "en-US" is not in the list and falls back to Dutch.
        var code = (lang ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName).ToLowerInvariant();
        // Unsupported languages fall back to Dutch.
        return Array.IndexOf(Languages, code) < 0 ? "nl" : code;
    }

    // Never returns null: an unknown key returns the key itself, and an
    // unsupported language falls back to the Dutch text.
    public static string Get(string key, string? lang = null)
    {
        // The code is resolved before the key lookup, but it only matters once the key has been
        // found.
        var code = Lang(lang);
        // The dictionary uses the default string comparer, which is ordinal and case-sensitive. As
        // a result, "Media_read" does not find the "media_read" row.
        if (!Table.TryGetValue(key, out var row))
        {
            // An unknown key shows up as its own raw name in the UI. Nothing is thrown and no
            // empty text is returned, so a missing entry is visible rather than silent.
            return key;
        }

        // Lang only ever returns one of the four listed codes. The default arm is therefore
        // reached for "nl" alone, which makes it the Dutch branch and not a catch-all.
        return code switch
        {
            "en" => row.En,
            "de" => row.De,
            "fr" => row.Fr,
            _ => row.Nl,
        };
    }

    /// <summary>
    /// Exposes the table's keys through a read-only interface, for example so every key can be
    /// enumerated and each language checked for a non-empty text.
    /// </summary>
    public static IReadOnlyCollection<string> Keys => Table.Keys;

    /// <summary>
    /// The positional order Nl, En, De, Fr must match the argument order of every entry in Table.
    /// All four parameters are strings, so swapping two arguments compiles and silently shows the
    /// wrong language.
    /// </summary>
    private sealed record Row(string Nl, string En, string De, string Fr);

    /// <summary>
    /// Entries use the indexer initializer, which assigns rather than adds. A repeated key
    /// therefore overwrites the earlier row without an exception, and the last entry wins. All four
    /// texts in a row must keep the same placeholder numbers, such as {0} ({1}{2}) and {3} in
    /// "media_read", because callers format them with one argument list. A missing number drops a
    /// value, and a number beyond the supplied arguments makes string.Format throw.
    /// </summary>
    private static readonly Dictionary<string, Row> Table = new()
    {
        // --- media (remaining prints) -------------------------------------
        ["media_not_read"] = new(
            "Resterende afdrukken niet uitgelezen.",
            "Remaining prints not read.",
            "Verbleibende Drucke nicht ausgelesen.",
            "Impressions restantes non lues."),
        ["media_read"] = new(
            "Resterend: {0} ({1}{2}) · bron {3}.",
            "Remaining: {0} ({1}{2}) · source {3}.",
            "Verbleibend: {0} ({1}{2}) · Quelle {3}.",
            "Restant : {0} ({1}{2}) · source {3}."),
        ["media_unreadable_prefix"] = new(
            "Resterende afdrukken niet uitleesbaar: ",
            "Remaining prints not readable: ",
            "Verbleibende Drucke nicht auslesbar: ",
            "Impressions restantes non lisibles : "),
        ["media_reason_hiti"] = new(
            "HiTi-status-SDK is alleen op aanvraag verkrijgbaar en hier niet verkregen; niet geïntegreerd. Kijk op het printerdisplay.",
            "HiTi status SDK is only available on request and was not obtained here; not integrated. Check the printer display.",
            "HiTi-Status-SDK nur auf Anfrage erhältlich und hier nicht beschafft; nicht integriert. Druckerdisplay prüfen.",
            "Le SDK d'état HiTi n'est disponible que sur demande et n'a pas été obtenu ici ; non intégré. Consultez l'écran de l'imprimante."),
        ["media_reason_dnp"] = new(
            "DNP-statusinterface (header/documentatie) is hier niet verkregen; niet geïntegreerd. Gebruik de DNP-statustool of het printerdisplay.",
            "DNP status interface (header/documentation) was not obtained here; not integrated. Use the DNP status tool or the printer display.",
            "DNP-Statusschnittstelle (Header/Doku) hier nicht beschafft; nicht integriert. DNP-Statustool oder Druckerdisplay nutzen.",
            "Interface d'état DNP (en-tête/doc) non obtenue ici ; non intégrée. Utilisez l'outil d'état DNP ou l'écran de l'imprimante."),
        ["media_reason_citizen"] = new(
            "Citizen-foto-status-SDK staat niet op de geïnspecteerde SDK-pagina en is hier niet verkregen; niet geïntegreerd.",
            "Citizen photo status SDK is not on the inspected SDK page and was not obtained here; not integrated.",
            "Citizen-Foto-Status-SDK steht nicht auf der geprüften SDK-Seite und wurde hier nicht beschafft; nicht integriert.",
            "Le SDK d'état photo Citizen ne figure pas sur la page SDK consultée et n'a pas été obtenu ici ; non intégré."),
        ["media_reason_unsupported"] = new(
            "geen ondersteund model op drivernaam.",
            "no supported model for this driver name.",
            "kein unterstütztes Modell für diesen Treibernamen.",
            "aucun modèle pris en charge pour ce pilote."),
        ["media_deferred"] = new(
            "Resterende afdrukken: uitgesteld tijdens printen.",
            "Remaining prints: deferred while printing.",
            "Verbleibende Drucke: während des Druckens verschoben.",
            "Impressions restantes : reporté pendant l'impression."),
        ["cond_paper_out"] = new(
            "Papier op volgens Windows-driver: vul papier bij.",
            "Paper out according to the Windows driver: refill paper.",
            "Papier leer laut Windows-Treiber: Papier nachfüllen.",
            "Papier épuisé selon le pilote Windows : rechargez le papier."),
        ["cond_no_toner"] = new(
            "Verbruiksmateriaal op volgens Windows-driver: controleer lint/inkt en papier.",
            "Consumable out according to the Windows driver: check ribbon/ink and paper.",
            "Verbrauchsmaterial leer laut Windows-Treiber: Farbband/Tinte und Papier prüfen.",
            "Consommable épuisé selon le pilote Windows : vérifiez ruban/encre et papier."),
        ["cond_toner_low"] = new(
            "Verbruiksmateriaal bijna op volgens Windows-driver.",
            "Consumable low according to the Windows driver.",
            "Verbrauchsmaterial fast leer laut Windows-Treiber.",
            "Consommable presque épuisé selon le pilote Windows."),
        ["source"] = new("bron", "source", "Quelle", "source"),
        ["not_read"] = new("niet uitgelezen", "not read", "nicht ausgelesen", "non lu"),

        // --- camera readiness ---------------------------------------------
        ["cam_prefix"] = new(
            "Camera-gereedheid: ",
            "Camera readiness: ",
            "Kamera-Bereitschaft: ",
            "État de la caméra : "),
        ["cam_not_reported"] = new(
            "nog niet gecontroleerd.",
            "not checked yet.",
            "noch nicht geprüft.",
            "pas encore vérifiée."),
        ["cam_dcc_not_installed"] = new(
            "digiCamControl niet geïnstalleerd: installeer het via het servicemenu (met toestemming).",
            "digiCamControl not installed: install it from the service menu (with consent).",
            "digiCamControl nicht installiert: über das Servicemenü installieren (mit Zustimmung).",
            "digiCamControl non installé : installez-le via le menu service (avec accord)."),
        ["cam_dcc_not_running"] = new(
            "digiCamControl draait niet: start digiCamControl (route 'bestaand') of kies 'door booth gestart' in Beheer.",
            "digiCamControl is not running: start digiCamControl (route 'existing') or choose 'started by booth' in admin.",
            "digiCamControl läuft nicht: digiCamControl starten (Route 'bestehend') oder 'von Booth gestartet' im Admin wählen.",
            "digiCamControl ne tourne pas : lancez digiCamControl (mode « existant ») ou choisissez « lancé par le booth » dans l'admin."),
        ["cam_dcc_not_responding"] = new(
            "digiCamControl reageert niet: herstart digiCamControl.",
            "digiCamControl is not responding: restart digiCamControl.",
            "digiCamControl reagiert nicht: digiCamControl neu starten.",
            "digiCamControl ne répond pas : redémarrez digiCamControl."),
        ["cam_dcc_conflict"] = new(
            "geblokkeerd: losse CameraControlCmd actief; sluit die eerst.",
            "blocked: a separate CameraControlCmd is running; close it first.",
            "blockiert: separates CameraControlCmd aktiv; zuerst schließen.",
            "bloqué : un CameraControlCmd séparé est actif ; fermez-le d'abord."),
        ["cam_no_camera"] = new(
            "digiCamControl draait, maar meldt geen camera: controleer kabel, stroom en camerastand.",
            "digiCamControl runs but reports no camera: check cable, power and camera mode.",
            "digiCamControl läuft, meldet aber keine Kamera: Kabel, Strom und Kameramodus prüfen.",
            "digiCamControl tourne mais ne signale aucune caméra : vérifiez câble, alimentation et mode."),
        ["cam_ambiguous"] = new(
            "meerdere camera's: kies er één in Beheer → Camera.",
            "multiple cameras: choose one in admin → Camera.",
            "mehrere Kameras: eine im Admin → Kamera wählen.",
            "plusieurs caméras : choisissez-en une dans l'admin → Caméra."),
        ["cam_configured_missing"] = new(
            "gekozen camera niet aangesloten; booth neemt geen andere.",
            "chosen camera not connected; the booth will not use another.",
            "gewählte Kamera nicht angeschlossen; Booth nimmt keine andere.",
            "caméra choisie non connectée ; le booth n'en prend pas d'autre."),
        ["cam_select_failed"] = new(
            "digiCamControl bevestigt de keuze niet: controleer de camera.",
            "digiCamControl does not confirm the selection: check the camera.",
            "digiCamControl bestätigt die Auswahl nicht: Kamera prüfen.",
            "digiCamControl ne confirme pas le choix : vérifiez la caméra."),
        ["cam_selected_untested"] = new(
            "camera gekozen en bevestigd; nog geen origineel van deze camera op deze booth. Maak een testopname.",
            "camera selected and confirmed; no original from this camera on this booth yet. Take a test shot.",
            "Kamera gewählt und bestätigt; noch kein Original dieser Kamera auf dieser Booth. Testaufnahme machen.",
            "caméra choisie et confirmée ; pas encore d'original de cette caméra sur ce booth. Faites une prise test."),
        ["cam_tested_original"] = new(
            "camera gekozen; laatste origineel van deze camera opgeslagen en gecontroleerd.",
            "camera selected; last original from this camera saved and checked.",
            "Kamera gewählt; letztes Original dieser Kamera gespeichert und geprüft.",
            "caméra choisie ; dernier original de cette caméra enregistré et vérifié."),
        ["cam_webcam"] = new(
            "webcam (geen spiegelreflex).",
            "webcam (no DSLR).",
            "Webcam (keine Spiegelreflex).",
            "webcam (pas de reflex)."),
    };
}
