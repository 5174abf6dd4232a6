/*
 * Handles the booth's service PIN: a code typed on the local keypad dialog or sent as a web
 * command goes through VerifyServicePinAndOpenAsync, which refreshes the stored verifier from the
 * server, checks the PIN, saves the attempt counter and opens the service menu on the UI thread.
 * Both entry points bracket the check with BeginServicePinPrompt and EndServicePinPrompt, which
 * share the _servicePinPrompt field; a second prompt is refused while one is active. A semaphore
 * serialises verifications. The unpair epoch, a pending server unpair and the PIN scope are
 * re-checked at several points, so a change mid-flight cancels instead of opening. The file also
 * formats printer status lines and builds rows for the reprint list.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using CydaTro.Core.Config;
using CydaTro.Core.Printing;
using CydaTro.Core.Runtime;
using CydaTro.Hardware.Printing;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Orientation = System.Windows.Controls.Orientation;

namespace CydaTro.App;

public partial class BoothWindow : Window, IRemoteCommandExecutor
{
    /// <summary>
    /// Fetches the server's verifier with signed device credentials and stores it for the given
    /// scope. Failures come back as a ServicePinRefresh result instead of an exception, so the
    /// caller can still check against the verifier already stored. Only cancellation of ct itself
    /// is rethrown. The OperationCanceledExceptions thrown below while ct is not cancelled land in
    /// the general handler and return Failed("client_error").
    /// </summary>
    private async Task<ServicePinRefresh> RefreshServicePinVerifierAsync(
        CydaTro.Infrastructure.Storage.ServicePinScope scope,
        CancellationToken ct)
    {
        try
        {
            // Each refresh opens and initialises its own LocalDatabase. The owner is captured
            // before the fetch so it can be checked once the response arrives.
            var db = new CydaTro.Infrastructure.Storage.LocalDatabase();
            await db.InitializeAsync(ct);
            var owner = await CydaTro.Infrastructure.Networking.ConfigRequestOwner
                .CaptureAsync(db, ct);
            var identity = new CydaTro.Infrastructure.Security.DeviceIdentityService(
                db, CydaTro.Infrastructure.Storage.AppPaths.DevicePrivateKeyPath);
            var creds = new CydaTro.Infrastructure.Security.DeviceCredentialService(db, identity);
            var api = new CydaTro.Infrastructure.Networking.CydaTroServicePinApiClient(
                ServicePinHttp, creds,
                new CydaTro.Infrastructure.Security.DeviceRequestSigner(
                    CydaTro.Infrastructure.Storage.AppPaths.DevicePrivateKeyPath));
            var fetched = await api.FetchAsync(ct);
            // Alleen publiceren als deze aanvraag nog de actuele is — een
            // oudere refresh mag een nieuwere verifier niet terugzetten.
            await owner.VerifyAsync(db, active: false, ct);
            // Even after the owner check, a server unpair that began during the fetch discards the
            // fetched verifier.
            if (ServerUnpairPending)
                throw new OperationCanceledException(ct);
            // Reads the scope again. If the booth's pairing changed during the fetch, the verifier
            // belongs to the old scope and is not saved.
            if (!Equals(scope, await CurrentServicePinScopeAsync(ct)))
                throw new OperationCanceledException("service_pin_scope_changed", ct);
            // An unusable response saves nothing, so the previously stored verifier stays in
            // place.
            if (fetched.Kind == CydaTro.Infrastructure.Networking.ServicePinFetchKind.Unusable)
            {
                AppendRuntimeLog("Service-PIN-verifier onbruikbaar ontvangen (contract).");
                return ServicePinRefresh.Failed("verifier_contract");
            }

            // Only the loaded attempt state is kept and saved with the new verifier, so replacing
            // the verifier does not clear failed-attempt counting.
            var (_, state) = PinStore.Load(DateTimeOffset.UtcNow, scope);
            PinStore.Save(fetched.Verifier, state, scope);
            // NotSet is still saved, and it returns ServerNotSet so that a later NotConfigured
            // result can name the server as the cause.
            return fetched.Kind == CydaTro.Infrastructure.Networking.ServicePinFetchKind.NotSet
                ? ServicePinRefresh.ServerNotSet
                : ServicePinRefresh.Fresh;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates. Every other failure becomes a Failed
            // result.
            throw;
        }
        catch (CydaTro.Infrastructure.Networking.DeviceApiException error)
        {
            // The policy decides from status and body whether this response starts a server
            // unpair. The result still reports the status, e.g. a 403 gives Failed("http_403").
            if (ServerUnpairPolicy.ShouldBeginServerUnpair(error.StatusCode, error.ResponseBody))
                BeginServerUnpair("service_pin");
            AppendRuntimeLog($"Service-PIN-verifier niet ververst: HTTP {error.StatusCode}");
            return ServicePinRefresh.Failed($"http_{error.StatusCode}");
        }
        catch (Exception error)
        {
            AppendRuntimeLog("Service-PIN-verifier niet ververst: " + error.GetType().Name);
            // A TaskCanceledException here did not come from ct, because that case is rethrown
            // above, so it is counted as a network failure together with HttpRequestException.
            return ServicePinRefresh.Failed(
                error is HttpRequestException or TaskCanceledException ? "network" : "client_error");
        }
    }

    /// Controleert de PIN tegen de opgeslagen verifier (na een refresh) en
    /// opent bij succes het servicemenu.
    internal async Task<ServicePinOutcome> VerifyServicePinAndOpenAsync(
        string pin, string origin, CancellationToken promptToken)
    {
        // The wait is outside the try, so a prompt cancelled while waiting throws without calling
        // Release on a lock it never took.
        await _servicePinLock.WaitAsync(promptToken);
        try
        {
            // The linked token ends on prompt cancellation, on the end of _remoteCommandLifetime,
            // or after the NativeVerify timeout. The web caller tells these apart by checking only
            // the prompt source.
            using var linked = CancellationTokenSource
                .CreateLinkedTokenSource(promptToken, _remoteCommandLifetime.Token);
            linked.CancelAfter(ServiceOpenTimeouts.NativeVerify);
            // Unpair-epoch vastleggen; verandert die onderweg, dan wordt afgebroken.
            var enrollmentEpoch = EnrollmentStateStore.CurrentUnpairEpoch;
            var pinDatabase = new CydaTro.Infrastructure.Storage.LocalDatabase();
            // With _servicePinSkipRefresh set, the owner capture, the server refresh, the scope
            // re-check and the payment-history authorisation are all skipped.
            var pinOwner = _servicePinSkipRefresh
                ? null
                : await CydaTro.Infrastructure.Networking.ConfigRequestOwner
                    .CaptureAsync(pinDatabase, linked.Token);
            var scope = _servicePinScopeOverride
                ?? await CurrentServicePinScopeAsync(linked.Token);
            if (scope is null)
                // Ongekoppeld — er is nog geen verifier.
                return new ServicePinOutcome(
                    ServicePinResult.NotConfigured, ServicePinAttemptState.Fresh, 0,
                    TimeSpan.Zero, "Deze booth is niet gekoppeld; servicecode niet beschikbaar.")
                { Cause = "not_linked" };
            // A skipped refresh counts as Fresh, so a NotConfigured result is not blamed on the
            // server.
            var refresh = _servicePinSkipRefresh
                ? ServicePinRefresh.Fresh
                : await RefreshServicePinVerifierAsync(scope, linked.Token);
            // The refresh swallows most errors, so cancellation and timeout have to be checked
            // explicitly here before the PIN is evaluated.
            linked.Token.ThrowIfCancellationRequested();
            // A server unpair or a new unpair epoch since the start means the pairing changed, and
            // the attempt is aborted.
            if (ServerUnpairPending || enrollmentEpoch
                != CydaTro.Infrastructure.Networking.EnrollmentStateStore.CurrentUnpairEpoch)
                throw new OperationCanceledException(linked.Token);
            // active: true confirms that this request still owns configuration before the stored
            // verifier is used.
            if (pinOwner != null)
                await pinOwner.VerifyAsync(
                    pinDatabase, active: true,
                    linked.Token);
            if (!_servicePinSkipRefresh &&
                !Equals(scope, await CurrentServicePinScopeAsync(linked.Token)))
                // De verifier hoort bij een andere koppeling; veilig afsluiten.
                throw new OperationCanceledException("service_pin_scope_changed", linked.Token);
            var now = DateTimeOffset.UtcNow;
            // The same now is used to load and to verify, so lockout timing is evaluated against
            // one instant.
            var (verifier, state) = PinStore.Load(now, scope);
            var outcome = ServicePinGuard.Verify(verifier, state, pin, now);
            // NotConfigured returns before anything is saved, with the cause taken from the
            // refresh result, e.g. ServerNotSet. The attempt state is left unchanged.
            if (outcome.Result == ServicePinResult.NotConfigured)
            {
                var cause = ServicePinRefresh.NotConfiguredCause(refresh);
                AppendRuntimeLog($"Native servicemenu via {origin}: NotConfigured ({cause})");
                return outcome with
                {
                    Cause = cause,
                    Reason = ServicePinRefresh.CauseText(cause)
                };
            }

            try
            {
                // The next attempt state is saved for every result, including wrong PINs, before
                // anything is opened.
                PinStore.Save(verifier, outcome.Next, scope);
            }
            catch (Exception saveError)
            {
                // Zonder opgeslagen teller wordt het menu niet geopend.
                AppendRuntimeLog("Service-PIN-teller niet opgeslagen: " + saveError.GetType().Name);
                // Only an Open result is downgraded to Busy when saving fails. Failed results are
                // still returned unchanged.
                if (outcome.Result == ServicePinResult.Open)
                    return outcome with
                    {
                        Result = ServicePinResult.Busy,
                        Reason = "Servicecode-status kon niet worden opgeslagen."
                    };
            }
            AppendRuntimeLog($"Native servicemenu via {origin}: {outcome.Result}");
            // Without a grant, the outcome goes back to the caller and no menu is opened.
            var grant = ServiceMenuGrant.FromPin(outcome.Result);
            if (grant is null)
                return outcome;

            // Openen gebeurt op de UI-thread, na een laatste controle.
            var openResult = await Dispatcher.InvokeAsync(() =>
            {
                // Repeated on the UI thread because an unpair can start between the earlier check
                // and this callback.
                if (ServerUnpairPending || enrollmentEpoch
                    != CydaTro.Infrastructure.Networking.EnrollmentStateStore.CurrentUnpairEpoch)
                    return (string?)"cancelled";
                // Eigenaarschap op het moment van openen nogmaals bevestigen.
                if (pinOwner != null)
                {
                    try
                    {
                        // Waits synchronously inside the dispatcher callback, so the ownership
                        // check and the open happen in one UI-thread step. Any exception,
                        // including cancellation, counts as cancelled.
                        pinOwner.VerifyAsync(
                            pinDatabase, active: true,
                            linked.Token).GetAwaiter().GetResult();
                    }
                    catch (Exception)
                    {
                        return (string?)"cancelled";
                    }
                }
                // RefuseReason weighs the grant, the cancellation state and the current busy gate.
                var refused = ServicePinPromptPolicy.RefuseReason(
                    grant, linked.Token.IsCancellationRequested,
                    CurrentServicePinGate());
                // If the panel is already visible, it is not opened again, but the result still
                // counts as success.
                if (refused is null && ServicePanel.Visibility != Visibility.Visible)
                    OpenServiceMenuAuthorized(grant);
                return refused;
            });
            if (openResult is null)
            {
                // Payment-history authorisation starts without being awaited and receives the same
                // PIN.
                if (!_servicePinSkipRefresh)
                    _ = AuthorizeServicePaymentHistoryAsync(grant, pin);
                return outcome;
            }

            // "cancelled" becomes "Geannuleerd.", and any other reason becomes the busy message.
            // In both cases the result is Busy.
            AppendRuntimeLog("Native servicemenu niet geopend: " + openResult);
            return outcome with
            {
                Result = ServicePinResult.Busy,
                Reason = openResult == "cancelled"
                    ? "Geannuleerd."
                    : "Booth is bezig (gast, betaling of opdracht); probeer het zo opnieuw."
            };
        }
        finally
        {
            // Runs on every path after the lock was acquired, including early returns and
            // exceptions.
            _servicePinLock.Release();
        }
    }

    /// <summary>
    /// Returns null while a prompt is active. Otherwise it stores a new source in
    /// _servicePinPrompt, which the caller must later pass to EndServicePinPrompt. It is called on
    /// the UI thread, and the web path dispatches it there.
    /// </summary>
    private CancellationTokenSource? BeginServicePinPrompt()
    {
        if (ServicePinPromptActive)
            return null;

        var cts = new CancellationTokenSource();
        _servicePinPrompt = cts;
        // Lokale remote-sessie stoppen zolang het PIN-venster open is.
        StopNativeRemoteLocal();
        UpdatePaymentQrInBand();
        return cts;
    }

    /// <summary>
    /// Cancelling first aborts any verification still using this token. The field is cleared only
    /// if it still holds this source, so a newer prompt is not dropped. The dialog path calls this
    /// twice for one source, and the second call finds it already cancelled and the field already
    /// cleared.
    /// </summary>
    private void EndServicePinPrompt(CancellationTokenSource cts)
    {
        if (!cts.IsCancellationRequested)
            cts.Cancel();
        if (ReferenceEquals(_servicePinPrompt, cts))
            _servicePinPrompt = null;
        cts.Dispose();
        UpdatePaymentQrInBand();
    }

    /// Webopdracht: dezelfde PIN-controle als het lokale venster.
    private async Task<object?> OpenServiceMenuFromWebAsync(
        JsonElement parameters)
    {
        // Only a string property "pin" on an object is accepted. For example, {"pin":1234} has a
        // number, so pin stays "" and the command returns pin_required.
        var pin = parameters.ValueKind == JsonValueKind.Object
                  && parameters.TryGetProperty("pin", out var pinEl)
                  && pinEl.ValueKind == JsonValueKind.String
            ? pinEl.GetString() ?? ""
            : "";
        if (pin.Length == 0)
            return new { ok = false, reason = "pin_required" };
        // The busy check runs before any prompt is started, so a busy booth answers "busy" without
        // stopping the local remote session.
        var refused = ServicePinPromptRefusedBusy();
        if (refused is not null)
            return new { ok = false, reason = refused };
        // A null source means another prompt is already active.
        var cts = await Dispatcher.InvokeAsync(BeginServicePinPrompt);
        if (cts is null)
            return new { ok = false, reason = "prompt_active" };
        try
        {
            var outcome = await VerifyServicePinAndOpenAsync(pin, "web", cts.Token);
            // For NotConfigured, the reason is the cause, e.g. "not_linked". Other failures give
            // the lower-case result name, e.g. Busy gives "busy". RetryAfter is truncated, so 90.7
            // s gives 90.
            return outcome.Result != ServicePinResult.Open
                ? new
                {
                    ok = false,
                    reason = outcome.Result == ServicePinResult.NotConfigured
                        ? outcome.Cause ?? outcome.Result.ToString().ToLowerInvariant()
                        : outcome.Result.ToString().ToLowerInvariant(),
                    attemptsLeft = outcome.AttemptsLeft,
                    retryAfterSeconds = (int)outcome.RetryAfter.TotalSeconds
                }
                : new
                {
                    ok = true,
                    reason = (string?)null,
                    attemptsLeft = outcome.AttemptsLeft,
                    retryAfterSeconds = 0
                };
        }
        catch (OperationCanceledException)
        {
            // "cancelled" only when the prompt source was cancelled. The NativeVerify timeout and
            // the end of _remoteCommandLifetime both report native_timeout.
            return new
            {
                ok = false,
                reason = cts.IsCancellationRequested ? "cancelled" : "native_timeout"
            };
        }
        finally
        {
            // Always ends the prompt on the UI thread, whatever the outcome.
            await Dispatcher.InvokeAsync(() => EndServicePinPrompt(cts));
        }
    }

    private string? ServicePinPromptRefusedBusy()
    {
        // The gate is read on the UI thread, with a blocking Invoke when called from another
        // thread.
        var gate = Dispatcher.CheckAccess()
            ? CurrentServicePinGate()
            : Dispatcher.Invoke(CurrentServicePinGate);
        if (gate.GuestSessionActive || gate.PaymentPending || gate.NativeWorkBusy)
            return "busy";
        return null;
    }

    private ConfigApplyGate CurrentServicePinGate()
    {
        var gate = CurrentConfigGate();
        // Because is-patterns bind tighter than &&, this is true only when NativeGuestOwned holds,
        // the phase is Idle, Payment or Error, and the payment reason is just a retained QR or
        // checkout.
        var localIdleAfterRetention = NativeGuestOwned
                                      && _guestPhase is GuestPhase.Idle or GuestPhase.Payment
                                      or GuestPhase.Error
                                      && gate.PaymentReason
                                          is "payment_qr_retained"
                                          or "payment_checkout_retained";
        // In that case PaymentPending is cleared, so a retained payment display does not block the
        // service PIN.
        return localIdleAfterRetention ? gate with { PaymentPending = false } : gate;
    }

    private async void ShowServicePinPrompt()
    {
        // Fire-and-forget wrapper for event handlers. The core method catches its own exceptions.
        await ShowServicePinPromptCoreAsync();
    }

    /// Servicecode-venster met cijfertoetsen; opent het servicemenu via
    /// hetzelfde pad als de webopdracht.
    private async Task ShowServicePinPromptCoreAsync(
        Action? onVisible = null, CancellationToken externalCancellation = default)
    {
        // Any failure while building or showing the dialog is logged by exception type and ends
        // the prompt silently.
        try
        {
            if (externalCancellation.IsCancellationRequested
                || ServicePanel.Visibility == Visibility.Visible)
                return;
            // A hotkey press while a session cannot start or the booth is busy is logged and
            // ignored.
            if (!_session.CanStart || ServicePinPromptRefusedBusy() is not null)
            {
                AppendRuntimeLog("Servicemenu-sneltoets genegeerd: booth is bezig.");
                return;
            }
            // Null means a prompt is already open, possibly from a web command.
            var cts = BeginServicePinPrompt();
            if (cts is null)
                return;

            // The keypad object holds the digits and status. Every button and key handler changes
            // it and then redraws the UI from its state.
            var keypad = new ServicePinKeypad();
            var navy = TorriniaBrushes.Text;
            var theme = TorriniaBrushes.Action;
            var errorBrush = TorriniaBrushes.Danger;

            var message = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, FontSize = 18,
                Margin = new Thickness(0, 0, 0, 10), MinHeight = 48
            };
            // Assertive live setting makes screen readers announce status changes at once, such as
            // a wrong code.
            AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Assertive);
            AutomationProperties.SetName(message, "Status servicecode");
            var mask = new TextBlock
            {
                FontSize = 34, MinHeight = 52,
                HorizontalAlignment = HorizontalAlignment.Center, Foreground = navy
            };
            AutomationProperties.SetName(mask, "Ingevoerde cijfers");
            var maskBox = new Border
            {
                BorderBrush = navy, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 12), Child = mask
            };

            // Builds a 3×4 grid with digits 1–9 in rows 0–2 and Wis, 0 and ⌫ in row 3.
            var grid = new Grid();
            for (var column = 0; column < 3; column++)
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (var row = 0; row < 4; row++)
                grid.RowDefinitions.Add(new RowDefinition());
            var clearAll = MakeKeypadButton("Wis", "Alles wissen");
            clearAll.FontSize = 22;
            var back = MakeKeypadButton("⌫", "Laatste cijfer wissen");
            var ok = MakeKeypadButton("Openen", "Servicemenu openen", theme, Brushes.White);
            ok.FontSize = 22;
            ok.BorderBrush = theme;

            var digitButtons = new List<Button>();
            void AddDigit(int digit)
            {
                // Converts the digit to its character, e.g. 7 gives '7'.
                var ch = (char)('0' + digit);
                var button = MakeKeypadButton(ch.ToString(), $"Cijfer {ch}");
                button.Click += (_, _) => ApplyServicePinKeypadResult(
                    keypad.Press(ch), message, mask);
                digitButtons.Add(button);
                // Row and column come from digit - 1. For example, 5 goes to row 1, column 1, and
                // 7 goes to row 2, column 0.
                PlaceServicePinKeypadButton(grid, button, (digit - 1) / 3, (digit - 1) % 3);
            }
            for (var i = 1; i <= 9; i++)
                AddDigit(i);

            clearAll.Click += (_, _) =>
                ApplyServicePinKeypadResult(keypad.ClearAll(), message, mask);
            var zeroButton = MakeKeypadButton("0", "Cijfer 0");
            zeroButton.Click += (_, _) => ApplyServicePinKeypadResult(
                keypad.Press('0'), message, mask);
            // Zero is added to digitButtons so it is enabled and disabled together with the other
            // digits.
            digitButtons.Add(zeroButton);
            back.Click += (_, _) => ApplyServicePinKeypadResult(
                keypad.Backspace(), message, mask);
            PlaceServicePinKeypadButton(grid, clearAll, 3, 0);
            PlaceServicePinKeypadButton(grid, zeroButton, 3, 1);
            PlaceServicePinKeypadButton(grid, back, 3, 2);

            var cancel = MakeKeypadButton("Annuleren", "Annuleren");
            cancel.FontSize = 22;
            var actions = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) };
            actions.Children.Add(cancel);
            actions.Children.Add(ok);

            var title = new TextBlock
            {
                Text = "Servicecode", FontSize = 24, FontWeight = FontWeights.SemiBold,
                Foreground = navy, Margin = new Thickness(0, 0, 0, 6)
            };
            var stack = new StackPanel
            {
                Margin = new Thickness(20), Width = 360,
                Children = { title, message, maskBox, grid, actions }
            };
            // DownOnly shrinks the 360-wide stack on small screens but never enlarges it.
            var viewbox = new Viewbox
            {
                Child = stack, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly
            };
            // Uses the owner's size once it has been laid out, otherwise the work area. In a
            // 1080×1920 window the dialog is 440×720. In a 400-wide window it is 380 wide.
            var w = ActualWidth > 0 ? ActualWidth : SystemParameters.WorkArea.Width;
            var h = ActualHeight > 0 ? ActualHeight : SystemParameters.WorkArea.Height;
            var dialog = new Window
            {
                Title = "CydaTro service",
                Content = viewbox,
                Owner = this,
                Width = Math.Min(440.0, w * 0.95),
                Height = Math.Min(720.0, h * 0.95),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                Topmost = true,
                Background = Brushes.White
            };
            AutomationProperties.SetName(dialog, "Servicecode invoeren");

            // Shared by the Closed handler, the external-cancel registration and the submit path,
            // so none of them acts on a closed dialog.
            var closed = false;
            dialog.Closed += (_, _) =>
            {
                closed = true;
                keypad.Reset();
                // Ending the prompt cancels its source, which aborts any verification still in
                // flight for this dialog.
                EndServicePinPrompt(cts);
            };
            cancel.Click += (_, _) => dialog.Close();
            // The submit runs without being awaited so the click handler returns at once.
            ok.Click += (_, _) => _ = OpenServicePinKeypadTargetAsync(
                ok, message, mask, cts, dialog);
            // Physical digit keys feed the same keypad. The event is marked handled only when it
            // contained a digit.
            dialog.PreviewTextInput += (_, textArgs) =>
            {
                foreach (var ch in textArgs.Text)
                {
                    if (ch is >= '0' and <= '9')
                        ApplyServicePinKeypadResult(keypad.Press(ch), message, mask);
                }
                if (textArgs.Text.Any(ch => ch is >= '0' and <= '9'))
                    textArgs.Handled = true;
            };
            // Backspace, Escape and Enter mirror ⌫, Annuleren and Openen.
            dialog.PreviewKeyDown += (_, keyArgs) =>
            {
                if (keyArgs.Key == Key.Back)
                {
                    ApplyServicePinKeypadResult(keypad.Backspace(), message, mask);
                    keyArgs.Handled = true;
                    return;
                }
                if (keyArgs.Key == Key.Escape)
                {
                    dialog.Close();
                    keyArgs.Handled = true;
                    return;
                }
                if (keyArgs.Key == Key.Enter)
                {
                    _ = OpenServicePinKeypadTargetAsync(
                        ok, message, mask, cts, dialog);
                    keyArgs.Handled = true;
                }
            };

            // Initial draw, so the mask, the status and the enabled state match the empty keypad.
            ApplyServicePinKeypadResult(false, message, mask);
            dialog.Loaded += (_, _) => onVisible?.Invoke();
            // Externe annulering sluit het venster via het gewone sluitpad.
            using var externalStop = externalCancellation.Register(() =>
            {
                if (!closed)
                    dialog.Close();
            });
            try
            {
                // ShowDialog blocks until the dialog closes. The finally block ends the prompt
                // even if the Closed handler did not run.
                dialog.ShowDialog();
            }
            finally
            {
                keypad.Reset();
                EndServicePinPrompt(cts);
            }
            await Task.CompletedTask;

            // Redraws the code field, the status line and the keys from the keypad state.
            void ApplyServicePinKeypadResult(bool changed, TextBlock status, TextBlock digits)
            {
                digits.Text = keypad.Mask;
                status.Text = keypad.Status;
                // Error or blocked state is drawn in the danger colour. All other statuses use the
                // text colour.
                status.Foreground = keypad.StatusIsError || keypad.Blocked ? errorBrush : navy;
                // Digit keys are disabled while the keypad cannot edit or is blocked. OK follows
                // CanSubmit alone.
                foreach (var key in digitButtons) key.IsEnabled = keypad.CanEdit && !keypad.Blocked;
                ok.IsEnabled = keypad.CanSubmit;
            }

            // Submission goes through SubmitServicePinAsync with a callback that reports whether
            // the dialog has closed and a callback that redraws it.
            Task OpenServicePinKeypadTargetAsync(Button target, TextBlock status, TextBlock digits,
                CancellationTokenSource source, Window window)
                => SubmitServicePinAsync(keypad, window, source, () => closed,
                    () => ApplyServicePinKeypadResult(true, status, digits));
        }
        catch (Exception ex)
        {
            AppendRuntimeLog("Servicecode-venster mislukt: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Builds one operator line, e.g. "P1 | fysiek | Ready | jobs: 2 · …". Physical printers also
    /// get source, driver, port and media. Missing driver or port parts are left out, and the
    /// default printer gets " | standaard".
    /// </summary>
    internal static string ServicePrinterLine(WindowsPrinterInfo printer)
    {
        var now = DateTimeOffset.UtcNow;
        var line = $"{printer.Name} | {(printer.IsVirtual ? "virtueel" : "fysiek")} | {printer.Status} | " +
                   $"jobs: {printer.JobCount?.ToString() ?? ServiceStatusText.Get("not_read")} · " +
                   PrinterStatusFlags.OperatorText(printer.Device, now);
        if (!printer.IsVirtual)
            line += $" · {ServiceStatusText.Get("source")} {printer.Device?.Source ?? ServiceStatusText.Get("not_read")}" +
                    (printer.Device?.DriverName == null ? "" : $" · driver {printer.Device.DriverName}") +
                    (printer.Device?.PortName == null ? "" : $" · port {printer.Device.PortName}") +
                    $" · {PrinterMediaCoordinator.Describe(printer.Device?.Media)}";
        return line + (printer.IsDefault ? " | standaard" : "");
    }

    /// <summary>
    /// Created on first use and reused afterwards.
    /// </summary>
    private ManualMediaCounterStore ManualMediaStore =>
        _manualMediaStore ??= new ManualMediaCounterStore();

    private void ServiceReprintRefresh_Click(
        object sender, System.Windows.RoutedEventArgs e)
        => RefreshReprintList();

    internal void RefreshReprintList()
    {
        try
        {
            // Reads archived sessions from the event media root, and BuildList uses File.Exists to
            // check the files that sessions refer to.
            var sessions = ArchivedSessionReader.Read(new EventMediaArchive().Root, 50);
            _reprintItems = ReprintCenter.BuildList(sessions, File.Exists);

            // The list is rebuilt from scratch on each refresh.
            ServiceReprintList.Items.Clear();
            foreach (var item in _reprintItems)
                ServiceReprintList.Items.Add(BuildReprintRow(item));

            ServiceReprintResultText.Text = _reprintItems.Count == 0
                ? "Nog geen lokale sessies in de eventmap."
                : $"{_reprintItems.Count} sessies.";
        }
        catch (Exception error)
        {
            // On failure, only the exception type is shown in the result text.
            ServiceReprintResultText.Text = "Lijst niet geladen: " + error.GetType().Name;
        }
    }

    private static StackPanel BuildReprintRow(ReprintListItem item)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, MinHeight = 64, Margin = new Thickness(0, 4, 0, 4) };

        // The thumbnail is fixed at 40×60, so a row keeps its layout when no image loads.
        var thumb = new Image { Width = 40, Height = 60, Margin = new Thickness(0, 0, 12, 0), Stretch = Stretch.Uniform };
        var path = item.Session.FinalStripPath;
        if (path is not null && File.Exists(path))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open.
                // Decoding at 120 px gives twice the 60 px display height.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelHeight = 120;
                image.UriSource = new Uri(path);
                image.EndInit();
                // Freezing makes the bitmap immutable and usable from other threads.
                image.Freeze();
                thumb.Source = image;
            }
            catch
            {
                // Geen miniatuur bij een onleesbaar bestand; de rij blijft bruikbaar.
            }
        }
        line.Children.Add(thumb);

        var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(new TextBlock
        {
            Text = $"{item.Session.AtUtc.ToLocalTime():dd-MM HH:mm}  {item.ShortId}  {item.Session.EventOrTemplate ?? "—"}",
            FontSize = 16
        });
        label.Children.Add(new TextBlock
        {
            Text = ReprintCenter.StatusLine(item),
            FontSize = 13,
            Opacity = 0.75
        });
        line.Children.Add(label);

        return line;
    }
}
