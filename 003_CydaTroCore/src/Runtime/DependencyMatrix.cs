/*
 * Turns a DependencyFacts snapshot into a DependencyReport. Evaluate builds one DependencyItem per
 * dependency in a fixed order: webview2, dotnet_runtime, printer, camera, relay, payment. Each
 * private helper maps facts to a state and a Required flag, and Evaluate then derives block codes
 * and three blocked flags from those items. PaymentBlockReason later checks a stored report's
 * contract, timestamp, age against Lease and item count before reporting its first block. Null
 * facts come out as Unknown, never Present.
 */
using CydaTro.Core.Payments;

namespace CydaTro.Core.Runtime;

/// <summary>
/// Pure dependency-matrix: leidt uit waargenomen feiten de toestand van elke afhankelijkheid af, het
/// rapport dat daaruit volgt, en — kern — <b>eerlijk geblokkeerd werk</b>.
///
/// "unknown" is niet hetzelfde als "missing": ontbrekend bewijs
/// blokkeert de betalende flow en vraagt om verificatie, het beweert geen ontbrekende hardware.
/// </summary>
public static class DependencyMatrix
{
    /// <summary>
    /// now is stored as AtUtc and source is copied as is; neither one changes any state or block.
    /// </summary>
    public static DependencyReport Evaluate(DependencyFacts f, DateTimeOffset now, string source)
    {
        // The order in which items are added is fixed by the index reads below (0 = webview2, 2 =
        // printer, 3 = camera, 4 = relay, 5 = payment), so any reordering or insertion must update
        // those indexes.
        var items = new List<DependencyItem>();

        // WebView2: zonder runtime geen shell.
        items.Add(new DependencyItem(
            "webview2",
            f.WebView2Probed
                ? string.IsNullOrWhiteSpace(f.WebView2Version) ? DependencyState.Missing : DependencyState.Present
                : DependencyState.Unknown,
            Required: true,
            Detail: string.IsNullOrEmpty(f.WebView2Version) ? "WebView2 Evergreen Runtime vereist voor de shell" : $"Evergreen {f.WebView2Version}"));

        // .NET: frameworkafhankelijk ge-publiceerd alleen zou op appliance-pc's ontbrekende runtime betekenen.
        items.Add(new DependencyItem(
            "dotnet_runtime",
            f.SelfContained ? DependencyState.NotApplicable : DependencyState.Unknown,
            Required: false,
            Detail: f.SelfContained ? "self-contained; geen losse .NET-runtime nodig" : "publicatievorm onbekend"));

        items.Add(Printer(f));
        items.Add(Camera(f));
        items.Add(Relay(f));
        items.Add(Payment(f));

        var blocks = new List<string>();
        // The shell is blocked unless WebView2 is Present, so Unknown (not probed) blocks it too,
        // for example as "dependency_webview2_unknown".
        DependencyItem hostItem = items[0], printItem = items[2];
        bool shellBlocked = hostItem.State != DependencyState.Present;
        if (shellBlocked) blocks.Add($"dependency_webview2_{hostItem.State.ToString().ToLowerInvariant()}");

        // The printer blocks only when printing is required; when it is not, Printer returns
        // NotApplicable and no block is added.
        bool printBlocked = f.PrintRequired && printItem.State != DependencyState.Present;
        if (printBlocked) blocks.Add($"dependency_printer_{printItem.State.ToString().ToLowerInvariant()}");

        // Camera never returns NotApplicable, so any camera state other than Present, such as
        // Unknown or Missing, adds a block.
        if (!items[3].State.Equals(DependencyState.Present) &&
            items[3].State is not DependencyState.NotApplicable)
            blocks.Add($"dependency_camera_{items[3].State.ToString().ToLowerInvariant()}");

        // Only required relay items block, so NotApplicable and an unset board type (Unknown with
        // Required false) pass. A recognised board never reaches Present, so with its driver
        // present it still adds "dependency_relay_hardwaretestrequired".
        if (items[4].Required && items[4].State != DependencyState.Present)
            blocks.Add($"dependency_relay_{items[4].State.ToString().ToLowerInvariant()}");

        // Betaling: zonder aanwezige betaaladapter en zonder andere blokkades geen vrijgave.
        bool paymentReleaseBlocked = shellBlocked || printBlocked || blocks.Count > 0
                                      || (items[5].Required && items[5].State != DependencyState.Present);
        // This code is added after paymentReleaseBlocked is computed, but that flag already counts
        // the same condition and all earlier blocks.
        if (items[5].Required && items[5].State != DependencyState.Present)
            blocks.Add("dependency_payment_adapter_disabled");

        // PaidPrintingBlocked also follows the shell, so a missing WebView2 blocks paid printing
        // even when printing is not required.
        return new DependencyReport
        {
            AtUtc = now,
            Source = source,
            Items = items,
            ShellBlocked = shellBlocked,
            PaidPrintingBlocked = printBlocked || shellBlocked,
            PaymentReleaseBlocked = paymentReleaseBlocked,
            Blocks = blocks
        };
    }

    /// <summary>
    /// Checks run from the broadest gap to the narrowest, and the first one that fails decides the
    /// state; a Present printer reports in its detail whether a physical print proof exists, but
    /// that does not change the state.
    /// </summary>
    private static DependencyItem Printer(DependencyFacts f)
    {
        if (!f.PrintRequired)
            return new DependencyItem("photo_printer", DependencyState.NotApplicable, false, "printen uit");
        if (string.IsNullOrWhiteSpace(f.SelectedQueue))
            return new DependencyItem("photo_printer", DependencyState.Missing, true, "geen exacte queue gekozen");
        if (f.QueueInstalled is null)
            return new DependencyItem("photo_printer", DependencyState.Unknown, true, "printerinventaris niet gelezen");
        if (f.QueueInstalled == false)
            return new DependencyItem("photo_printer", DependencyState.Missing, true, $"queue '{f.SelectedQueue}' ontbreekt");
        if (string.IsNullOrWhiteSpace(f.PrinterDriver))
            return new DependencyItem("photo_printer", DependencyState.Unknown, true, "vendor-driver niet vastgesteld");
        return new DependencyItem("photo_printer", DependencyState.Present, true,
            $"{f.PrinterDriver}; {(f.PrinterProofValid ? "printerbewijs geldig" : "queue en driver aanwezig, fysieke afdruk niet bevestigd")}");
    }

    /// <summary>
    /// When a vendor SDK is required, the UVC result is ignored entirely. Either path maps true,
    /// false and null to Present, Missing and Unknown, always with Required true.
    /// </summary>
    private static DependencyItem Camera(DependencyFacts f)
    {
        if (f.VendorCameraSdkRequired)
            return f.VendorCameraSdkPresent switch
            {
                true => new DependencyItem("camera", DependencyState.Present, true, "fabrikant-SDK/driver aanwezig"),
                false => new DependencyItem("camera", DependencyState.Missing, true, "fabrikant-SDK/driver ontbreekt"),
                null => new DependencyItem("camera", DependencyState.Unknown, true, "fabrikant-SDK/driver niet gemeten")
            };
        return f.UvcCameraPresent switch
        {
            true => new DependencyItem("camera", DependencyState.Present, true, "UVC-camera gevonden (Windows-klasse-driver)"),
            false => new DependencyItem("camera", DependencyState.Missing, true, "geen UVC-camera gevonden"),
            null => new DependencyItem("camera", DependencyState.Unknown, true, "camera niet gemeten")
        };
    }

    /// <summary>
    /// The value is trimmed and lowercased first, so " None " is treated as none and " HID " as
    /// hid; a whitespace-only value becomes "" and counts as no board.
    /// </summary>
    private static DependencyItem Relay(DependencyFacts f)
    {
        string? board = f.RelayBoard?.Trim().ToLowerInvariant();
        if (board == "none" || board == "")
            return new DependencyItem("relay_board", DependencyState.NotApplicable, false, "geen relais/LED/flitserbord");
        if (board is null)
            return new DependencyItem("relay_board", DependencyState.Unknown, false, "bordtype onbekend; driver niet vast te stellen");
        if (board != "hid" && board != "winusb" && board != "com" && board != "vendor")
            return new DependencyItem("relay_board", DependencyState.Unknown, true, $"onbekend bordtype '{board}'");
        return f.RelayDriverPresent switch
        {
            true => new DependencyItem("relay_board", DependencyState.HardwareTestRequired, true, $"{board}-driver aanwezig; schakeltest vereist"),
            false => new DependencyItem("relay_board", DependencyState.Missing, true, $"{board}-driver ontbreekt"),
            null => new DependencyItem("relay_board", DependencyState.Unknown, true, $"{board}-driver onbekend")
        };
    }

    /// <summary>
    /// An empty, null or "none" adapter is NotApplicable and not required, so it never blocks
    /// payment release by itself.
    /// </summary>
    private static DependencyItem Payment(DependencyFacts f)
    {
        string adapter = f.PaymentAdapter?.Trim().ToLowerInvariant() ?? "";
        if (adapter is "" or "none")
            return new DependencyItem("payment_adapter", DependencyState.NotApplicable, false, "geen betaaladapter; Unconfigured");
        var runtime = PaymentAdapterCatalog.DescribeRuntime(PaymentAdapterCatalog.Parse(adapter),
            f.PaymentAdapterRuntime, f.PaymentAdapterError, f.PayterRuntime, f.PaymentAdapterError);
        // A generic serial line counts as Present but not required, whatever its runtime state;
        // every other kind depends on MayReleasePaidSessions, and a Missing result becomes a
        // required block.
        if (runtime.Kind == PaymentAdapterKind.GenericSerialLine)
            return new DependencyItem("payment_adapter", DependencyState.Present, false, runtime.Reason);
        if (!runtime.MayReleasePaidSessions)
            return new DependencyItem("payment_adapter", DependencyState.Missing, true, runtime.Reason);
        return new DependencyItem("payment_adapter", DependencyState.Present, true, runtime.Reason);
    }

    /// <summary>Maximale leeftijd van een rapport voordat betaling geblokkeerd wordt.</summary>
    public static readonly TimeSpan Lease = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Returns null only when payment may proceed, and otherwise the first failing reason. The
    /// structural checks come before the blocked flags, so an old or malformed report is rejected
    /// even if its flags are clear.
    /// </summary>
    public static string? PaymentBlockReason(DependencyReport? r, DateTimeOffset now)
    {
        if (r is null) return "dependency_report_missing";
        if (r.Contract != DependencyReport.CurrentContract) return "dependency_report_contract_unknown";
        if (r.AtUtc == default) return "dependency_report_without_time";
        // Allows up to 5 minutes of clock skew: a report stamped 4 minutes ahead passes, but one 6
        // minutes ahead is rejected.
        if (r.AtUtc - now > TimeSpan.FromMinutes(5)) return "dependency_report_in_future";
        // Example: a report made at 12:00 is accepted until 12:10, and at 12:11 the 11-minute age
        // is longer than Lease.
        if (now - r.AtUtc > Lease) return "dependency_report_stale";
        if (r.Items.Count == 0) return "dependency_report_empty";
        // If a flag is set but Blocks is empty, which can happen with a parsed report, the generic
        // code is returned.
        if (r.PaymentReleaseBlocked || r.ShellBlocked || r.PaidPrintingBlocked)
            return r.Blocks.FirstOrDefault() ?? "dependency_blocked";
        return null;
    }
}
