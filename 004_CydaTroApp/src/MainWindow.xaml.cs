/*
 * Runs the startup and pairing window: it shows boot progress, startup failures and the enrollment
 * state in Dutch, English, German or French, and lets an operator enter a license code or join a
 * WiFi network while the booth starts. The public Show methods can be called from any thread
 * because each runs its changes through Dispatcher.Invoke. Those views all write to the same set
 * of text blocks, panels and status brushes, so the view shown last decides what is on screen.
 * _language is read on every T and L call, so a language change only shows up when a view is drawn
 * again. Retry requests move through a TaskCompletionSource that PairingRetry_Click swaps out and
 * completes. The license submit and the WiFi connect handlers both call it to wake a pending wait
 * at once.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CydaTro.Core.Network;
using CydaTro.Core.Runtime;
using CydaTro.Hardware.Identity;
using CydaTro.Hardware.Network;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// WiFi backend used by the setup panel. Scan, rescan and connect run inside Task.Run, but
    /// Current is also called on the UI thread after a scan.
    /// </summary>
    private readonly NativeWifiBackend _setupWifi = new();
    /// <summary>
    /// Networks from the last successful scan, in the same order as the list items, so
    /// SetupWifiList.SelectedIndex indexes straight into this list.
    /// </summary>
    private List<WifiNetworkInfo> _setupNetworks = [];
    /// <summary>
    /// Makes sure the LicenseCodeInbox.Completed handler is attached only once. Without it, every
    /// submit would add another handler, and each result would update the status several times.
    /// </summary>
    private bool _licenseInboxHooked;
    /// <summary>
    /// Completed once, on the first ContentRendered. RunContinuationsAsynchronously keeps awaiters
    /// of Rendered from running inline inside the UI-thread event handler. TrySetResult ignores
    /// later renders.
    /// </summary>
    private readonly TaskCompletionSource _rendered = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Not readonly because each retry click replaces it. WaitForRetryRequestAsync reads it with
    /// Volatile.Read, and its ContinueWith turns a cancelled wait into a normally completed task,
    /// so callers see completion either way and must check their token themselves.
    /// </summary>
    private TaskCompletionSource _retryRequest = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Label texts keyed by language code. Every inner dictionary comes from Texts and so has the
    /// same eight keys, and T falls back to the "en" entry for any other code.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> PairingTexts = new Dictionary<string, IReadOnlyDictionary<string, string>>
    {
        ["nl"] = Texts("DIT APPARAAT KOPPELEN", "Koppelcode", "KOPPELSTATUS", "Toestel", "Actieve koppelcode", "Code geldig", "Omgeving", "geen MAC"),
        ["en"] = Texts("PAIR THIS DEVICE", "Pairing code", "PAIRING STATUS", "Device", "Active pairing code", "Code valid", "Workspace", "no MAC"),
        ["de"] = Texts("DIESE FOTOBOX VERKNÜPFEN", "Kopplungscode", "KOPPLUNGSSTATUS", "Gerät", "Aktiver Kopplungscode", "Code gültig", "Umgebung", "keine MAC"),
        ["fr"] = Texts("ASSOCIER CE PHOTOBOOTH", "Code d’association", "ÉTAT DE L’ASSOCIATION", "Appareil", "Code actif", "Code valide", "Environnement", "aucune MAC")
    };
    /// <summary>
    /// Current language code, which T and L read on every call. It is set from
    /// InstallLanguage.Resolve and later only by the language combo box.
    /// </summary>
    private string _language;
    /// <summary>
    /// Guards InstallLanguage_SelectionChanged during construction. Until this is true, the handler
    /// returns before saving the language or switching the view.
    /// </summary>
    private bool _languageReady;

    public MainWindow(string installLanguage)
    {
        InitializeComponent();
        // Subscribed first so the first render cannot be missed.
        ContentRendered += (_, _) => _rendered.TrySetResult();
        _language = InstallLanguage.Resolve(installLanguage);
        // Turns the resolved code into a combo box position. Any unlisted code selects position 1,
        // the same English fallback that L and T use.
        InstallLanguageComboBox.SelectedIndex = _language switch
        {
            "nl" => 0,
            "en" => 1,
            "de" => 2,
            "fr" => 3,
            _ => 1
        };
        // Set only after SelectedIndex is assigned, so the SelectionChanged raised by that
        // assignment returns early instead of saving and showing the unpaired view.
        _languageReady = true;
        // The static labels must be filled before the first view is drawn.
        ApplyStaticTexts();
        // Starts with the progress view: progress visible, language selector hidden, and a stage
        // text chosen by StartupPresentation.Element.
        ShowStartupStage("ui");
    }

    /// <summary>
    /// Lets startup code wait until the window has drawn its first frame.
    /// </summary>
    public Task Rendered => _rendered.Task;

    // Blokkeert Alt+F4.
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Alt counts as held if its bit is set in the current modifier flags, whatever other
        // modifiers are down.
        var alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so both
        // forms are checked for F4.
        var f4 = e.Key == System.Windows.Input.Key.F4
                 || (e.Key == System.Windows.Input.Key.System && e.SystemKey == System.Windows.Input.Key.F4);
        // StartupPresentation decides whether the close shortcut is blocked, and marking the event
        // handled stops the window from closing.
        if (StartupPresentation.BlockCloseShortcut(alt, f4))
        {
            e.Handled = true;
        }
    }

    public void SetHardware(HardwareIdentity hardware)
    {
        // Dispatcher.Invoke is synchronous, so the caller waits until the text is set. A null MAC
        // shows the localized "no MAC" label from PairingTexts.
        Dispatcher.Invoke(() => DeviceInfoText.Text = $"{hardware.ComputerName}  |  {hardware.PrimaryMacAddress ?? T("noMac")}");
    }

    public void ShowValidating()
    {
        // Hides the pairing code section but leaves the progress bar and language selector as they
        // were.
        Dispatcher.Invoke(() =>
        {
            PairingSectionTitleText.Visibility = Visibility.Collapsed;
            PairingCodePanel.Visibility = Visibility.Collapsed;
            PairingTitleText.Text = L("CydaTro starten…", "Starting CydaTro…", "CydaTro wird gestartet…", "Démarrage de CydaTro…");
            PairingDescriptionText.Text = L("Koppeling controleren.", "Checking the booth connection.", "Verknüpfung wird geprüft.", "Vérification de l’association.");
            StatusText.Text = L("Starten", "Starting", "Startet", "Démarrage");
        });
    }

    public void ShowStartupStage(string stage)
    {
        // Resets the layout to the boot view on every call, so a startup stage can replace any
        // earlier pairing view.
        Dispatcher.Invoke(() =>
        {
            StartupProgress.Visibility = Visibility.Visible;
            InstallLanguageComboBox.Visibility = Visibility.Collapsed;
            PairingSectionTitleText.Visibility = Visibility.Collapsed;
            PairingCodePanel.Visibility = Visibility.Collapsed;
            PairingTitleText.Text = L("CydaTro start op…", "CydaTro is starting…", "CydaTro startet…", "CydaTro démarre…");
            // Each known stage reports the step just finished and the step now running. Any other
            // value from Element shows the generic loading text.
            PairingDescriptionText.Text = StartupPresentation.Element(stage) switch
            {
                "security" => L("Beveiliging geladen. Lokale opslag laden…", "Security loaded. Loading local storage…", "Sicherheit geladen. Lokalen Speicher laden…", "Sécurité chargée. Chargement du stockage local…"),
                "storage" => L("Lokale opslag geladen. Boothidentiteit laden…", "Local storage loaded. Loading booth identity…", "Lokaler Speicher geladen. Booth-Identität laden…", "Stockage chargé. Chargement de l’identité…"),
                "identity" => L("Boothidentiteit geladen. Computergegevens controleren…", "Booth identity loaded. Checking computer details…", "Booth-Identität geladen. Computerdaten prüfen…", "Identité chargée. Vérification de l’ordinateur…"),
                "hardware" => L("Computergegevens geladen. Instellingen voorbereiden…", "Computer details loaded. Preparing settings…", "Computerdaten geladen. Einstellungen vorbereiten…", "Informations chargées. Préparation des paramètres…"),
                "configuration" => L("Koppeling en boothinstellingen controleren…", "Checking enrollment and booth settings…", "Verknüpfung und Booth-Einstellungen prüfen…", "Vérification de l’association et des paramètres…"),
                _ => L("Startvenster laden…", "Loading startup window…", "Startfenster laden…", "Chargement de la fenêtre…")
            };
            StatusText.Text = L("Opstarten", "Starting", "Startet", "Démarrage");
        });
    }

    public void ShowStartupFailure(string stage, string sanitizedMessage, string logPath)
    {
        // The Danger foreground set here stays until a later view sets StatusText.Foreground
        // again.
        Dispatcher.Invoke(() =>
        {
            StartupProgress.Visibility = Visibility.Collapsed;
            PairingSectionTitleText.Visibility = Visibility.Collapsed;
            PairingCodePanel.Visibility = Visibility.Collapsed;
            PairingTitleText.Text = L("CydaTro kon niet starten", "CydaTro could not start", "CydaTro konnte nicht starten", "CydaTro n’a pas pu démarrer");
            // For example, stage "storage", message "disk full" and log path "C:\logs\a.log" give
            // "Failed step: storage", then "disk full", a blank line and "Log: C:\logs\a.log".
            PairingDescriptionText.Text = L("Mislukte stap: ", "Failed step: ", "Fehlgeschlagener Schritt: ", "Étape échouée : ") + stage + "\n" + sanitizedMessage + "\n\nLog: " + logPath;
            StatusText.Text = L("Opstartfout", "Startup error", "Startfehler", "Erreur de démarrage");
            StatusText.Foreground = TorriniaBrushes.Danger;
        });
    }

    /// <summary>
    /// Builds a diagnostic snapshot of the window on the UI thread and returns it as an anonymous
    /// object, so callers can only read it through reflection or serialization.
    /// </summary>
    public object CaptureRenderEvidence()
    {
        return Dispatcher.Invoke(() =>
        {
            // Stays 0 when the content is not laid out yet, becomes -1 when rendering fails, and
            // otherwise is the number of distinct sampled colors.
            var uniqueColors = 0;
            try
            {
                // Rendering needs a laid-out root with a nonzero size, because RenderTargetBitmap
                // cannot be created with zero dimensions.
                if (Content is FrameworkElement root && root.ActualWidth > 0 && root.ActualHeight > 0)
                {
                    // At 96 DPI one pixel equals one device-independent unit. Pbgra32 uses 4 bytes
                    // per pixel, which is why the stride is the width times 4.
                    var bitmap = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(root);
                    var stride = bitmap.PixelWidth * 4;
                    var pixels = new byte[stride * bitmap.PixelHeight];
                    bitmap.CopyPixels(pixels, stride, 0);
                    var colors = new HashSet<int>();
                    // Steps 28 bytes, a multiple of 4, so each read lines up with one whole pixel
                    // and every seventh pixel is sampled. The loop also stops once 5000 colors are
                    // found. For example, an 800×600 render has 1,920,000 bytes and gives 68,572
                    // samples.
                    for (var index = 0; index + 3 < pixels.Length && colors.Count < 5000; index += 28)
                        colors.Add(BitConverter.ToInt32(pixels, index));
                    uniqueColors = colors.Count;
                }
            }
            catch
            {
                // -1 separates a failed capture from the 0 of a window that is not laid out.
                uniqueColors = -1;
            }
            var wordmarkLoaded = StartupLogo.Source is not null;
            // While the splash is visible, the template image named "Mark" inside StartupWordmark
            // decides the flag instead of StartupLogo. ApplyTemplate makes sure the template
            // exists before FindName searches it.
            if (StartupSplash.IsVisible)
            {
                StartupWordmark.ApplyTemplate();
                wordmarkLoaded = StartupWordmark.Template.FindName("Mark", StartupWordmark) is System.Windows.Controls.Image mark && mark.Source is not null;
            }
            return new
            {
                Title,
                IsVisible,
                Width = ActualWidth,
                Height = ActualHeight,
                WindowStyle = WindowStyle.ToString(),
                ResizeMode = ResizeMode.ToString(),
                ShowInTaskbar,
                WordmarkLoaded = wordmarkLoaded,
                ProgressIndeterminate = StartupProgress.Visibility == Visibility.Visible && StartupProgress.IsIndeterminate,
                PairingTitle = PairingTitleText.Text,
                PairingDescription = PairingDescriptionText.Text,
                Status = StatusText.Text,
                UniqueColors = uniqueColors
            };
        });
    }

    /// <summary>
    /// Order matters: the eight positional arguments map to fixed keys that T and ApplyStaticTexts
    /// look up, so each language line in PairingTexts must list its strings in this order.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Texts(string pairSection, string pairCode, string pairStatus, string device, string activeCode, string codeValid, string environment, string noMac)
        => new Dictionary<string, string>
        {
            ["pairSection"] = pairSection,
            ["pairCode"] = pairCode,
            ["pairStatus"] = pairStatus,
            ["device"] = device,
            ["activeCode"] = activeCode,
            ["codeValid"] = codeValid,
            ["environment"] = environment,
            ["noMac"] = noMac
        };

    /// <summary>
    /// Updates only the fixed labels. Titles, descriptions and status texts change language only
    /// when a Show method runs again.
    /// </summary>
    private void ApplyStaticTexts()
    {
        PairingSectionTitleText.Text = T("pairSection");
        PairingCodeLabelText.Text = T("pairCode");
        PairingStatusLabelText.Text = T("pairStatus");
        DeviceLabelText.Text = T("device");
        ActiveCodeLabelText.Text = T("activeCode");
        CodeValidLabelText.Text = T("codeValid");
        EnvironmentLabelText.Text = T("environment");
    }

    /// <summary>
    /// An unknown language uses the English dictionary. A key missing from every dictionary would
    /// throw KeyNotFoundException, so all keys must come through Texts.
    /// </summary>
    private string T(string key) => PairingTexts.GetValueOrDefault(_language, PairingTexts["en"])[key];
    /// <summary>
    /// Any code other than "nl", "de" or "fr", including "en", returns the English string.
    /// </summary>
    private string L(string nl, string en, string de, string fr) => _language switch { "nl" => nl, "de" => de, "fr" => fr, _ => en };

    private void InstallLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The combo box item must be a ComboBoxItem whose Tag holds the language code.
        if (!_languageReady || InstallLanguageComboBox.SelectedItem is not ComboBoxItem selected)
            return;
        // Normalize yielding null, or the same language as now, leaves everything unchanged and
        // saves nothing.
        var code = InstallLanguage.Normalize(selected.Tag?.ToString());
        if (code is null || code == _language)
            return;
        _language = code;
        // The choice is saved before the texts are redrawn.
        InstallLanguage.Save(code);
        ApplyStaticTexts();
        // The view switches to the unpaired layout whatever enrollment state was shown before,
        // because the unpaired view is the only one that shows the language selector.
        ShowUnpaired();
    }

    /// <summary>
    /// fromServer is true for state just fetched and false for cached state. It changes only the
    /// status line of the pending and enrolled views.
    /// </summary>
    public void ShowEnrollment(LocalEnrollmentState state, bool fromServer)
    {
        Dispatcher.Invoke(() =>
        {
            // Hides the progress bar before drawing the state, which ShowOffline does not do for a
            // cached state.
            StartupProgress.Visibility = Visibility.Collapsed;
            ApplyEnrollmentState(state, fromServer);
        });
    }

    // Gekoppeld, maar geen bruikbare serverconfiguratie in de lokale database en server (nog) niet bereikbaar.
    public void ShowNoUsableConfig(string detail)
    {
        Dispatcher.Invoke(() =>
        {
            PairingSectionTitleText.Visibility = Visibility.Collapsed;
            PairingCodePanel.Visibility = Visibility.Collapsed;
            PairingTitleText.Text = L(
                "Gekoppeld — instellingen nog niet beschikbaar",
                "Paired — settings not available yet",
                "Gekoppelt — Einstellungen noch nicht verfügbar",
                "Associé — paramètres pas encore disponibles");
            // A non-blank detail is added on a new line in parentheses. A null or whitespace
            // detail adds nothing.
            PairingDescriptionText.Text = L(
                "Deze booth heeft nog geen opgeslagen instellingen en kon ze niet ophalen. Nieuwe poging elke 5 seconden. Controleer internet of open het servicemenu.",
                "This booth has no saved settings yet and could not fetch them. Retrying every 5 seconds. Check the internet or open the service menu.",
                "Diese Fotobox hat noch keine gespeicherten Einstellungen und konnte sie nicht abrufen. Neuer Versuch alle 5 Sekunden. Internet prüfen oder Servicemenü öffnen.",
                "Ce photobooth n’a pas encore de paramètres enregistrés et n’a pas pu les récupérer. Nouvel essai toutes les 5 secondes. Vérifiez Internet ou ouvrez le menu de service.")
                + (string.IsNullOrWhiteSpace(detail) ? "" : "\n(" + detail + ")");
            StatusText.Text = L("Herstellen – nieuwe poging", "Recovering – retrying", "Wiederherstellen – neuer Versuch", "Récupération – nouvel essai");
            StatusText.Foreground = TorriniaBrushes.Warning;
            StatusIndicator.Fill = TorriniaBrushes.Warning;
        });
    }

    // Wordt geactiveerd als de boother op Opnieuw controleren klikt.
    public Task WaitForRetryRequestAsync(System.Threading.CancellationToken ct)
        => System.Threading.Volatile.Read(ref _retryRequest).Task
            .WaitAsync(ct)
            .ContinueWith(_ => { }, TaskScheduler.Default);

    /// <summary>
    /// Completes the retry source that is active now and installs a fresh one in the same atomic
    /// step. Waiters already holding the old Task wake up, and later waits need another click.
    /// LicenseCodeSubmit_Click and SetupWifiConnect_Click call this directly to force a check at
    /// once.
    /// </summary>
    private void PairingRetry_Click(object sender, RoutedEventArgs e)
    {
        // Nieuwe taak eerst, dan pas zetten: anders spuugt de wachtende controle de nog voltooide oude.
        System.Threading.Interlocked.Exchange(ref _retryRequest,
                new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously))
            .TrySetResult();
        // Only the status line changes here. The rest of the view stays until the next Show call.
        StatusText.Text = L("Opnieuw controleren…", "Checking again…", "Erneute Prüfung…", "Nouvelle vérification…");
    }

    /// <summary>
    /// A cached state takes the same path as ShowEnrollment with fromServer false, and a null state
    /// shows the unpaired view.
    /// </summary>
    public void ShowOffline(LocalEnrollmentState? localState)
    {
        Dispatcher.Invoke(() =>
        {
            if (localState is not null)
            {
                ApplyEnrollmentState(localState, false);
                return;
            }
            ShowUnpaired();
        });
    }

    private void ApplyEnrollmentState(LocalEnrollmentState state, bool fromServer)
    {
        // Status is matched case-insensitively. Revoked and rejected show the blocked view while a
        // new code is requested; unknown values show the unpaired view.
        switch (state.Status.ToLowerInvariant())
        {
            case "pending":
                ShowPending(state, fromServer);
                break;
            case "enrolled":
                ShowEnrolled(state, fromServer);
                break;
            case "revoked":
            case "rejected":
                // The original casing is passed on, and ShowBlocked compares it without regard to
                // case.
                ShowBlocked(state.Status);
                break;
            default:
                ShowUnpaired();
                break;
        }
    }

    /// <summary>
    /// Called on the UI thread, either inside a Dispatcher.Invoke or from the language handler. It
    /// is the only view that makes the language selector visible.
    /// </summary>
    private void ShowUnpaired()
    {
        StartupProgress.Visibility = Visibility.Collapsed;
        InstallLanguageComboBox.Visibility = Visibility.Visible;
        PairingSectionTitleText.Visibility = Visibility.Visible;
        PairingCodePanel.Visibility = Visibility.Visible;
        PairingTitleText.Text = L("Deze photobooth is nog niet gekoppeld", "This photo booth is not paired yet", "Diese Fotobox ist noch nicht gekoppelt", "Ce photobooth n’est pas encore associé");
        PairingDescriptionText.Text = L(
            "Wachten op verbinding. Zodra er verbinding is wordt automatisch een nieuwe koppelcode aangemaakt.",
            "Waiting for a connection. A new pairing code is created automatically as soon as there is a connection.",
            "Warten auf Verbindung. Sobald eine Verbindung besteht, wird automatisch ein neuer Kopplungscode erstellt.",
            "En attente de connexion. Un nouveau code d’association sera créé automatiquement dès que la connexion sera rétablie.");
        // The same placeholder that FormatPairingCode returns for a blank code.
        PairingCodeText.Text = "- - - - - -";
        // Null has no digits, so the QR image is hidden and its placeholder text is shown.
        ShowPairingQr(null);
        PairingExpiryText.Text = L("Nog geen actieve koppelcode", "No active pairing code yet", "Noch kein aktiver Kopplungscode", "Aucun code d’association actif");
        StatusText.Text = L("Nieuwe koppelcode wordt aangevraagd", "Requesting a new pairing code", "Neuer Kopplungscode wird angefordert", "Nouveau code d’association demandé");
        StatusText.Foreground = TorriniaBrushes.Warning;
        StatusIndicator.Fill = TorriniaBrushes.Warning;
        ActiveCodeInfoText.Text = L("nog niet opgehaald", "not retrieved yet", "noch nicht abgerufen", "pas encore récupéré");
        CodeValidInfoText.Text = L("onbekend", "unknown", "unbekannt", "inconnu");
        EnvironmentInfoText.Text = L("nog niet toegewezen", "not assigned yet", "noch nicht zugewiesen", "pas encore attribué");
    }

    private void ShowPending(LocalEnrollmentState state, bool fromServer)
    {
        PairingSectionTitleText.Visibility = Visibility.Visible;
        PairingCodePanel.Visibility = Visibility.Visible;
        PairingTitleText.Text = L("Deze photobooth is nog niet gekoppeld", "This photo booth is not paired yet", "Diese Fotobox ist noch nicht gekoppelt", "Ce photobooth n’est pas encore associé");
        PairingDescriptionText.Text = L(
            "Voer onderstaande code in bij CydaTro Beheer.",
            "Enter the code below in CydaTro Management.",
            "Gib den folgenden Code in der CydaTro-Verwaltung ein.",
            "Saisissez le code ci-dessous dans l’administration CydaTro.");
        // A code with exactly six digits is spaced out for reading, and any other code is shown as
        // stored. The QR code below uses only the digits.
        PairingCodeText.Text = FormatPairingCode(state.PairingCode);
        ShowPairingQr(state.PairingCode);
        // The raw code is shown without spacing, or a localized "unknown" when it is null.
        ActiveCodeInfoText.Text = state.PairingCode ?? L("onbekend", "unknown", "unbekannt", "inconnu");
        if (state.PairingExpiresAt is { } expiresAt)
        {
            // Validity is checked once against the clock when the view is drawn, and it does not
            // refresh as time passes.
            var valid = expiresAt > DateTimeOffset.UtcNow;
            // The expiry is shown in local time as hours and minutes. For example, 14:05 UTC
            // appears as 15:05 on a machine at UTC+1.
            PairingExpiryText.Text = L("Code geldig tot ", "Code valid until ", "Code gültig bis ", "Code valide jusqu’à ") + $"{expiresAt.ToLocalTime():HH:mm}";
            CodeValidInfoText.Text = valid ? L("ja", "yes", "ja", "oui") : L("nee", "no", "nein", "non");
        }
        else
        {
            PairingExpiryText.Text = L("Geldigheid onbekend", "Validity unknown", "Gültigkeit unbekannt", "Validité inconnue");
            CodeValidInfoText.Text = L("onbekend", "unknown", "unbekannt", "inconnu");
        }
        EnvironmentInfoText.Text = L("nog niet toegewezen", "not assigned yet", "noch nicht zugewiesen", "pas encore attribué");
        // With a live server state the booth waits for pairing. With a cached state, the code
        // shown is only the last one known.
        StatusText.Text = fromServer
            ? L("Wachten op koppeling", "Waiting for pairing", "Warten auf Kopplung", "En attente d’association")
            : L("Offline - laatst bekende koppelcode", "Offline - last known pairing code", "Offline – letzter bekannter Kopplungscode", "Hors ligne – dernier code d’association connu");
        StatusText.Foreground = TorriniaBrushes.Warning;
        StatusIndicator.Fill = TorriniaBrushes.Warning;
    }

    private void ShowEnrolled(LocalEnrollmentState state, bool fromServer)
    {
        // An enrolled booth needs no code, so the code section is hidden.
        PairingSectionTitleText.Visibility = Visibility.Collapsed;
        PairingCodePanel.Visibility = Visibility.Collapsed;
        PairingTitleText.Text = L("Photobooth gekoppeld", "Photo booth paired", "Fotobox gekoppelt", "Photobooth associé");
        PairingDescriptionText.Text = L(
            "Deze computer is veilig gekoppeld aan CydaTro.",
            "This computer is securely paired with CydaTro.",
            "Dieser Computer ist sicher mit CydaTro gekoppelt.",
            "Cet ordinateur est associé de manière sécurisée à CydaTro.");
        StatusText.Text = fromServer
            ? L("Gekoppeld", "Paired", "Gekoppelt", "Associé")
            : L("Gekoppeld - offline", "Paired - offline", "Gekoppelt – offline", "Associé – hors ligne");
        StatusText.Foreground = TorriniaBrushes.Success;
        StatusIndicator.Fill = TorriniaBrushes.Success;
        ActiveCodeInfoText.Text = L("niet meer nodig", "no longer needed", "nicht mehr erforderlich", "plus nécessaire");
        CodeValidInfoText.Text = "n.v.t.";
        EnvironmentInfoText.Text = string.IsNullOrWhiteSpace(state.TenantId)
            ? L("toegewezen", "assigned", "zugewiesen", "attribué")
            : L("toegewezen", "assigned", "zugewiesen", "attribué");
    }

    /// <summary>
    /// Any status other than "revoked", in any casing, is treated as rejected.
    /// </summary>
    private void ShowBlocked(string status)
    {
        PairingSectionTitleText.Visibility = Visibility.Collapsed;
        PairingCodePanel.Visibility = Visibility.Collapsed;
        PairingTitleText.Text = status.Equals("revoked", StringComparison.OrdinalIgnoreCase)
            ? L("Koppeling ingetrokken", "Pairing revoked", "Kopplung widerrufen", "Association révoquée")
            : L("Koppelverzoek geweigerd", "Pairing request rejected", "Kopplungsanfrage abgelehnt", "Demande d’association refusée");
        PairingDescriptionText.Text = L(
            "Er wordt automatisch een nieuwe koppelcode aangevraagd. Lokale foto's en sessies blijven bewaard.",
            "A new pairing code is being requested automatically. Local photos and sessions are kept.",
            "Ein neuer Kopplungscode wird automatisch angefordert. Lokale Fotos und Sitzungen bleiben erhalten.",
            "Un nouveau code d’association est demandé automatiquement. Les photos et sessions locales sont conservées.");
        StatusText.Text = status.Equals("revoked", StringComparison.OrdinalIgnoreCase)
            ? L("Ingetrokken", "Revoked", "Widerrufen", "Révoqué")
            : L("Geweigerd", "Rejected", "Abgelehnt", "Refusé");
        StatusText.Foreground = TorriniaBrushes.Danger;
        StatusIndicator.Fill = TorriniaBrushes.Danger;
        ActiveCodeInfoText.Text = L("niet actief", "not active", "nicht aktiv", "inactif");
        CodeValidInfoText.Text = L("nee", "no", "nein", "non");
        EnvironmentInfoText.Text = L("nieuwe code aanvragen", "requesting new code", "neuer Code wird angefordert", "nouveau code demandé");
    }

    private void ShowPairingQr(string? code)
    {
        // Keeps only the digits of the code, so "12-34-56" becomes "123456". Fewer than four
        // digits, including null or empty input, shows the placeholder instead of a QR code.
        var digits = new string((code ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length < 4)
        {
            PairingQrImage.Source = null;
            PairingQrImage.Visibility = Visibility.Collapsed;
            PairingQrPlaceholderText.Visibility = Visibility.Visible;
            return;
        }
        try
        {
            using var qrGenerator = new QRCoder.QRCodeGenerator();
            // The digit string goes into the query of a fixed address, encoded with medium error
            // correction.
            using var qrData = qrGenerator.CreateQrCode("https://app.pairing.example/admin?pair=" + digits, QRCoder.QRCodeGenerator.ECCLevel.M);
            var pngQrCode = new QRCoder.PngByteQRCode(qrData);
            // Eight pixels per module, with the quiet zone drawn so the code can be scanned.
            var pngBytes = pngQrCode.GetGraphic(pixelsPerModule: 8, drawQuietZones: true);
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(pngBytes);
            // OnLoad decodes the whole PNG during EndInit, so the image does not depend on the
            // stream afterwards. Freeze makes the bitmap read-only.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            PairingQrImage.Source = image;
            PairingQrImage.Visibility = Visibility.Visible;
            PairingQrPlaceholderText.Visibility = Visibility.Collapsed;
        }
        catch
        {
            // Any failure while generating or decoding falls back to the same placeholder state
            // used for a short code.
            PairingQrImage.Source = null;
            PairingQrImage.Visibility = Visibility.Collapsed;
            PairingQrPlaceholderText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Examples: "123456" and "12-34-56" both become "1 2 3 4 5 6", while "AB1234" has only four
    /// digits and is returned unchanged.
    /// </summary>
    private static string FormatPairingCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return "- - - - - -";

        var digits = new string(code.Where(char.IsDigit).ToArray());
        if (digits.Length == 6)
            return string.Join(" ", digits.ToCharArray());

        return code;
    }

    // ---- Licentiecode invoeren ----
    private void LicenseCodeSubmit_Click(object sender, RoutedEventArgs e)
    {
        // Only the length is checked here: fewer than 12 characters after trimming is refused
        // before anything is submitted.
        var code = LicenseCodeInput.Text.Trim();
        if (code.Length < 12)
        {
            LicenseCodeStatus.Text = "Vul de volledige licentiecode in, bijvoorbeeld PDK-ABCD-EFGH-JKLM.";
            return;
        }

        // Het resultaat komt terug via LicenseCodeInbox.Completed.
        if (!_licenseInboxHooked)
        {
            // Set before subscribing, so the handler is attached only once.
            _licenseInboxHooked = true;
            // BeginInvoke posts the update to the UI thread whichever thread raises Completed. The
            // input is cleared only when the error is null.
            LicenseCodeInbox.Completed += error => Dispatcher.BeginInvoke(() =>
            {
                LicenseCodeStatus.Text = LicenseCodeInbox.Describe(error);
                if (error is null)
                    LicenseCodeInput.Clear();
            });
        }
        LicenseCodeInbox.Submit(code);
        // This interim text is overwritten later by the Completed handler's description of the
        // result.
        LicenseCodeStatus.Text = "Licentiecode controleren…";
        // Direct opnieuw verbinden, zodat de koppeling niet hoeft te wachten op het volgende poll-moment
        // (en in een lopende wachtlus worden wakker gemaakt).
        PairingRetry_Click(sender, e);
    }

    /// <summary>
    /// Focuses the license box, then opens the touch keyboard if TabTip.exe exists under Common
    /// Program Files, or the system on-screen keyboard if not. Any failure only sets a status
    /// message.
    /// </summary>
    private void LicenseCodeKeyboard_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            LicenseCodeInput.Focus();
            var tabTip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                "microsoft shared", "ink", "TabTip.exe");
            Process.Start(new ProcessStartInfo(File.Exists(tabTip) ? tabTip : Path.Combine(Environment.SystemDirectory, "osk.exe"))
            { UseShellExecute = true });
        }
        catch (Exception) { LicenseCodeStatus.Text = "Schermtoetsenbord kon niet worden geopend."; }
    }

    // ---- WiFi-installatie (operateur, alleen tijdens het starten) ----
    private async void SetupWifiToggle_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the panel. A scan starts only when the panel opens, not when it closes.
        var show = SetupWifiPanel.Visibility != Visibility.Visible;
        SetupWifiPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
            await ScanSetupWifiAsync(rescan: true);
    }

    private async void SetupWifiScan_Click(object sender, RoutedEventArgs e)
        => await ScanSetupWifiAsync(rescan: true);

    /// <summary>
    /// Both callers pass rescan true. The scan runs off the UI thread, and a null result means no
    /// WiFi adapter.
    /// </summary>
    private async Task ScanSetupWifiAsync(bool rescan)
    {
        SetupWifiStatus.Text = "Netwerken zoeken…";
        try
        {
            var networks = await Task.Run(async () =>
            {
                if (!_setupWifi.AdapterPresent())
                    return null;
                if (rescan)
                {
                    // A failed rescan request is ignored. The 3-second wait still runs, and then
                    // the backend's current list is read.
                    try { _setupWifi.Rescan(); } catch (Exception) { }
                    await Task.Delay(3000);
                }
                // Blank SSIDs are dropped, and for repeated names only the strongest entry is
                // kept. For example, two "Home" entries at 40 and 70 become one at 70, and the
                // results are then sorted by signal, strongest first.
                return _setupWifi.Scan()
                    .Where(n => !string.IsNullOrWhiteSpace(n.Ssid))
                    .GroupBy(n => n.Ssid)
                    .Select(g => g.OrderByDescending(n => n.SignalQuality).First())   // sterkste signaal per naam
                    .OrderByDescending(n => n.SignalQuality)
                    .ToList();
            });
            if (networks is null)
            {
                SetupWifiStatus.Text = "Geen WiFi-adapter gevonden. Gebruik een netwerkkabel of USB-tethering van je telefoon.";
                return;
            }
            // The list items are built from the same list in the same order, so the selected index
            // matches _setupNetworks.
            _setupNetworks = networks;
            SetupWifiList.ItemsSource = networks.Select(n =>
                $"{n.Ssid}   ·   {n.SignalQuality}%{(n.Kind == WifiSecurity.Open ? "   ·   open" : "")}{(n.HasSavedProfile ? "   ·   opgeslagen" : "")}").ToList();
            var current = _setupWifi.Current();
            SetupWifiStatus.Text = networks.Count == 0 ? "Geen netwerken gevonden. Probeer opnieuw zoeken." :
                current is null ? "Kies je netwerk en vul het wachtwoord in." : $"Verbonden met {current.Ssid}.";
        }
        catch (Exception exception)
        {
            // Only the exception type name is shown, and the previous list stays in place.
            SetupWifiStatus.Text = $"Zoeken mislukt ({exception.GetType().Name}). Controleer of WiFi en locatietoegang in Windows aan staan.";
        }
    }

    private async void SetupWifiConnect_Click(object sender, RoutedEventArgs e)
    {
        var index = SetupWifiList.SelectedIndex;
        // An index of -1 means nothing is selected. The upper bound also guards against a list
        // that does not match _setupNetworks.
        if (index < 0 || index >= _setupNetworks.Count)
        {
            SetupWifiStatus.Text = "Kies eerst een netwerk in de lijst.";
            return;
        }
        var network = _setupNetworks[index];
        // Enterprise networks are refused before any password is checked.
        if (network.Kind == WifiSecurity.Enterprise)
        {
            SetupWifiStatus.Text = "Dit type beveiliging wordt niet ondersteund.";
            return;
        }
        var password = SetupWifiPassword.Password;
        // A saved profile is reused only when the password box is empty. Typing a password always
        // sends a new one.
        var useSaved = network.HasSavedProfile && password.Length == 0;
        // Open networks and saved profiles skip the check. Any other network needs a password of
        // at least 8 characters.
        if (network.Kind != WifiSecurity.Open && !useSaved && password.Length < 8)
        {
            SetupWifiStatus.Text = "Vul het WiFi-wachtwoord in (minimaal 8 tekens).";
            return;
        }
        SetupWifiStatus.Text = "Verbinden met " + network.Ssid + "…";
        try
        {
            // No password is sent for open networks or saved profiles.
            var request = new WifiConnectRequest(network.InterfaceId, network.Ssid, network.ProfileName,
                useSaved || network.Kind == WifiSecurity.Open ? null : password, network.Kind, useSaved);
            var connected = await Task.Run(async () =>
            {
                // After the connect request, the current SSID is polled once a second up to 20
                // times, about 20 seconds. Success requires an exact, case-sensitive SSID match.
                _setupWifi.Connect(request);
                for (var tick = 0; tick < 20; tick++)
                {
                    await Task.Delay(1000);
                    if (string.Equals(_setupWifi.Current()?.Ssid, network.Ssid, StringComparison.Ordinal))
                        return true;
                }
                return false;
            });
            // The password is cleared after every attempt that finishes polling, whether or not it
            // connected. An exception skips this line.
            SetupWifiPassword.Clear();
            if (!connected)
            {
                SetupWifiStatus.Text = "Nog niet verbonden. Controleer het wachtwoord en probeer opnieuw.";
                return;
            }
            // On success the status changes, and the retry is woken at once so pairing uses the
            // new connection.
            SetupWifiStatus.Text = "Verbonden met " + network.Ssid + ". Koppelcode wordt opgehaald…";
            // Direct opnieuw proberen met de nieuwe verbinding, zonder te wachten op de volgende poll.
            PairingRetry_Click(sender, e);
        }
        catch (Exception)
        {
            // Any exception from building the request, connecting or polling ends here with a
            // generic message.
            SetupWifiStatus.Text = "Verbinden mislukt. Controleer het wachtwoord en probeer opnieuw.";
        }
    }

    /// <summary>
    /// Same keyboard launch as the license box, but it focuses the WiFi password box and reports
    /// failure in the WiFi status.
    /// </summary>
    private void SetupWifiKeyboard_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SetupWifiPassword.Focus();
            var tabTip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                "microsoft shared", "ink", "TabTip.exe");
            Process.Start(new ProcessStartInfo(File.Exists(tabTip) ? tabTip : Path.Combine(Environment.SystemDirectory, "osk.exe"))
            { UseShellExecute = true });
        }
        catch (Exception) { SetupWifiStatus.Text = "Schermtoetsenbord kon niet worden geopend."; }
    }
}
