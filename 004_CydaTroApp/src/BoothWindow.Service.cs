/*
 * Handles the booth's service menu: reprinting a finished session on this device, keeping a manual
 * paper count for printers whose media level cannot be measured, navigating and searching the
 * service panel's topics, and running a single startup check for a newer Windows version. The
 * reprint and paper handlers first capture a service device fence, and the reprint checks it again
 * after its awaited file read. PrepareServiceTopics regroups the flat ServiceContent children into
 * one StackPanel per "Sec" heading in _serviceTopics and then moves or folds labelled ranges into
 * Expanders. SelectServiceTopic and the search handler show or hide those panels and their nav
 * buttons. The update check runs on a background task bound to _remoteCommandLifetime and posts
 * its message back through the Dispatcher.
 */
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CydaTro.Core.Runtime;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>Same-device reprint via the normal print path.
    /// Re-checked just before sending; the outcome is audited and never retried.</summary>
    async void ServiceReprint_Click(object sender, RoutedEventArgs e)
    {
        // The fence is captured before any await so that, after the file read, the handler can
        // tell whether this is still the current service device operation; a null fence ends the
        // click without a message.
        var fence = CaptureServiceDeviceFence();
        if (fence is null)
        {
            return;
        }

        // Only a Button whose Tag is the string "2" prints two copies; any other sender or tag
        // prints one.
        var copies = sender is Button { Tag: string t } && t == "2" ? 2 : 1;
        // A SelectedIndex of -1 means nothing is selected, and the upper bound keeps the index
        // inside _reprintItems before it is used.
        if (ServiceReprintList.SelectedIndex < 0 || ServiceReprintList.SelectedIndex >= _reprintItems!.Count)
        {
            ServiceReprintResultText.Text = "Kies eerst een sessie.";
            return;
        }
        var item = _reprintItems[ServiceReprintList.SelectedIndex];
        if (!item.Eligibility.Eligible)
        {
            ServiceReprintResultText.Text = item.Eligibility.DisabledReason ?? "Niet herprintbaar.";
            return;
        }
        var printer = EffectivePrinterName();
        if (printer is null)
        {
            ServiceReprintResultText.Text = "Geen boothprinter ingesteld.";
            return;
        }
        // One request id is made per click and goes into both the print request and the audit
        // line, so the two can be matched.
        var requestId = Core.Printing.ReprintCenter.NewReprintRequestId(item.Session.SessionId);
        ServiceReprintResultText.Text = "Herprint wordt verstuurd…";
        object result;
        try
        {
            // The file read is the only await before submission, which is why the fence, the
            // service grant and the printer name are all checked again right after it.
            var bytes = await File.ReadAllBytesAsync(item.Session.FinalStripPath);
            if (!IsCurrentServiceDeviceOperation(fence, false)
                || ServiceActionBlock(_serviceGrant) is not null
                || printer != EffectivePrinterName())
            {
                // Nothing has been sent at this point; returning here writes no audit line and
                // leaves the "being sent" text in place.
                return;
            }
            // The anonymous object is serialized and parsed back to get a JsonElement for the
            // print command; Clone makes that element independent of doc, which is disposed when
            // the try block ends.
            var request = JsonSerializer.Serialize(new
            {
                printerName = printer,
                imageBase64 = Convert.ToBase64String(bytes),
                requestId,
                copies,
            });
            using var doc = JsonDocument.Parse(request);
            result = await SubmitGuestPrintCommandAsync(doc.RootElement.Clone());
        }
        catch (Exception ex)
        {
            // Any exception from the read, the serialization or the submission becomes a
            // "rejected" result that carries only the exception's type name.
            result = new { state = "rejected", reason = ex.GetType().Name };
        }
        // The result comes either from the print path or from the fallback below, in unknown
        // shapes, so both are read through one JSON round-trip. A missing "state" becomes
        // "unknown". The cause is "reason", else "error" (the print path's refusals); one that
        // isn't a string is dropped.
        using var outcome = JsonDocument.Parse(JsonSerializer.Serialize(result));
        var isolated = outcome.RootElement;
        var state = isolated.TryGetProperty("state", out var s) ? s.GetString() ?? "unknown" : "unknown";
        // For example, a fallback result of state "rejected" with reason "IOException" gives state
        // "rejected" and failure "IOException"; a result with neither field gives a null failure.
        var failure = (isolated.TryGetProperty("reason", out var reason) && reason.ValueKind == JsonValueKind.String)
            || (isolated.TryGetProperty("error", out reason) && reason.ValueKind == JsonValueKind.String)
            ? reason.GetString() : null;
        // Every attempt that gets this far is audited, whether or not the window has moved on
        // since.
        AppendRuntimeLog(Core.Printing.ReprintCenter.AuditLine(item.Session.SessionId,
            requestId, copies, DateTimeOffset.UtcNow, state, failure));
        // The on-screen result is written only if this click is still the current operation, so a
        // stale reprint does not overwrite newer text.
        if (IsCurrentServiceDeviceOperation(fence, false))
        {
            // With 2 copies submitted this reads "(2 strips)"; a result with no "state" and no
            // cause shows "unknown".
            ServiceReprintResultText.Text = state == "submitted"
                ? $"Herprint naar de printer gestuurd ({copies} strip{(copies == 2 ? "s" : "")})."
                : "Herprint niet verstuurd: " + (failure ?? state) + ".";
        }
    }


    /// Counts one confirmed print for the unknown-printer manual counter; no SDK counter.
    internal void CountConfirmedPrint(string printer, string reportState, bool duplicate)
    {
        // ManualMediaCounter decides from the report state and the duplicate flag whether this
        // report lowers the count; when it does not, the stored state is left untouched.
        if (!Core.Printing.ManualMediaCounter.ShouldDecrementForPrintReport(reportState, duplicate))
        {
            return;
        }
        try
        {
            // The count is loaded, changed and saved under the printer name, so each printer keeps
            // its own manual state.
            var state = Core.Printing.ManualMediaCounter.ApplyConfirmedPrint(
                ManualMediaStore.Load(printer), DateTimeOffset.UtcNow);
            ManualMediaStore.Save(printer, state);
            // BeginInvoke queues the status refresh on the UI thread, so the refresh never runs on
            // the caller's thread.
            Dispatcher.BeginInvoke(RefreshManualMediaText);
        }
        catch (Exception err)
        {
            // A failed load or save is only logged with the exception type; the print itself is
            // not affected.
            AppendRuntimeLog("Papiertelling niet bijgewerkt: " + err.GetType().Name);
        }
    }


    void ServicePaperReplace_Click(object sender, RoutedEventArgs e)
    {
        if (CaptureServiceDeviceFence() is null)
        {
            return;
        }
        var printer = EffectivePrinterName();
        if (printer is null)
        {
            ServicePaperResultText.Text = "Geen boothprinter ingesteld.";
            return;
        }
        // Accepts trimmed non-negative integers only: " 12 " gives 12, while "-1", "" and "abc"
        // give null.
        static int? Parse(string t)
            => int.TryParse(t.Trim(), out var v) && v >= 0 ? v : null;
        var current = Parse(ServicePaperCurrentBox.Text);
        if (current is null)
        {
            ServicePaperResultText.Text = "Vul het aantal vellen in (0 of meer).";
            return;
        }
        var state = ManualMediaStore.Load(printer);
        // Unlike the current count, invalid capacity or threshold input does not stop the save; it
        // is passed on as null.
        state = Core.Printing.ManualMediaCounter.SetCapacityAndThreshold(state,
            Parse(ServicePaperCapacityBox.Text), Parse(ServicePaperThresholdBox.Text));
        state = Core.Printing.ManualMediaCounter.SetProfile(state,
            ServicePaperTwoUp.IsChecked == true ? "2up" : "1up");
        // Each setter returns a new state, so capacity/threshold, then profile, then the count are
        // applied in turn to one loaded copy.
        state = Core.Printing.ManualMediaCounter.SetManualCount(state, current.Value, DateTimeOffset.UtcNow);
        try
        {
            ManualMediaStore.Save(printer, state);
            ServicePaperResultText.Text = "Opgeslagen.";
        }
        catch (Exception err)
        {
            ServicePaperResultText.Text = "Niet opgeslagen: " + err.GetType().Name;
        }
        // The log line and the refresh run even when the save failed; the refresh reloads from the
        // store and so shows what was actually kept.
        AppendRuntimeLog($"Papier vervangen: {printer} vellen={current} profiel={state.Profile}");
        RefreshManualMediaText();
    }


    internal void RefreshManualMediaText()
    {
        var printer = EffectivePrinterName();
        if (printer is null)
        {
            ServicePaperStatusText.Text = "Bron: Onbekend (geen printer).";
            return;
        }
        var state = ManualMediaStore.Load(printer);
        var strips = Core.Printing.ManualMediaCounter.StripsRemaining(state);
        // IsLowStock can return null; comparing with true treats an unknown level as not low.
        var low = Core.Printing.ManualMediaCounter.IsLowStock(state) == true ? "  LAAG — papier bijvullen" : "";
        // For example, 40 sheets with no capacity and profile "1up" gives "Vellen: 40. Strips
        // (profiel 1-up): …", and no " / capacity" part.
        ServicePaperStatusText.Text = $"Bron: {Core.Printing.ManualMediaCounter.SourceLabel(state.Source)}. " +
            $"Vellen: {state.CurrentSheets?.ToString() ?? "onbekend"}{(state.CapacitySheets is { } c ? $" / {c}" : "")}. " +
            $"Strips (profiel {(state.Profile == "2up" ? "2-up gesneden" : "1-up")}): {strips?.ToString() ?? "onbekend"}.{low}" +
            "  Printer gemeten: niet beschikbaar (geen fabrikant-SDK).";
    }


    // ---- Topic search -----------------------------------------------------

    static string ServiceSearchText(DependencyObject node)
    {
        // A Button or Expander contributes only text content or a string header; other content
        // adds nothing, though its logical children are still visited below.
        var text = node switch
        {
            TextBlock block => block.Text,
            Button button => button.Content as string ?? "",
            Expander expander => expander.Header as string ?? "",
            _ => "",
        };
        // Recursion over the logical tree joins the element's own text with that of every
        // descendant, separated by spaces.
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
        {
            text += " " + ServiceSearchText(child);
        }
        return text;
    }


    void ServiceTopicSearch_Changed(object sender, TextChangedEventArgs e)
    {
        // Returns when ServiceSectionNav has not been set yet, since the loop below depends on it.
        if (ServiceSectionNav is null)
        {
            return;
        }
        var query = ServiceTopicSearch.Text.Trim();
        var keywords = new Dictionary<string, string>
        {
            ["SecDesign"] = "startscherm fotostrip template ontwerp kopie",
            ["SecAi"] = "ai stijlen credits tegoed",
            ["SecCamera"] = "camera webcam dslr canon nikon",
            ["SecPrinter"] = "printer printen papier snijden afdruk",
            ["SecReprint"] = "herprinten sessies foto's",
            ["SecBluetooth"] = "apparaten bluetooth usb knop licht",
            ["SecPayments"] = "betalen terminal qr prijs gratis vrije uitgifte",
            ["SecUploads"] = "delen upload opslag wachtrij",
            ["SecNetwork"] = "netwerk wifi verbinding",
            ["SecMaintenance"] = "geavanceerd windows update diagnose logboek onderhoud",
        };
        foreach (var child in ServiceSectionNav.Children)
        {
            if (child is Button button && button.Tag is string key)
            {
                // Before PrepareServiceTopics has run, _serviceTopics is empty and only the button
                // label and keywords are searched.
                var content = _serviceTopics.TryGetValue(key, out var topic) ? ServiceSearchText(topic) : "";
                var searchText = $"{button.Content} {keywords.GetValueOrDefault(key, "")} {content}";
                // An empty query shows every button; otherwise the match is a case-insensitive
                // substring, so "WiFi" finds SecNetwork through its keyword "wifi".
                button.Visibility = query.Length == 0 ||
                    searchText.Contains(query, StringComparison.OrdinalIgnoreCase)
                        ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (child is TextBlock { Text: not "Zoeken" } heading)
            {
                // While searching, all group headings except the "Zoeken" one are hidden, leaving
                // only matching buttons.
                heading.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }


    void PrepareServiceTopics()
    {
        // Regrouping runs once; later calls find the topics already built and return.
        if (_serviceTopics.Count > 0)
        {
            return;
        }
        // The children are copied before Clear so they can be re-parented into topic panels,
        // because an element can have only one parent.
        var children = ServiceContent.Children.Cast<UIElement>().ToArray();
        ServiceContent.Children.Clear();
        // Children that come before the first "Sec"-named element fall into the SecOverview topic.
        var current = nameof(SecOverview);
        foreach (var child in children)
        {
            // An element whose name starts with "Sec" opens a new topic and is itself that topic's
            // first child.
            if (child is FrameworkElement { Name: { Length: > 0 } name } && name.StartsWith("Sec", StringComparison.Ordinal))
            {
                current = name;
            }
            if (!_serviceTopics.TryGetValue(current, out var topic))
            {
                topic = new StackPanel();
                _serviceTopics[current] = topic;
                ServiceContent.Children.Add(topic);
            }
            topic.Children.Add(child);
        }
        // The moves below run in this order against the panels just built; for instance,
        // everything in SecOverview from the "SYSTEEM" heading to the end becomes a
        // "Computerinformatie" expander in SecMaintenance.
        MoveServiceRange(nameof(SecOverview), "SYSTEEM", null, nameof(SecMaintenance), "Computerinformatie");
        if (ServiceWindowsCheckButton.Parent is StackPanel updateTopic)
        {
            updateTopic.Children.Remove(ServiceWindowsCheckButton);
        }
        // The Windows check button is taken from wherever it sits and appended to the end of the
        // maintenance topic.
        _serviceTopics[nameof(SecMaintenance)].Children.Add(ServiceWindowsCheckButton);
        if (SecOverview.Parent is StackPanel overview)
        {
            overview.Children.Remove(SecOverview);
        }
        // The SecOverview heading is taken out and put back at the top of its own topic with a new
        // text and size.
        SecOverview.Text = "Overzicht";
        SecOverview.FontSize = 22;
        _serviceTopics[nameof(SecOverview)].Children.Insert(0, SecOverview);
        MoveServiceRange(nameof(SecNetwork), "OPSLAG", "NETWERK VERBINDEN", nameof(SecMaintenance), "Lokale opslag");
        // The printer topic is whichever panel holds the printer combo box; when the box is not
        // directly in a StackPanel, none of these three regroupings happen.
        if (ServicePrinterComboBox.Parent is StackPanel printerTopic)
        {
            FoldServiceRange(printerTopic, "Printerinventaris", "Printer voor lokale test", "Printerdiagnose");
            FoldServiceRange(printerTopic, "PRINTERPROFIEL TESTEN", "SNIJDEN", "Printerprofiel controleren");
            MoveNestedServiceRange(printerTopic, "Offlinegebruik", null, nameof(SecMaintenance), "Offline en software");
        }
        MoveServiceRange(nameof(SecPayments), "CONFIGURATIE", null, nameof(SecMaintenance), "Configuratiegegevens");
    }


    static bool HasServiceText(UIElement child, string text) => child is TextBlock { Text: var value } && value == text;
    void MoveServiceRange(string source, string first, string? until, string target, string label)
    {
        // An unknown source topic moves nothing.
        if (_serviceTopics.TryGetValue(source, out var panel))
        {
            MoveNestedServiceRange(panel, first, until, target, label);
        }
    }


    void MoveNestedServiceRange(StackPanel source, string first, string? until, string target, string label)
    {
        // Without the target topic nothing is moved, so the range stays where it was.
        if (!_serviceTopics.TryGetValue(target, out var destination))
        {
            return;
        }
        var range = ServiceRange(source, first, until);
        if (range.Length == 0)
        {
            return;
        }
        var inner = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var child in range)
        {
            source.Children.Remove(child);
            inner.Children.Add(child);
        }
        // The moved range always lands as a new Expander at the end of the target topic.
        destination.Children.Add(new Expander { Header = label, Content = inner, Margin = new Thickness(0, 12, 0, 0) });
    }


    static UIElement[] ServiceRange(StackPanel source, string first, string? until)
    {
        var children = source.Children.Cast<UIElement>().ToArray();
        // Only a TextBlock whose text equals the label exactly marks a boundary.
        var start = Array.FindIndex(children, child => HasServiceText(child, first));
        if (start < 0)
        {
            return [];
        }
        // The range runs from first up to but not including until; a null until runs to the end,
        // and an until not found after start gives an empty range. For example, [A, "X", B, "Y",
        // C] with "X" and "Y" gives ["X", B].
        var end = until is null ? children.Length : Array.FindIndex(children, start + 1, child => HasServiceText(child, until));
        return end >= 0 ? children[start..end] : [];
    }


    static void FoldServiceRange(StackPanel source, string first, string until, string label)
    {
        var range = ServiceRange(source, first, until);
        if (range.Length == 0)
        {
            return;
        }
        // The index is taken before removal so that the Expander takes the folded range's place
        // instead of going to the end.
        var index = source.Children.IndexOf(range[0]);
        var content = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var child in range)
        {
            source.Children.Remove(child);
            content.Children.Add(child);
        }
        source.Children.Insert(index, new Expander { Header = label, Content = content, Margin = new Thickness(0, 12, 0, 0) });
    }


    void SelectServiceTopic(string target)
    {
        // Topics are built on first use, so selection works even before the panel's first
        // visibility change.
        PrepareServiceTopics();
        foreach (var (key, topic) in _serviceTopics)
        {
            topic.Visibility = key == target ? Visibility.Visible : Visibility.Collapsed;
        }
        // The desktop button is visible only on the maintenance topic.
        ServiceDesktopButton.Visibility = target == nameof(SecMaintenance) ? Visibility.Visible : Visibility.Collapsed;
        MarkActiveServiceSection(target);
        ServiceScroll.ScrollToTop();
        if (target == nameof(SecAi))
        {
            RefreshServiceAi();
        }
    }


    void ServiceSectionNav_Click(object sender, RoutedEventArgs e)
    {
        // The Tag must name an element that FindName resolves; other clicks are ignored.
        if (sender is not Button { Tag: string target } || FindName(target) is not FrameworkElement)
        {
            return;
        }
        SelectServiceTopic(target);
        // The design library is loaded only when none is cached; it is reset to null each time the
        // panel opens, so each visit reloads it once.
        if (target == nameof(SecDesign) && _serviceDesignLibrary is null)
        {
            LoadServiceDesignLibraryAsync();
        }
        if (target == nameof(SecPayments) && _servicePaymentGrant is not null)
        {
            RefreshServicePaymentHistoryAsync();
        }
    }


    void MarkActiveServiceSection(string target)
    {
        // Only nav buttons are restyled; the one whose Tag equals target gets the action brush and
        // semi-bold text, and every other button is reset.
        foreach (var child in ServiceSectionNav.Children)
        {
            if (child is Button button)
            {
                var active = button.Tag as string == target;
                button.BorderBrush = active ? TorriniaBrushes.Action : Brushes.Transparent;
                button.Foreground = active ? TorriniaBrushes.Action : TorriniaBrushes.Text;
                button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }
    }


    void ServicePanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not bool visible || !visible)
        {
            return;
        }
        // The panel width is capped at 1000 and never negative; the nav column is 170 wide below a
        // window width of 700 and 210 otherwise.
        ServicePanel.Width = Math.Min(1000, Math.Max(0, ActualWidth));
        ServiceNavColumn.Width = new GridLength(ActualWidth < 700 ? 170 : 210);
        // Clearing the search text raises TextChanged, which makes every nav button and heading
        // visible again.
        ServiceTopicSearch.Text = "";
        _serviceDesignLibrary = null;
        _serviceCopyId = null;
        ServiceDesignLoadButton.IsEnabled = ServiceDesignApplyButton.IsEnabled = ServiceQuickDesignSaveButton.IsEnabled = true;
        ServiceQuickNameBox.IsEnabled = ServiceQuickTitleBox.IsEnabled = true;
        SelectServiceTopic(nameof(SecOverview));
    }


    void ServiceScroll_ManipulationBoundaryFeedback(object sender, System.Windows.Input.ManipulationBoundaryFeedbackEventArgs e)
    {
        // Marking the event handled stops WPF's default boundary feedback, which shifts the window
        // when a touch pan runs past the scroll limits.
        e.Handled = true;
    }


    static HttpClient CreateServiceUpdateClient()
        => new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };


    void StartSoftwareUpdateCheck()
    {
        // Interlocked.Exchange lets only the first call start a check; every later call sees 1 and
        // returns.
        if (Interlocked.Exchange(ref _startupUpdateCheckStarted, 1) != 0)
        {
            return;
        }
        var lifetime = _remoteCommandLifetime.Token;
        var installed = App.TryGetAppVersion();
        ServiceUpdateText.Text = "Controleren op een nieuwere Windows-versie…";
        _ = Task.Run(async () =>
        {
            string message;
            var updateAvailable = false;
            try
            {
                using var http = CreateServiceUpdateClient();
                var release = await ServiceUpdatePackage.ReadReleaseAsync(http, lifetime);
                updateAvailable = ServiceUpdatePackage.IsNewer(release, installed);
                message = DescribeSoftwareUpdate(release.Version, installed, updateAvailable);
                if (updateAvailable) AppendRuntimeLog($"Windows-update beschikbaar: {release.Version} (geïnstalleerd: {installed}).");
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or
                IOException or InvalidDataException or JsonException)
            {
                message = "Versiecontrole bij opstarten mislukt. Kies Bijwerken om opnieuw te controleren.";
                AppendRuntimeLog("Windows-versiecontrole bij opstarten mislukt (" + exception.GetType().Name + ").");
            }
            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    // The startup result is dropped if a manual check ran or an update is busy, so
                    // it never overwrites newer text.
                    if (!lifetime.IsCancellationRequested && !_serviceUpdateBusy && !_serviceUpdateCheckedManually)
                    {
                        ServiceUpdateText.Text = message;
                        if (updateAvailable) ServiceUpdateButton.Content = "Update beschikbaar";
                    }
                }, System.Windows.Threading.DispatcherPriority.Background, lifetime);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested || Dispatcher.HasShutdownStarted)
            {
            }
        }, lifetime);
    }


    static string DescribeSoftwareUpdate(string available, string installed, bool isNewer)
        => isNewer
            ? $"Versie {available} is beschikbaar. Deze booth draait {installed}."
            : $"Deze booth draait {installed}. Er is geen nieuwere versie gepubliceerd voor het servicemenu.";


    /// <summary>
    /// The policy receives the kiosk origin of the current grant, whether the given grant is the
    /// current one, panel visibility, guest, payment and busy state, and maintenance locks, and
    /// returns its block text or null.
    /// </summary>
    string? ServiceUpdateBlock(ServiceMenuGrant? grant) => ServiceUpdatePolicy.Block(new ServiceActionInput(
        _serviceGrant?.Origin == ServiceMenuAccessOrigin.Kiosk,
        _serviceGrant == grant, ServicePanel.Visibility == Visibility.Visible, CurrentConfigGate().GuestSessionActive,
        CurrentConfigGate().PaymentPending, CurrentConfigGate().NativeWorkBusy || ActivitySnapshot().Busy,
        _activity.MaintenanceActive || _toolMaintenanceLock), _serviceUpdateBusy, _desktopPaused);
}
