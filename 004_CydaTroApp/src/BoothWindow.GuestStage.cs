/*
 * Drives the guest-facing side of the booth window. It picks a welcome design for the current
 * screen size, shows or hides the welcome, stage, payment-dock and startup-overlay layers, and
 * localises guest text into Dutch, English, German or French. UpdateGuestStage is the central
 * pass: it rebuilds the design only when a signature of config and size changes, then works out a
 * startup state and hands it to UpdateGuestStartupOverlay. It finishes by sizing the payment dock
 * and calling UpdatePaymentQrInBand. The overlay stores _guestStartupState, and the QR band reads
 * it, so the overlay has to be updated first within a pass.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CydaTro.Core.Offline;
using CydaTro.Core.Payments;
using CydaTro.Core.Runtime;
using CydaTro.Core.Screens;
using CydaTro.Core.Sessions;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>
    /// Returns one of four translations chosen by GuestLanguage; any other code, including null,
    /// gets the English text.
    /// </summary>
    private string GuestStartupText(string nl, string en, string de, string fr) =>
        GuestLanguage switch
        {
            "nl" => nl,
            "de" => de,
            "fr" => fr,
            _ => en
        };

    /// <summary>
    /// Builds the prompt shown while the guest is locked to card-terminal payment, including the
    /// price when one is configured.
    /// </summary>
    private string TerminalPaymentPrompt()
    {
        Ci2Config? config = _ci2KsConfig;
        // With no terminal keyboard path or a price of zero or less, a fixed Dutch sentence
        // without an amount is returned whatever the guest language.
        if (config?.TerminalKeyboardPath is null || config.PriceCents <= 0)
            return "Betaal bij de betaalautomaat om te starten.";
        string amount = FormatGuestEuro(config.PriceCents);
        return GuestStartupText(
            "Betaal " + amount + " bij de betaalterminal om te starten.",
            "Pay " + amount + " at the payment terminal to start.",
            "Zum Starten " + amount + " am Terminal bezahlen.",
            "Payez " + amount + " sur le terminal pour commencer.");
    }

    private string FormatGuestEuro(int cents)
    {
        // The fallback here is nl-NL, unlike GuestStartupText, which falls back to English;
        // English uses en-IE so the currency shown is still the euro.
        CultureInfo culture = CultureInfo.GetCultureInfo(GuestLanguage switch
        {
            "de" => "de-DE",
            "fr" => "fr-FR",
            "en" => "en-IE",
            _ => "nl-NL"
        });
        // Dividing by 100m stays in decimal, so 1250 cents becomes 12.50 exactly, and the "C"
        // format adds the culture's euro symbol and decimal separator, a comma for de-DE.
        return (cents / 100m).ToString("C", culture);
    }

    /// <summary>
    /// Writes the overlay detail line and progress bar; it does nothing unless the state is
    /// Updating and both controls exist.
    /// </summary>
    private void RefreshGuestStartupProgress()
    {
        if (_guestStartupState != GuestStartupState.Updating ||
            _guestStartupDetail is null ||
            _guestStartupProgress is null)
        {
            return;
        }

        OfflinePrepareSnapshot prepare = OfflinePrepareState.Current;
        // Prepare progress only counts when it concerns this screen: either native design restarts
        // are enabled and no guest index is prepared for the current config fingerprint, or config
        // sync is waiting on preparing_assets for a config candidate.
        bool nativePrintPrepare = RestartsForNativeDesignUpdates &&
            !HasPreparedGuestIndex(_config.ConfigFingerprint);
        bool configPrepare = ConfigSync?.State.PendingReason == "preparing_assets" &&
            prepare.Trigger == "config_candidate";
        bool prepareRunning = prepare.Running && (nativePrintPrepare || configPrepare);
        // A file count is only used in the assets stage with a positive total, which also keeps
        // the bar's Maximum above zero below.
        bool detailed = prepareRunning && prepare.Stage == "assets" && prepare.FilesTotal > 0;
        // Camera wording is a fallback used only when no prepare stage text applies; image-quality
        // setup takes precedence over the other camera steps.
        string? fallback = _cameraQualityInProgress
            ? GuestStartupText(
                "Beeldkwaliteit instellen.",
                "Setting image quality.",
                "Bildqualität einstellen.",
                "Réglage de la qualité d’image.")
            : _cameraInitializationPending || _cameraRefreshInProgress ||
              _cameraStartInProgress
                ? GuestStartupText(
                    "Camera voorbereiden.",
                    "Getting the camera ready.",
                    "Kamera vorbereiten.",
                    "Préparation de la caméra.")
                : null;
        // Unknown stage names give null, so the text falls through to the camera fallback or the
        // generic lines.
        string? stageText = prepareRunning
            ? prepare.Stage switch
            {
                "bundle" => GuestStartupText(
                    "Lokale bestanden openen.",
                    "Opening local files.",
                    "Lokale Dateien werden geöffnet.",
                    "Ouverture des fichiers locaux."),
                "endpoint" => GuestStartupText(
                    "Instellingen ophalen.",
                    "Getting booth settings.",
                    "Einstellungen werden abgerufen.",
                    "Récupération des paramètres."),
                "parse" or "assets" or "verify" or "activate" => GuestStartupText(
                    "Bestanden worden gecontroleerd.",
                    "Checking files.",
                    "Dateien werden geprüft.",
                    "Vérification des fichiers."),
                _ => null
            }
            : null;
        // Order of precedence: file count, stage text, camera text, "getting booth settings" while
        // the first config response is awaited, then the generic welcome-screen text.
        _guestStartupDetail.Text = detailed
            ? GuestStartupText(
                $"{prepare.FilesDone} van {prepare.FilesTotal} bestanden",
                $"{prepare.FilesDone} of {prepare.FilesTotal} files",
                $"{prepare.FilesDone} von {prepare.FilesTotal} Dateien",
                $"{prepare.FilesDone} fichiers sur {prepare.FilesTotal}")
            : stageText ?? fallback ?? (ConfigSync?.WaitingForFirstResponse == true
                ? GuestStartupText(
                    "Instellingen ophalen.",
                    "Getting booth settings.",
                    "Einstellungen werden abgerufen.",
                    "Récupération des paramètres.")
                : GuestStartupText(
                    "Gastscherm voorbereiden.",
                    "Getting the welcome screen ready.",
                    "Startbildschirm wird vorbereitet.",
                    "Préparation de l’écran d’accueil."));
        // Without a file count the bar is indeterminate at 0 of 100; with 3 of 12 files done it
        // shows Maximum 12 and Value 3.
        _guestStartupProgress.IsIndeterminate = !detailed;
        _guestStartupProgress.Maximum = detailed ? prepare.FilesTotal : 100;
        _guestStartupProgress.Value = detailed ? prepare.FilesDone : 0;
    }

    /// <summary>
    /// Recomputes the whole guest screen: design rebuild when needed, layer visibility, startup
    /// state, band message, dock sizing and the QR band.
    /// </summary>
    private void UpdateGuestStage()
    {
        // When the guest design is not owned here, all guest layers and the overlay are hidden and
        // the state is Ready. Clearing _designKey forces a rebuild on the next owned pass, and the
        // bumped generation no longer matches the one passed to earlier canvas builds and asset
        // checks.
        if (!GuestDesignOwned)
        {
            if (_designKey is not null)
            {
                _designKey = null;
                _welcomeGeneration++;
            }
            if (_welcomeLayer is not null)
                _welcomeLayer.Visibility = Visibility.Collapsed;
            if (_stageLayer is not null)
                _stageLayer.Visibility = Visibility.Collapsed;
            if (_paymentDock is not null)
                _paymentDock.Visibility = Visibility.Collapsed;
            _guestStartupState = GuestStartupState.Ready;
            _guestStartupProgressTimer?.Stop();
            if (_guestStartupOverlay is not null)
                _guestStartupOverlay.Visibility = Visibility.Collapsed;
            return;
        }
        EnsureGuestLayers();
        NativeGuestLayer.Visibility = Visibility.Collapsed;
        double width = BoothRoot.ActualWidth;
        double height = BoothRoot.ActualHeight;
        // Before layout gives BoothRoot a size there is nothing to measure, so the pass stops once
        // the layers exist.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        string format = WelcomeDesignParser.FormatFor(width, height);
        double dockHeight = height * WelcomePaymentDock.HeightFraction(format);
        // The QR side is the smallest of 184, 19% of the short side and 84% of the dock height; at
        // 1920x1080, 0.19×1080 is 205.2, so the side is 184 unless the dock is shorter than about
        // 219.
        double qrSide = Math.Min(184, Math.Min(Math.Min(width, height) * 0.19,
            dockHeight * 0.84));
        // Owner ids, config and guest hashes, format, QR payment and size rounded to whole pixels
        // make up the key; any change rebuilds the design, and an unchanged key skips parsing
        // entirely.
        string signature = $"{_config.OwnerTenantId}|{_config.OwnerDeviceId}|{_config.OwnerEnrollmentId}|{_config.ConfigFingerprint}|{_config.GuestSha256}|{format}|{QrPaymentConfigured}|{Math.Round(width)}x{Math.Round(height)}";
        if (signature != _designKey)
        {
            _designKey = signature;
            _stagePhaseKey = null;
            _animatedCountdown = null;
            // A fresh generation tags this build, and the asset flags and counters are reset so
            // checks for the new design start from zero.
            int generation = ++_welcomeGeneration;
            _welcomeLayer!.Children.Clear();
            _missingDesignAssets = Array.Empty<string>();
            _designAssetsPending = true;
            _designImageLoads = 0;
            _designImageFailed = false;
            NativeCaptureModes.Decision camera = CaptureModes;
            _designSet = WelcomeDesignParser.ParseSet(
                _config.GuestJson,
                format,
                camera.Assigned.ToArray(),
                camera.StartableModes.ToArray());
            // Without a welcome design, guest start stays blocked; pending is cleared so nothing
            // waits on assets that will never load.
            if (_designSet?.Welcome is null)
            {
                AppendRuntimeLog("Startscherm ontbreekt: gaststart geblokkeerd tot een toegewezen lokaal startscherm beschikbaar is.");
                _designAssetsPending = false;
            }
            WelcomeDesign? welcomeDesign = _designSet?.Welcome;
            if (welcomeDesign is not null)
            {
                if (welcomeDesign.UnsupportedTypes.Count > 0)
                {
                    AppendRuntimeLog($"Startscherm: onbekende lagen niet getekend: {string.Join(", ", welcomeDesign.UnsupportedTypes)}");
                }
                // While a prepared design is awaited, no canvas is built and _designAssetsPending
                // stays true.
                if (!WaitingForPreparedDesign)
                {
                    BuildDesignCanvas(_welcomeLayer, welcomeDesign, width, height, true, generation);
                    CheckDesignAssetsAsync(_designSet!, generation);
                }
            }
        }

        // With the design stage inactive everything is hidden; the overlay shows Updating while a
        // config update blocks start and has not failed, otherwise Unavailable.
        if (!DesignStageActive)
        {
            _welcomeLayer!.Visibility = Visibility.Collapsed;
            _stageLayer!.Visibility = Visibility.Collapsed;
            _paymentDock!.Visibility = Visibility.Collapsed;
            _welcomeClock?.Stop();
            NativeGuestLayer.Visibility = Visibility.Collapsed;
            GuestStartupState inactiveStartup = GuestConfigUpdateBlocksStart && !GuestConfigUpdateFailed
                ? GuestStartupState.Updating
                : GuestStartupState.Unavailable;
            UpdateGuestStartupOverlay(inactiveStartup, width, height);
            UpdateNativeServiceEntry();
            return;
        }

        GuestDesignSet? designSet = _designSet;
        // The welcome design shows while idle, preparing or paying, or during a native start
        // config refresh; other phases show the stage layer instead.
        bool designActive = _nativeStartConfigRefreshing ||
            _guestPhase is GuestPhase.Idle or GuestPhase.Prepare or GuestPhase.Payment;
        NativeGuestLayer.Visibility = Visibility.Collapsed;
        _welcomeLayer!.Visibility = designActive
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Touches reach the welcome only in Idle or Payment, never during a config refresh or
        // while the terminal payment lock is on.
        _welcomeLayer.IsHitTestVisible = !_nativeStartConfigRefreshing &&
            (_guestPhase is GuestPhase.Idle or GuestPhase.Payment) &&
            !Cash2GuestLocked;
        if (designActive)
        {
            _welcomeClock?.Start();
        }
        else
        {
            _welcomeClock?.Stop();
        }

        NativeCaptureModes.Decision capture = CaptureModes;
        // Outside the design phases the state is Ready here; inside them StartupPresentation.Guest
        // combines block status, capture startability, camera busy flags and every hard block such
        // as maintenance or an admin block.
        GuestStartupState startup = designActive
            ? StartupPresentation.Guest(_guestPhase == GuestPhase.Blocked || !capture.Startable, capture.Startable,
                _cameraInitializationPending || _cameraRefreshInProgress || _cameraStartInProgress || _cameraQualityInProgress,
                _runtimeBlocked || PrintFaultBlocked || _noPhysicalGuestScreen || _config.Config.Maintenance || _config.Config.SessionsBlocked || AdminBlock.Blocked || ServerUnpairPending)
            : GuestStartupState.Ready;
        // A welcome that is not ready replaces any state other than Temporary; missing assets, a
        // failed image or a missing prepared index count as failure once loading has stopped.
        if (designActive && !GuestWelcomeReady && startup != GuestStartupState.Temporary)
            startup = StartupPresentation.Screen(true, GuestWelcomeLoading,
                _missingDesignAssets.Count > 0 || _designImageFailed ||
                (!GuestWelcomeLoading && RestartsForNativeDesignUpdates &&
                    !HasPreparedGuestIndex(_config.ConfigFingerprint)));
        // In the pre-session phases and Error, unless a retained guest start applies, a blocking
        // config update wins (Temporary if it failed, else Updating); otherwise a Ready state can
        // still fall to Temporary on connection blocks or to the print-readiness result.
        if (!RetainedGuestStart &&
            _guestPhase is GuestPhase.Idle or GuestPhase.Prepare or GuestPhase.Payment or GuestPhase.Error)
        {
            if (GuestConfigUpdateBlocksStart && CanStartSession)
            {
                startup = GuestConfigUpdateFailed
                    ? GuestStartupState.Temporary
                    : GuestStartupState.Updating;
            }
            else if (startup == GuestStartupState.Ready)
            {
                startup = GuestConnectionBlocksStart
                    ? GuestStartupState.Temporary
                    : NativeGuestPrintReadiness();
            }
        }
        UpdateGuestStartupOverlay(startup, width, height);
        // Band message priority: terminal prompt, calm message when blocked, session text when
        // paying without QR, calm message when capture is not startable, else no band.
        string? message = Cash2GuestLocked
            ? TerminalPaymentPrompt()
            : _guestPhase == GuestPhase.Blocked
                ? GuestCalmMessage
                : _guestPhase == GuestPhase.Payment && !QrPaymentConfigured
                    ? Join(SessionTitleText.Text, RuntimeDescriptionText.Text)
                    : !capture.Startable ? GuestCalmMessage : null;
        // The detail only feeds the log, and it is written only when it changes, so repeated
        // passes do not repeat the same line.
        string? detail = _guestPhase == GuestPhase.Blocked
            ? Join(SessionTitleText.Text, RuntimeDescriptionText.Text)
            : !CaptureModes.Startable
                ? "opnamevorm niet startbaar"
                : _missingDesignAssets.Count > 0
                    ? $"ontwerpbestanden ontbreken ({_missingDesignAssets.Count})"
                    : null;
        if (detail != _lastGuestHiddenDetail)
        {
            _lastGuestHiddenDetail = detail;
            if (detail is not null)
            {
                AppendRuntimeLog($"Gastscherm rustig gehouden: {detail}");
            }
        }
        _welcomeBandText!.Text = message ?? "";
        // The band is hidden whenever the overlay is up, even if a message exists.
        _welcomeBand!.Visibility = message is null || startup != GuestStartupState.Ready
            ? Visibility.Collapsed : Visibility.Visible;
        _bandQr!.Width = _bandQr.Height = qrSide;
        double shortSide = Math.Min(width, height);
        _paymentDock!.Height = dockHeight;
        _paymentDock.Padding = new Thickness(width * 0.025, 0, width * 0.025, 0);
        // Fonts scale with the short side, are capped at 44, 25 and 20, and never drop below 1.
        _bandQrAmount!.FontSize = Math.Max(1, Math.Min(shortSide * 0.043, 44));
        _bandQrAmount.Margin = new Thickness(width * 0.02, 0, 0, 0);
        _bandQrOffer!.FontSize = Math.Max(1, Math.Min(shortSide * 0.026, 25));
        _bandQrStatus!.FontSize = Math.Max(1, Math.Min(shortSide * 0.020, 20));
        // Dock background, border and text colours come from the welcome design's payment dock
        // settings.
        WelcomePaymentDock dock = designSet!.Welcome.PaymentDock;
        _paymentDock.Background = WelcomeBrush(dock.BackgroundColor);
        _paymentDock.BorderBrush = WelcomeBrush(dock.BorderColor);
        _bandQrAmount.Foreground =
            _bandQrOffer.Foreground =
            _bandQrStatus.Foreground = WelcomeBrush(dock.TextColor);
        // This runs after the overlay has stored _guestStartupState, which the QR band checks.
        UpdatePaymentQrInBand();
        _stageLayer!.Visibility = designActive ? Visibility.Collapsed : Visibility.Visible;
        if (!designActive)
        {
            RenderStage(designSet, width, height);
        }
    }

    /// <summary>
    /// Joins the non-blank parts with one space; when both are blank the result is an empty string.
    /// </summary>
    private static string Join(string a, string b) =>
        string.Join(" ", new[] { a, b }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Stores the final startup state and renders the overlay for it, turning a long
    /// retained-checkout wait into Temporary.
    /// </summary>
    private void UpdateGuestStartupOverlay(GuestStartupState state, double width, double height)
    {
        // While sync keeps a retained checkout or QR, Updating lasting 30000 ms of TickCount64
        // becomes Temporary; the start time is cleared only when the retained reason goes away, so
        // a later Updating counts from the first one.
        bool retainedCheckout = ConfigSync is { TransportUnavailable: false } sync &&
            (sync.State.PendingReason == "payment_checkout_retained" ||
             sync.State.PendingReason == "payment_qr_retained");
        if (!retainedCheckout)
        {
            _retainedCheckoutStartupSince = null;
        }
        else if (state == GuestStartupState.Updating)
        {
            _retainedCheckoutStartupSince ??= Environment.TickCount64;
            if (Environment.TickCount64 - _retainedCheckoutStartupSince.Value >= 30000)
            {
                state = GuestStartupState.Temporary;
            }
        }
        // The state is stored before the control checks, so the QR band sees it even when the
        // overlay controls do not exist.
        _guestStartupState = state;
        if (_guestStartupOverlay is null || _guestStartupContent is null ||
            _guestStartupMessage is null || _guestStartupDetail is null ||
            _guestStartupProgress is null)
        {
            return;
        }

        _guestStartupOverlay.Visibility = state == GuestStartupState.Ready
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (state == GuestStartupState.Ready)
        {
            _guestStartupProgressTimer?.Stop();
            if (!_guestWelcomeReportedReady && _guestPhase == GuestPhase.Idle &&
                GuestWelcomeReady && !ServiceMenuOpenAnywhere)
            {
                _guestWelcomeReportedReady = true;
                AppendRuntimeLog("Gastscherm gereed: lokaal startscherm actief.");
            }
            return;
        }

        // While the overlay is visible, the welcome layer takes no touches.
        _welcomeLayer!.IsHitTestVisible = false;
        bool updating = state == GuestStartupState.Updating;
        _guestStartupBackdrop!.Visibility = updating ? Visibility.Visible : Visibility.Collapsed;
        _guestStartupFooter!.Visibility = updating ? Visibility.Visible : Visibility.Collapsed;
        // unit is 1% of the short side clamped to 4..12; at 1080 it is 10.8, giving message 47.52
        // clamped to 32 and detail 29.16 clamped to 20, while at 600 it gives 26.4 and 16.2.
        double unit = Math.Clamp(Math.Min(width, height) / 100, 4, 12);
        _guestStartupContent.Width = Math.Min(560, width * 0.82);
        _guestStartupMessage.Text = updating
            ? GuestStartupText(
                "Booth wordt opgestart…",
                "Starting the booth…",
                "Die Booth wird gestartet…",
                "Démarrage de la borne…")
            : GuestStartupText(
                "Tijdelijk niet beschikbaar",
                "Temporarily unavailable",
                "Vorübergehend nicht verfügbar",
                "Temporairement indisponible");
        _guestStartupMessage.FontSize = Math.Clamp(unit * 4.4, 24, 32);
        _guestStartupDetail.FontSize = Math.Clamp(unit * 2.7, 16, 20);
        _guestStartupDetail.Visibility = Visibility.Visible;
        _guestStartupProgress.Visibility = updating ? Visibility.Visible : Visibility.Collapsed;
        // Updating shows live progress and starts the timer; Temporary and Unavailable stop it and
        // show the localised help text instead.
        if (updating)
        {
            RefreshGuestStartupProgress();
            _guestStartupProgressTimer?.Start();
            return;
        }

        _guestStartupProgressTimer?.Stop();
        _guestStartupDetail.Text = StartupPresentation.GuestHelp(GuestLanguage);
    }

    /// <summary>
    /// True only for a paid payment whose method is "qr".
    /// </summary>
    private bool QrPaymentConfigured =>
        _config.Experience?.Payment is { Paid: true, Method: "qr" };

    /// <summary>
    /// Shows the payment dock with the QR, amount, offer and status when walk-up QR payment can be
    /// used now.
    /// </summary>
    private void UpdatePaymentQrInBand()
    {
        if (_paymentDock is null || _bandQr is null || _bandQrAmount is null ||
            _bandQrOffer is null || _bandQrStatus is null)
        {
            return;
        }

        // Every condition must hold: QR configured, overlay Ready, Idle or Payment phase, session
        // startable, camera ready, no service menu open, and transport not known to be down.
        bool show = QrPaymentConfigured &&
                    _guestStartupState == GuestStartupState.Ready &&
                    _guestPhase is GuestPhase.Idle or GuestPhase.Payment &&
                    CanStartSession
                    && _cameraReady
                    && !ServiceMenuOpenAnywhere
                    && ConfigSync?.TransportUnavailable != true;
        _paymentDock.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
        {
            // Hidden rather than Collapsed keeps the QR's space in the dock layout.
            _bandQr.Visibility = Visibility.Hidden;
            return;
        }

        int? displayedAmount = NativePaymentDisplayAmount;
        string? paymentIntent = _nativeQrIntent;
        // The QR only shows when the native QR image is visible for the same intent that is marked
        // as the open one, no cancel is pending, and the amount is positive.
        bool qrMatchesIntent = paymentIntent is not null &&
            _visibleOpenPaymentIntent == paymentIntent &&
            !_nativeQrCancelRequested &&
            NativeQrImage.Source is not null &&
            NativeQrImage.Visibility == Visibility.Visible &&
            displayedAmount is > 0;
        _bandQr.Visibility = qrMatchesIntent ? Visibility.Visible : Visibility.Hidden;
        // When the design has its own sized paymentQr block, the dock is collapsed in favour of
        // that block.
        if (qrMatchesIntent && _designSet?.Welcome is
            { Blocks: var blocks } &&
            blocks.Any(block => block.Type == "paymentQr" &&
                                block.W > 0 && block.H > 0))
        {
            _paymentDock.Visibility = Visibility.Collapsed;
        }
        if (qrMatchesIntent)
        {
            _lastShownOpenPaymentIntent = _nativeQrIntent;
        }
        _bandQrAmount.Visibility = displayedAmount is > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        _bandQrAmount.Text = displayedAmount is > 0
            ? FormatGuestEuro(displayedAmount.Value)
            : "";
        // Known product ids get a named offer; any other id, or no plan, yields null and generic
        // wording.
        string? offerText = _nativeGuestPlan?.Selection.ProductId switch
        {
            "two_strips_cut" => GuestStartupText("Twee fotostrips", "Two photo strips", "Zwei Fotostreifen", "Deux bandes photo"),
            "single_full_photo_4x6" => GuestStartupText("Eén grote foto", "One large photo", "Ein großes Foto", "Une grande photo"),
            _ => null
        };
        // With print and QR active the offer gains "+ digital photos" or reads "digital photos and
        // prints"; print alone gives the offer or "printed photos"; without print it is a digital
        // session.
        _bandQrOffer.Text = _config.Experience?.Outputs is { PrintActive: true } outputs
            ? outputs.QrActive
                ? offerText is not null
                    ? offerText + GuestStartupText(
                        " + digitale foto's",
                        " + digital photos",
                        " + digitale Fotos",
                        " + photos numériques")
                    : GuestStartupText("Digitale foto's en afdrukken", "Digital photos and prints", "Digitale Fotos und Ausdrucke", "Photos numériques et imprimées")
                : offerText ?? GuestStartupText("Geprinte foto's", "Printed photos", "Gedruckte Fotos", "Photos imprimées")
            : GuestStartupText("Digitale fotosessie", "Digital photo session", "Digitale Fotosession", "Séance photo numérique");
        // Status priority: native QR status while an intent exists, paid_review only until
        // _nextWalkUpQrAt, sync pending, any other error as a retry notice, then either preparing
        // the code or the tap-Start hint.
        _bandQrStatus.Text = _nativeQrIntent is not null && !string.IsNullOrWhiteSpace(NativeQrStatusText.Text)
            ? NativeQrStatusText.Text
            : _walkUpQrError == "paid_review" && DateTimeOffset.UtcNow < _nextWalkUpQrAt
            ? GuestStartupText("Betaling ontvangen. Vraag een medewerker om hulp.", "Payment received. Please ask a staff member for help.", "Zahlung erhalten. Bitte wende dich an das Personal.", "Paiement reçu. Veuillez demander de l’aide au personnel.")
            : _walkUpQrError == "previous_session_sync_pending"
                ? GuestStartupText("Bijna klaar voor de volgende sessie.", "Almost ready for the next session.", "Fast bereit für die nächste Sitzung.", "Presque prêt pour la prochaine séance.")
                : _walkUpQrError is not null
                ? GuestStartupText("Betalen is tijdelijk niet beschikbaar. De booth probeert het opnieuw.", "Payment is temporarily unavailable. The booth will retry.", "Zahlung ist vorübergehend nicht möglich. Die Booth versucht es erneut.", "Le paiement est temporairement indisponible. La borne réessaie.")
                : WalkUpQrAvailable
                    ? GuestStartupText("Betaalcode wordt klaargezet.", "Preparing your payment code.", "Zahlungscode wird vorbereitet.", "Préparation du code de paiement.")
                    : GuestStartupText("Tik op Start om je sessie te kiezen en te betalen.", "Tap Start to choose your session and pay.", "Tippe auf Start, um deine Sitzung zu wählen und zu bezahlen.", "Touchez Démarrer pour choisir votre séance et payer.");
    }
}
