/*
 * Runs a self-test of the booth's service menu, and loads and draws the payment history shown
 * inside it. The test creates a throwaway PIN store in a temp directory. It then checks refused
 * and accepted openings, stale-result and config-change fences, topic search, real rendering and a
 * timed soak. Each outcome is added to one step list, written as JSON before the app shuts down
 * with exit code 0 or 2. The payment code gets a grant with the PIN and stores it with its
 * opening, and later refreshes reuse that pair. After each await, a fence check drops results that
 * arrive once the opening or config has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CydaTro.Core.Runtime;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>
    /// A null prompt counts as inactive through the property pattern; a cancelled token source also
    /// counts as inactive.
    /// </summary>
    internal bool ServicePinPromptActive =>
        _servicePinPrompt is { IsCancellationRequested: false };
    /// <summary>
    /// The per-user store is created lazily on first use. Once the smoke run assigns
    /// _servicePinStore directly, this returns the fixture store instead.
    /// </summary>
    private ServicePinStore PinStore =>
        _servicePinStore ??= ServicePinStore.ForCurrentUser(Path.Combine(AppPaths.DataDirectory, "service-pin.bin"));

    /// <summary>
    /// Synthetic service-menu exerciser (test fixtures only): verifies the service PIN through
    /// the production store, opens the panel through the production paths, and holds it for a
    /// configurable soak period while forcing ticks.
    /// Every observable phase change is recorded to <paramref name="reportPath"/>.
    /// </summary>
    private async Task RunServicePanelSmokeAsync(string reportPath)
    {
        var steps = new List<object>();
        string? failure = null;
        // Every check is added to steps. failure keeps only the first failing name, because ??=
        // never overwrites it, and that value alone decides the exit code.
        void Step(string name, bool ok, object? detail = null)
        {
            steps.Add(new { name, ok, detail });
            if (!ok) failure ??= name;
        }
        // Each run gets its own directory, named with a GUID in "N" format (32 hex digits, no
        // dashes). It is removed in the finally block.
        var dir = Path.Combine(Path.GetTempPath(), "torrinia-service-smoke-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            // The upper bound of GetInt32 is exclusive, so the PIN is a six-digit number from
            // 100000 to 999998.
            var rng = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 999999);
            var pin = rng.ToString();
            var salt = System.Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            // PBKDF2-SHA256 runs over the UTF-8 PIN, using the UTF-8 bytes of the hex salt string
            // as salt, for 100000 iterations and 32 bytes. The result is lowercase hex, matching
            // the algorithm name and iteration count given to the verifier below.
            var hash = System.Convert.ToHexString(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
                System.Text.Encoding.UTF8.GetBytes(pin), System.Text.Encoding.UTF8.GetBytes(salt),
                100000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32)).ToLowerInvariant();
            var scope = ServicePinScope.Create("smoke-device", "smoke-tenant", Environment.UserName);
            // The fixture store lives in the temp directory and replaces whatever PinStore would
            // have created for the current user.
            _servicePinStore = new ServicePinStore(Path.Combine(dir, "service-pin.bin"),
                b => b, b => b); // identity protector
            _servicePinStore.Save(new ServicePinVerifier("pbkdf2-sha256", 100000, salt, hash),
                ServicePinAttemptState.Fresh, scope);
            // Both overrides must be in place before the first verification call, so that every
            // call uses the fixture scope.
            _servicePinScopeOverride = scope;
            _servicePinSkipRefresh = true; // no device token in the fixture run
            // Pushes a web UI state that claims the menu is open. After a 300 ms pause, the step
            // passes only if the panel is still closed.
            HandleWebUiState(JsonDocument.Parse("{\"serviceMenuOpen\":true}").RootElement);
            await Task.Delay(300);
            Step("spoofed_ui_state_does_not_open", !IsServicePanelOpen());
            // Opening from the web without a PIN must be refused.
            var open = await OpenServiceMenuFromWebAsync(
                JsonDocument.Parse("{}").RootElement);
            Step("web_open_without_pin_refused", !IsServicePanelOpen(),
                JsonSerializer.Serialize(open));
            HandleWebUiState(JsonDocument.Parse("{\"serviceMenuOpen\":false}").RootElement);
            using (var cts = new CancellationTokenSource())
            {
                // The wrong PIN always differs from the real one: if the generated PIN happens to
                // be 111111, 222222 is used instead.
                var wrong = await VerifyServicePinAndOpenAsync(pin == "111111" ? "222222" : "111111",
                    "smoke", cts.Token);
                Step("wrong_pin_refused", wrong.Result != ServicePinResult.Opened && !IsServicePanelOpen(),
                    wrong.Result.ToString());
            }
            using (var cts = new CancellationTokenSource())
            {
                // The token is cancelled before the call. Either a thrown
                // OperationCanceledException or a result other than Opened passes, as long as the
                // panel stays closed.
                cts.Cancel();
                bool opened = false;
                try
                {
                    var cancelled = await VerifyServicePinAndOpenAsync(pin, "smoke", cts.Token);
                    opened = cancelled.Result == ServicePinResult.Opened;
                }
                catch (OperationCanceledException)
                {
                    // expected
                }
                Step("cancelled_prompt_never_opens", !opened && !IsServicePanelOpen());
            }
            using (var cts = new CancellationTokenSource())
            {
                var ok = await VerifyServicePinAndOpenAsync(pin, "smoke", cts.Token);
                Step("correct_pin_opens_panel", ok.Result == ServicePinResult.Opened && IsServicePanelOpen(),
                    ok.Result.ToString());
            }
            // Passing Step lets those fixture checks land in the same report and take part in the
            // first-failure rule.
            await RunServiceStatusFixtureStepsAsync(Step);
            // The fence is captured while the panel is open from the correct PIN. A missing fence
            // throws, and the catch below records that as "exception".
            var fence = CaptureServiceDeviceFence() ?? throw new InvalidOperationException("service_fence_missing");
            // began signals that the network callback is running, and release holds it until the
            // panel has been reopened. RunContinuationsAsynchronously stops SetResult from running
            // the awaiting code inline.
            var began = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var late = RunNetworkUiAsync(async captured =>
            {
                began.SetResult();
                await release.Task;
                return "old-result";
            });
            await began.Task;
            // A reopening is forced between the start and end of the network call. The step then
            // needs three things: "old-result" must not replace "new-opening", the busy counter
            // must be back at 0, and the earlier fence must no longer be current.
            _serviceOpen.Opened();
            ServiceNetworkResultText.Text = "new-opening";
            release.SetResult();
            await late;
            Step("service_late_network_result_refused", ServiceNetworkResultText.Text == "new-opening" &&
                 _networkBusy == 0 && !IsCurrentServiceDeviceOperation(fence));
            var fence2 = CaptureServiceDeviceFence() ?? throw new InvalidOperationException("service_fence_missing");
            // _config is swapped only briefly to a config with another owner, to check that the
            // fence depends on config. It is then restored so later steps run against the real
            // config.
            var previousConfig = _config;
            _config = SmokeFixtureConfig("other-owner");
            Step("service_config_change_refuses_old_action", !IsCurrentServiceDeviceOperation(fence2));
            _config = previousConfig;
            // Puts the network controls back in their idle state before the search checks.
            ServiceNetworkButtons.IsEnabled = true;
            ServiceNetworkProgress.Visibility = Visibility.Collapsed;
            // This search term must leave the design button visible and collapse the network
            // button. Clearing the text must make the network button visible again.
            ServiceTopicSearch.Text = "fotostrip";
            var designButton = ServiceSectionNav.Children.OfType<Button>()
                .First(button => (button.Tag as string) == "SecDesign");
            var networkButton = ServiceSectionNav.Children.OfType<Button>()
                .First(button => (button.Tag as string) == "SecNetwork");
            Step("service_search_finds_design_topic",
                designButton.Visibility == Visibility.Visible &&
                networkButton.Visibility == Visibility.Collapsed);
            ServiceTopicSearch.Text = "";
            Step("service_search_clear_restores_navigation",
                networkButton.Visibility == Visibility.Visible);
            // The design topic is selected first. The active-design text must then be visible and
            // contain "Startscherm:".
            SelectServiceTopic("SecDesign");
            RefreshActiveDesignService();
            Step("active_design_visible",
                ServiceActiveDesignText.IsVisible &&
                ServiceActiveDesignText.Text.Contains("Startscherm:"),
                ServiceActiveDesignText.Text);
            // The cut card must be genuinely rendered just like every other section.
            SelectServiceTopic("SecPrinter");
            // The mode combo is checked at its current index. Index 1 is then selected before the
            // paper combo is checked, and the original index is restored so the test leaves the
            // setting unchanged.
            var modeR = await RenderedVisibleAsync(ServiceCutModeCombo);
            var originalChoice = ServiceCutModeCombo.SelectedIndex;
            ServiceCutModeCombo.SelectedIndex = 1;
            var paperR = await RenderedVisibleAsync(ServiceCutPaperCombo);
            ServiceCutModeCombo.SelectedIndex = originalChoice;
            Step("cut_card_visible", modeR.Rendered && paperR.Rendered,
                $"mode {modeR.Detail} | paper(booth_cuts) {paperR.Detail} | originalChoice={originalChoice} | confirm={ServiceCutConfirmCheck.Visibility}");
            // EVERY navigation button: visible AND enabled, and its target panel really visible.
            // Expander panels are collapsed at rest, so each topic is selected first — exactly
            // what a service user has to do.
            string[] expected =
            {
                "SecOverview", "SecDesign", "SecAi", "SecCamera", "SecPrinter", "SecReprint",
                "SecBluetooth", "SecPayments", "SecUploads", "SecNetwork", "SecMaintenance"
            };
            // Navigatie-knoppen die op hardware zonder geschikt apparaat BEWUST verborgen worden
            // (alleen tonen waar ze iets opleveren) — die horen niet "onzichtbaar" mee te tellen.
            var intendedHidden = new HashSet<string> { "SecBluetooth" };
            // Tag, visibility and enabled state are captured once, before any topic is selected in
            // the loop. The classification below therefore uses the state at that moment.
            var navButtons = ServiceSectionNav.Children.OfType<Button>()
                .Select(b => (Tag: b.Tag as string ?? "", Visible: b.IsVisible, Enabled: b.IsEnabled))
                .ToList();
            var problems = new List<string>();
            var hiddenByHardware = new List<string>();
            // Both the count (11 expected tags) and the exact order are compared. Each mismatch
            // becomes a problem entry rather than an early exit.
            if (navButtons.Count != expected.Length)
                problems.Add($"count={navButtons.Count}");
            // Vaste topic-volgorde.
            if (!navButtons.Select(t => t.Tag).SequenceEqual(expected))
                problems.Add("tags=" + string.Join(",", navButtons.Select(t => t.Tag)));
            // Each tag must name a FrameworkElement found through FindName. A visible button has
            // its topic selected, and then both the button and its target are checked. A hidden
            // button is accepted only if it is listed in intendedHidden and its target is hidden
            // too.
            foreach (var nav in navButtons)
            {
                if (FindName(nav.Tag) is not FrameworkElement target)
                {
                    problems.Add("target_missing=" + nav.Tag);
                    continue;
                }
                if (nav.Visible)
                {
                    SelectServiceTopic(nav.Tag);
                    if (!nav.Enabled) problems.Add("button_disabled=" + nav.Tag);
                    if (!target.IsVisible) problems.Add("target_hidden=" + nav.Tag);
                }
                else if (!intendedHidden.Contains(nav.Tag))
                    problems.Add("button_hidden=" + nav.Tag);
                else if (target.IsVisible) problems.Add("button_hidden_target_visible=" + nav.Tag);
                else hiddenByHardware.Add(nav.Tag);
            }
            // For example, 11 buttons with SecBluetooth hidden and no problems give "10 secties
            // ok; terecht verborgen: SecBluetooth". Otherwise the detail joins the problems with "
            // | ".
            Step("section_nav_visible", ServiceSectionNav.IsVisible && problems.Count == 0,
                problems.Count == 0
                    ? $"{navButtons.Count - hiddenByHardware.Count} secties ok" +
                      (hiddenByHardware.Count > 0
                          ? "; terecht verborgen: " + string.Join(",", hiddenByHardware)
                          : "")
                    : string.Join(" | ", problems));
            SelectServiceTopic("SecOverview");
            // soak: the panel must stay open for the whole hold despite forced ticks
            var started = DateTimeOffset.UtcNow;
            var tick = 0;
            // Each tick pushes a closed-menu web state, applies a new config named after the tick,
            // kicks config sync and waits 5 s. It then requires the panel to still be open,
            // recording a failure and stopping at the first close.
            while (DateTimeOffset.UtcNow - started < TimeSpan.FromSeconds(ServicePanelSmokeHoldSeconds))
            {
                tick++;
                HandleWebUiState(JsonDocument.Parse(
                    "{\"serviceMenuOpen\":false,\"guestSessionActive\":false}").RootElement);
                ApplyRemoteConfig(SmokeFixtureConfig("smoke-" + tick));
                ConfigSync?.Kick();
                await Task.Delay(TimeSpan.FromSeconds(5));
                if (!IsServicePanelOpen())
                {
                    Step("panel_stays_open_through_ticks", false, "closed at tick " + tick);
                    break;
                }
            }
            // The final soak step is only added when nothing has failed so far. It needs at least
            // 60 s held, so a hold setting below 60 fails it; a 60 s hold runs about 12 ticks.
            var heldSeconds = (DateTimeOffset.UtcNow - started).TotalSeconds;
            if (failure == null)
                Step("panel_stays_open_through_ticks", IsServicePanelOpen() && heldSeconds >= 60,
                    $"{heldSeconds:F0}s, {tick} ticks");
            // Closes through the same click handler as the close button, then allows 300 ms before
            // checking.
            CloseService_Click(this, new RoutedEventArgs());
            await Task.Delay(300);
            Step("explicit_close_closes", !IsServicePanelOpen());
        }
        catch (Exception ex)
        {
            // Only the exception type name is recorded, and it becomes the first failure unless an
            // earlier step already failed.
            Step("exception", false, ex.GetType().Name);
        }
        finally
        {
            try
            {
                // Cleanup errors are swallowed so the report below is still written.
                Directory.Delete(dir, true);
            }
            catch
            {
            }
        }
        try
        {
            // A bare file name has an empty parent, and in that case no directory is created.
            var parent = Path.GetDirectoryName(reportPath);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            File.WriteAllText(reportPath,
                JsonSerializer.Serialize(new { failure, steps },
                    new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
        // Exit code 0 means every step passed and 2 means at least one failed. Shutdown happens
        // even if writing the report threw.
        Application.Current.Shutdown(failure == null ? 0 : 2);
    }

    /// <summary>True once the element has really been laid out and painted on screen.</summary>
    private async Task<(bool Rendered, string Detail)> RenderedVisibleAsync(FrameworkElement element)
    {
        // Expanders collapse their content; open every ancestor expander and jump to its topic
        // so the check reflects what a service user sees when they select the topic.
        DependencyObject? current = element;
        // Walks up through logical parents, falling back to visual parents. On the way it expands
        // each Expander and selects any service topic whose panel is an ancestor.
        while (current != null)
        {
            if (current is Expander exp) exp.IsExpanded = true;
            foreach (var (tag, panel) in _serviceTopics)
                if (ReferenceEquals(current, panel)) SelectServiceTopic(tag);
            current = LogicalTreeHelper.GetParent(current) ?? VisualTreeHelper.GetParent(current);
        }
        // Makes up to 20 attempts, each yielding at Render and then Loaded priority so layout can
        // run. Between attempts it waits 50 ms, so the delays add up to at most about one second.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            UpdateLayout();
            element.BringIntoView();
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            if (element.IsVisible && element.ActualWidth > 0 && element.ActualHeight > 0 &&
                PresentationSource.FromVisual(element) != null)
                break;
            await Task.Delay(50);
        }
        var inWindow = false;
        try
        {
            // Maps the element's bounds into window coordinates. TransformToAncestor throws
            // InvalidOperationException when the element is not under this window, which is
            // treated as not in the window.
            var topLeft = element.TransformToAncestor(this)
                .TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            inWindow = topLeft.Width > 0 && topLeft.Height > 0 &&
                       topLeft.IntersectsWith(new Rect(0, 0, ActualWidth, ActualHeight));
        }
        catch (InvalidOperationException)
        {
            inWindow = false;
        }
        // Visibility and size are checked again after the loop, whether or not it broke early.
        // PresentationSource is used only to end the loop and is not part of this result.
        var rendered = element.IsVisible && element.ActualWidth > 0 && element.ActualHeight > 0 && inWindow;
        return (rendered,
            $"visible={element.IsVisible} size={element.ActualWidth:0}x{element.ActualHeight:0} inWindow={inWindow}");
    }

    /// <summary>The enrolled device+tenant in effect right now.
    /// Returns null when the enrollment state cannot be read, so a PIN can never be
    /// committed under an unknown scope.</summary>
    private static async Task<ServicePinScope?> CurrentServicePinScopeAsync(CancellationToken ct)
    {
        try
        {
            var db = new LocalDatabase();
            await db.InitializeAsync(ct);
            var state = await new EnrollmentStateStore(db).LoadAsync(ct);
            return ServicePinScope.Create(state?.DeviceId, state?.TenantId,
                Environment.UserDomainName + "\\" + Environment.UserName);
        }
        catch
        {
            // Any failure, cancellation included, gives null rather than a scope.
            return null;
        }
    }
    /// <summary>Obtains a payment-service grant with the service PIN and loads the payment history.</summary>
    private async Task AuthorizeServicePaymentHistoryAsync(ServiceMenuGrant opening, string pin)
    {
        // Only a current opening made through the local desktop PIN may request a payment grant.
        // Any other opening returns without changing the status text.
        if (!IsCurrentServiceOpening(opening) ||
            opening.Origin != ServiceMenuAccessOrigin.WebDesktopLocalPin) return;
        // The fence holds the opening, the config and the current open state, and it is checked
        // after every await that follows.
        var fence = new ServiceOperationFence(opening, _config, _serviceOpen.Current);
        ServicePaymentHistoryStatusText.Text = "Betalingen worden opgehaald…";
        try
        {
            var ct = _remoteCommandLifetime.Token;
            // The config owner is captured before the remote call. The grant is used only after
            // owner.VerifyAsync has run and the fence still holds.
            var owner = await ConfigRequestOwner.CaptureAsync(NativeDatabase, ct);
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            var grant = await GetNativeSessionApi().AuthorizePaymentServiceAsync(pin, ct);
            await owner.VerifyAsync(NativeDatabase, active: true, ct);
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            // The grant and its opening are stored as a pair. A null grant is stored too, which
            // makes later refreshes return early.
            _servicePaymentGrant = grant;
            _servicePaymentOpening = opening;
            if (grant != null)
            {
                ServicePaymentRefreshButton.IsEnabled = true;
                await RefreshServicePaymentHistoryAsync();
            }
            else ServicePaymentHistoryStatusText.Text = "Betaalhistorie is tijdelijk niet beschikbaar.";
        }
        catch (Exception)
        {
            // Failure text is written only while the fence is current, so a stale failure cannot
            // overwrite the status of a newer opening.
            if (IsCurrentServiceDeviceOperation(fence))
                ServicePaymentHistoryStatusText.Text = "Betaalhistorie is tijdelijk niet beschikbaar.";
        }
    }

    private async void ServicePaymentHistoryRefresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshServicePaymentHistoryAsync();
    }
    private async Task RefreshServicePaymentHistoryAsync(string? resumeCredit = null)
    {
        var grant = _servicePaymentGrant;
        var opening = _servicePaymentOpening;
        // Returns silently when there is no grant, the stored opening is no longer current, or the
        // desktop is paused.
        if (grant == null || opening == null || !IsCurrentServiceOpening(opening) || _desktopPaused) return;
        var fence = new ServiceOperationFence(opening, _config, _serviceOpen.Current);
        // The flag lets only one refresh or resume run at a time. A second call returns at once
        // and leaves the button untouched.
        if (Interlocked.Exchange(ref _servicePaymentBusy, 1) == 1) return;
        ServicePaymentRefreshButton.IsEnabled = false;
        try
        {
            var ct = _remoteCommandLifetime.Token;
            var owner = await ConfigRequestOwner.CaptureAsync(NativeDatabase, ct);
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            var api = GetNativeSessionApi();
            string? result = null;
            // A resume runs first, then the history is always read. A "ready" result also kicks
            // config sync.
            if (resumeCredit != null)
            {
                result = await api.ResumePaymentFromServiceAsync(grant, resumeCredit, ct);
                await owner.VerifyAsync(NativeDatabase, active: true, ct);
                if (!IsCurrentServiceDeviceOperation(fence)) return;
                if (result == "ready") ConfigSync?.Kick();
            }
            var history = await api.ReadPaymentServiceAsync(grant, ct);
            await owner.VerifyAsync(NativeDatabase, active: true, ct);
            if (!IsCurrentServiceDeviceOperation(fence)) return;
            // A null history is thrown so that the catch shows the retry-with-service-code
            // message.
            if (history == null) throw new InvalidOperationException("payment_history_unavailable");
            DrawServicePaymentHistory(history);
            // A null result means a plain refresh, where an empty list gets the no-payments text.
            // Any unknown resume result falls to the last message.
            ServicePaymentHistoryStatusText.Text = result switch
            {
                "ready" => "Sessie vrijgegeven. Sluit het servicemenu om verder te gaan.",
                "already_started" => "Bij deze betaling is al een sessie gestart.",
                "not_ready" or "start_may_be_active" =>
                    "De booth is nog niet klaar. Het betaaltegoed blijft bewaard.",
                null => history.Payments.Length == 0 ? "Nog geen betalingen op deze booth." : "",
                _ => "Vrijgave kon niet worden bevestigd. Controleer de betaling in Beheer."
            };
        }
        catch (Exception)
        {
            if (IsCurrentServiceDeviceOperation(fence))
                ServicePaymentHistoryStatusText.Text =
                    "Betalingen konden niet worden opgehaald. Open het menu opnieuw met je servicecode.";
        }
        finally
        {
            // The flag is always cleared. The button is re-enabled only if this operation is still
            // current.
            Interlocked.Exchange(ref _servicePaymentBusy, 0);
            if (IsCurrentServiceDeviceOperation(fence))
                ServicePaymentRefreshButton.IsEnabled = true;
        }
    }

    private void DrawServicePaymentHistory(ServicePaymentHistory history)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("nl-NL");
        // Formats cents with the nl-NL culture; for example 1250 becomes "€ 12,50".
        string money(int cents) => string.Format(culture, "€ {0:N2}", cents / 100m);
        // A null TotalCents shows the unknown-revenue text instead of an amount.
        ServicePaymentRevenueText.Text = history.TotalCents is { } today
            ? "Ontvangen vandaag " + money(today)
            : "Omzet vandaag tijdelijk onbekend";
        // Rows are rebuilt from scratch on each draw, so old resume buttons are discarded.
        ServicePaymentRows.Children.Clear();
        foreach (var row in history.Payments)
        {
            // Any status not listed, or a null status, shows the paid-and-waiting text.
            var status = row.Status switch
            {
                "completed" => "Sessie gelukt",
                "started" => "Gestart, resultaat nog onbevestigd",
                "review" => "Afhandeling open",
                "refunded" => "Terugbetaald",
                _ => "Betaald, wacht op start"
            };
            var line = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            line.Children.Add(new TextBlock
            {
                Text = $"{row.At.ToLocalTime():dd-MM HH:mm}  ·  {row.Source}  ·  {money(row.AmountCents)}  ·  {status}",
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 10, 0)
            });
            // A resume button is added only when CanResume is true and CreditId is present. Each
            // row captures its own credit, and the click goes through the same single-run refresh
            // guard.
            if (row.CanResume && row.CreditId is { } credit)
            {
                var resume = new Button
                {
                    Content = "Sessie vrijgeven",
                    MinHeight = 42,
                    Padding = new Thickness(10, 5, 10, 5)
                };
                resume.Click += async (_, _) => await RefreshServicePaymentHistoryAsync(credit);
                line.Children.Add(resume);
            }
            ServicePaymentRows.Children.Add(line);
        }
    }
}
