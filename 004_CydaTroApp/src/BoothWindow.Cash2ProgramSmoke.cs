/*
 * Runs an end-to-end smoke test of the keystroke-driven cash program against copies of a fixture
 * executable, and lazily builds the cash book store. RunCash2ProgramSmokeAsync copies the fixture
 * into a fresh temp tree and points the static smoke overrides at that copy. It then drives the
 * CI2 configuration, the service panel and the watchdog through a fixed sequence, recording every
 * check through a local Step helper. ClassifyFixtureRun starts a separate fixture copy,
 * temporarily swaps the exe and hash state, observes windows once and restores the earlier values.
 * A finally block resets the configuration, kills fixture processes and clears the overrides;
 * afterwards a JSON report is written and the application shuts down with exit code 0 or 1.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using CydaTro.Core.Payments;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Security;
using CydaTro.Infrastructure.Storage;
using System.Diagnostics;

namespace CydaTro.App;

public partial class BoothWindow
{
    /// <summary>
    /// A blank or whitespace-only box falls back to "EUR"; otherwise the text is trimmed and
    /// upper-cased, so " usd " becomes "USD".
    /// </summary>
    private string CashCurrency =>
        string.IsNullOrWhiteSpace(ServiceCashCurrencyBox.Text)
            ? "EUR" : ServiceCashCurrencyBox.Text.Trim().ToUpperInvariant();

    /// <summary>
    /// The JSON report goes to reportPath, and a progress log sits beside it with a ".progress.log"
    /// suffix. fixtureSource must hold exactly one CydaTro.Ci2Fixture.exe. The method always ends
    /// by shutting down the application.
    /// </summary>
    private async Task RunCash2ProgramSmokeAsync(
        string reportPath, string fixtureSource)
    {
        // Holds one anonymous record per check, in the order the checks ran; it is serialized
        // unchanged into the report.
        var steps = new List<object>();
        // Holds the name of the first failed step; it stays null only if every step passed, which
        // selects exit code 0.
        string? failure = null;
        string progress = reportPath + ".progress.log";
        // The progress log lives next to the report, so its directory must exist before the first
        // write.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
        // WriteAllText overwrites any earlier log, so each run starts with a fresh progress file.
        File.WriteAllText(progress,
            $"{DateTimeOffset.UtcNow:O} cash2_fixture_start pid={Environment.ProcessId}{Environment.NewLine}");
        // Records the step with a TickCount64 timestamp and appends one line to the progress log.
        // Logging errors are swallowed so that a locked or missing log cannot abort the test.
        void Step(string step, bool ok, object? observed = null)
        {
            steps.Add(new { step, ok, observed, atMs = Environment.TickCount64 });
            try
            {
                File.AppendAllText(progress,
                    $"{DateTimeOffset.UtcNow:O} step={step} ok={ok} detail={System.Text.Json.JsonSerializer.Serialize(observed)}{Environment.NewLine}");
            }
            catch { /* rapportage mag de test niet breken */ }
            // CompareExchange only writes when failure is still null, so a later failing step
            // never replaces the name of the first one.
            if (!ok) Interlocked.CompareExchange(ref failure, step, null);
        }
        // A GUID in "N" format makes the root unique per run; the cleanup in the finally block
        // kills only ci2 processes whose module path starts with this root.
        var root = Path.Combine(Path.GetTempPath(), "torrinia-ci2-smoke-" + Guid.NewGuid().ToString("N"));
        var ci2 = Path.Combine(root, "CASH-Interface2 keystroke edition");
        // The decoy gets the same fixture files, so its exe is byte-identical and differs only in
        // path.
        var decoyDir = Path.Combine(root, "elders");
        Process? decoy = null;
        var extraProcs = new List<Process>();
        try
        {
            CopyDir(fixtureSource, ci2);
            CopyDir(fixtureSource, decoyDir);   // hetzelfde bestand op elk spoor
            // Single() throws when the fixture exe is missing or duplicated; the catch then
            // records an "exception" step.
            var payload = Directory.GetFiles(ci2, "CydaTro.Ci2Fixture.exe").Single();

            // ci2.exe and ci2remote.exe in the ci2 folder are byte-identical copies of the fixture
            // payload.
            var exePath = Path.Combine(ci2, "ci2.exe");
            File.Copy(payload, exePath);
            // identieke kopie ook als ci2remote.exe
            File.Copy(payload, Path.Combine(ci2, "ci2remote.exe"));
            // The decoy has the same file name ci2.exe but sits under decoyDir; it is used later
            // to check that only the copy at exePath counts as the owned program.
            var decoy0 = Path.Combine(decoyDir, "ci2.exe");   // zelfde naam, ander pad
            File.Copy(Path.Combine(decoyDir, "CydaTro.Ci2Fixture.exe"), decoy0);
            // remoteLast returns the first tab-separated field of each line in remote-log.txt, in
            // file order. A missing file yields an empty array, so command counts start at zero.
            var remoteLog = Path.Combine(ci2, "remote-log.txt");
            string[] remoteLast() => File.Exists(remoteLog)
                ? [.. File.ReadAllLines(remoteLog).Select(l => l.Split('\t')[0])]
                : Array.Empty<string>();

            _ = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Cast to uint so it can be compared with the ids returned by
            // FocusBothOnFixtureWindows.
            var ownPid = (uint)Environment.ProcessId;
            // Key state and outbox count are taken before any step; the last check compares them
            // again to show that no credit came from the process or its windows.
            var keyBefore = ReadCi2KeyState();
            var outboxBefore = Ci2OutboxPending();
            // This base config is reused throughout; `with` copies flip only KeystrokeEnabled for
            // the off/on toggles.
            var cfg = new Ci2Config
            {
                Mode = "keystroke",
                KeystrokeEnabled = true,
                KeystrokeSource = "key",
                KeystrokeKey = "F9"
            };

            // Runs before any override is set, so the freshly copied exe must not be trusted on
            // its own.
            Step("fixture_untrusted_without_injection", !Ci2BinaryTrusted(exePath));
            // Clears the cached hash results so that later trust checks recompute against the file
            // that now exists.
            s_ci2HashCache = null; // bestand bestaat nu wél — niet onterecht negatief
            // These statics point trust at exePath with its real SHA-256, allow payment, disable
            // vendor autostart and place the app start five minutes back; the finally block resets
            // each one to null.
            s_ci2SmokeTrustedExe = exePath;
            s_ci2SmokeTrustedSha256 = Sha256OfFile(exePath);
            s_ci2SmokePaymentAllowed = true;
            s_ci2SmokeVendorAutostart = false;
            s_ci2SmokeAppStartedAt = DateTimeOffset.UtcNow.AddMinutes(-5);
            // Set on this process and never cleared here, so every child started afterwards
            // inherits it, including the decoy and the classification runs.
            Environment.SetEnvironmentVariable("TORRINIA_CI2_FIXTURE_ARGS",
                "--osd-delay-ms=2500 --main-show-default --settings-popup-every-ms=9000");

            // === boot met opgeslagen keystroke-instelling: precies één start ===
            ApplyCi2KeystrokeConfig(cfg);
            // After most ApplyCi2KeystrokeConfig calls the program timer is stopped; the test then
            // advances state only through Pump and the wait helpers.
            _ci2ProgTimer?.Stop();
            // Success needs CI2 mode active and this process among the ids returned by
            // FocusBothOnFixtureWindows, within a limit of 8000.
            bool started = await WaitUntilAsync(() => PagerWire.IsCi2
                && PagerWire.FocusBothOnFixtureWindows().Contains(ownPid), 8000);
            // Requires exactly one launch; a second launch during boot fails this step.
            Step("boot_with_selected_config_starts_once",
                started && Ci2SmokeLaunchCount == 1,
                new { Ci2SmokeLaunchCount, procs = Ci2CountByIdentity() });
            // The pattern needs a non-null owned record with Pid above zero and a path equal to
            // exePath.
            Step("pid_and_starttime_recorded",
                _ci2ProgOwned is { Pid: > 0 } o && o.Path == exePath,
                _ci2ProgOwned?.ToString());

            await BoothWindow.Pump(1);
            // Checked right after boot, before the wait for the late OSD below.
            Step("hidden_osd_before_late_show",
                _ci2OsdSummary == "osd_hidden", new { _ci2OsdSummary, Ci2LastWindows });

            // === late OSD: klasseherkenning ===
            bool late = await WaitUntilAsync(
                () => Ci2SmokeFocusBothOnFixture(out _), 8000);
            // The OSD must be identified by its window class TFormDisplay, not merely by its being
            // present.
            Step("late_osd_recognized_by_class", late
                && Ci2LastWindows.Any(w => w.Kind == Ci2WindowKind.Osd
                                           && w.ClassName == "TFormDisplay"),
                Ci2LastWindows);
            // Every TForm1 window must be classified as Settings; the check also passes when there
            // is no TForm1 window.
            Step("settings_never_osd", Ci2LastWindows
                .Where(w => w.ClassName == "TForm1")
                .All(w => w.Kind == Ci2WindowKind.Settings), null);

            // === verborgen blijven na starten ===
            Step("settings_stay_hidden_torrinia_never_shows", Ci2LastWindows
                .Where(w => w.Kind == Ci2WindowKind.Settings).All(w => !w.Visible), null);

            // The last command written to the remote log must turn total blocking off, which means
            // acceptance is open.
            Step("acceptance_open_via_ci2remote",
                remoteLast().LastOrDefault() == "TOTALBLOCKING_OFF",
                remoteLast());
            Step("focus_stays_booth",
                PagerWire.FocusBothOnFixtureWindows().Contains(ownPid), null);

            // A conceal counter of zero means the settings windows were never visible and needed
            // no hiding.
            Step("launch_window_style_kept_settings_hidden",
                Ci2SettingsConcealed == 0
                && Ci2LastWindows.Where(w => w.Kind == Ci2WindowKind.Settings).All(w => !w.Visible),
                new { Ci2SettingsConcealed, Ci2LastWindows });

            // === popup verschijnt gecontroleerd ===
            bool popped = await WaitUntilAsync(() => Ci2LastWindows.Any(w => w.ClassName == "TForm1"
                    && w.Kind == Ci2WindowKind.Settings), 15000);
            // Checked after the popup wait allows up to 15000; settings must be present yet
            // invisible.
            await BoothWindow.Pump(1);
            Step("popup_settings_concealed_outside_service_menu",
                popped
                && Ci2LastWindows.Where(w => w.Kind == Ci2WindowKind.Settings).All(w => !w.Visible),
                new { Ci2SettingsConcealed, Ci2LastWindows });
            Step("popup_focus_back_on_booth",
                PagerWire.FocusBothOnFixtureWindows().Contains(ownPid), null);
            // OSD is NIET geconcealed
            Step("osd_still_vendor_visible", Ci2LastWindows
                .Any(w => w.Kind == Ci2WindowKind.Osd && w.Visible), Ci2LastWindows);

            // === instellingen openen vanuit het servicemenu ===
            ServicePanel.Visibility = Visibility.Visible;
            // The concealed count is read after the click, so any concealment during the operator
            // session shows up as a rise.
            ServiceOpenCi2Settings_Click(this, new RoutedEventArgs());
            int concealedBefore = Ci2SettingsConcealed;
            bool opened = await WaitUntilAsync(
                () => Ci2LastWindows.Any(w => w.Kind == Ci2WindowKind.Settings && w.Visible), 15000);
            // Opening from the service menu must show the settings without raising
            // Ci2SettingsConcealed.
            Step("operator_unlock_keeps_settings_visible",
                opened && Ci2SettingsConcealed == concealedBefore,
                new { Ci2SettingsConcealed, concealedBefore });
            // The panel is collapsed first, then the close handler runs, just as when an operator
            // closes the menu.
            ServicePanel.Visibility = Visibility.Collapsed;
            OnServiceMenuClosedByOperator();
            _ci2ProgTimer?.Stop();
            await BoothWindow.Pump(1);
            Step("service_close_relocks_and_conceals", Ci2LastWindows
                .Where(w => w.Kind == Ci2WindowKind.Settings).All(w => !w.Visible)
                && PagerWire.FocusBothOnFixtureWindows().Contains(ownPid),
                Ci2LastWindows);

            // === status/OSD herstart niet (dubbelklik / opnieuw opslaan) ===
            int remoteCount = remoteLast().Length;
            // Applies the same config twice with pumps in between. Still one process, one launch
            // and an unchanged remote log length prove that re-saving neither restarts the program
            // nor resends commands.
            ApplyCi2KeystrokeConfig(cfg);
            _ci2ProgTimer?.Stop();
            await BoothWindow.Pump(2);
            ApplyCi2KeystrokeConfig(cfg);   // opnieuw opslaan
            _ci2ProgTimer?.Stop();
            await BoothWindow.Pump(2);
            Step("config_saved_twice_no_duplicate",
                Ci2CountByIdentity() == 1 && Ci2SmokeLaunchCount == 1
                && remoteLast().Length == remoteCount,
                new { Ci2SmokeLaunchCount, remote = remoteLast() });

            // === foreign: andere EXE met dezelfde bestandsnaam wordt gelaten ===
            decoy = Process.Start(new ProcessStartInfo(decoy0)
            { UseShellExecute = false, WorkingDirectory = decoyDir })!;
            // Added here so that the finally block kills the decoy even if a later step throws.
            extraProcs.Add(decoy);
            // Waits 1500 so that the decoy has windows to classify.
            await Task.Delay(1500);   // laat de decoy zijn vensters aanmaken
            // Marks the decoy pid as foreign for this single observation; it is cleared right
            // after so that later steps are unaffected.
            s_ci2SmokeForeignPids = new HashSet<uint> { (uint)decoy.Id };
            await BoothWindow.Pump(1);
            // All decoy windows must be ForeignCi2, at least one other window must not be, and the
            // owned count must still be one.
            Step("decoy_same_name_other_path_foreign",
                Ci2LastWindows.Where(w => w.Pid == decoy.Id)
                    .All(w => w.Kind == Ci2WindowKind.ForeignCi2)
                && Ci2LastWindows.Any(w => w.Pid != decoy.Id
                    && w.Kind != Ci2WindowKind.ForeignCi2)
                && Ci2CountByIdentity() == 1, Ci2LastWindows
                    .Where(w => w.Pid == decoy.Id).ToArray());
            s_ci2SmokeForeignPids = null;

            // === menu open: blokkeer; menu dicht: ontgrendel; open = uit ===
            ServicePanel.Visibility = Visibility.Visible;
            await BoothWindow.Pump(2);
            // Only making the panel visible, without any click, must be enough to turn total
            // blocking on.
            Step("service_menu_blocks_acceptance",
                remoteLast().LastOrDefault() == "TOTALBLOCKING_ON",
                remoteLast());
            ServicePanel.Visibility = Visibility.Collapsed;
            OnServiceMenuClosedByOperator();
            _ci2ProgTimer?.Stop();
            await BoothWindow.Pump(1);
            Step("service_menu_close_resumes_payment",
                remoteLast().LastOrDefault() == "TOTALBLOCKING_OFF",
                remoteLast());

            // === toggle uit dicht / aan open; actieve config wint ===
            ApplyCi2KeystrokeConfig(cfg with { KeystrokeEnabled = false });
            await BoothWindow.Pump(1);
            // Disabling keystroke must block acceptance and also clear the active keystroke
            // config.
            Step("toggle_off_blocks",
                remoteLast().LastOrDefault() == "TOTALBLOCKING_ON"
                && _ci2KsConfig == null, null);
            ApplyCi2KeystrokeConfig(cfg);
            _ci2ProgTimer?.Stop();
            await BoothWindow.Pump(1);
            // Re-enabling must reopen acceptance without starting a second process.
            Step("toggle_on_again_no_duplicate",
                Ci2CountByIdentity() == 1
                && remoteLast().LastOrDefault() == "TOTALBLOCKING_OFF",
                remoteLast());

            // === servicemenu open: toggle blijft geblokkeerd ===
            int beforeMenuToggle = remoteLast().Length;
            ServicePanel.Visibility = Visibility.Visible;
            ApplyCi2KeystrokeConfig(cfg with { KeystrokeEnabled = false });
            ApplyCi2KeystrokeConfig(cfg);
            _ci2ProgTimer?.Stop();
            bool menuToggled = await WaitUntilAsync(() => remoteLast().Length
                >= beforeMenuToggle + 2, 8000);
            var afterMenu = remoteLast().Skip(beforeMenuToggle).ToArray();
            Step("toggle_during_service_menu_stays_blocked",
                menuToggled && afterMenu.Length > 0
                && afterMenu.All(command => command == "TOTALBLOCKING_ON")
                && Ci2CountByIdentity() == 1, afterMenu);
            ServicePanel.Visibility = Visibility.Collapsed;
            OnServiceMenuClosedByOperator();
            _ci2ProgTimer?.Stop();
            await BoothWindow.Pump(1);

            // === backoff: geen directe herstart, na de wachttijd één nieuwe start ===
            _ci2ProgLastLaunch = DateTimeOffset.UtcNow;
            // Last launch is set to now first, so the kill falls inside the backoff window. Only
            // ci2 processes whose main module equals exePath are killed, which leaves the decoy
            // path alone.
            foreach (var p in Process.GetProcessesByName("ci2"))
            {
                using (p)
                {
                    try
                    {
                        // Reading MainModule can throw for an exited or inaccessible process;
                        // those errors are swallowed and that process is skipped.
                        if (string.Equals(p.MainModule?.FileName, exePath,
                            StringComparison.OrdinalIgnoreCase)) p.Kill();
                    }
                    catch { }
                }
            }
            await Task.Delay(800);   // watchdog ziet de val en start niet
            await BoothWindow.Pump(2);
            // After the kill there must be no owned process, at least one counted failure and the
            // state "backoff".
            Step("crash_backoff_no_immediate_restart",
                Ci2CountByIdentity() == 0 && _ci2ProgFailures >= 1
                && _ci2ProgState == "backoff",
                new { _ci2ProgFailures, _ci2ProgState });
            // Backdates the last launch by the current backoff plus one second, so the wait has
            // already elapsed; if BackoffFor returned 5 s, the last launch would lie 6 s in the
            // past.
            _ci2ProgLastLaunch = DateTimeOffset.UtcNow
                - Ci2KeystrokeProgram.BackoffFor(_ci2ProgFailures)
                - TimeSpan.FromSeconds(1);
            started = await WaitUntilAsync(() => Ci2CountByIdentity() == 1, 8000);
            // Exactly one relaunch is allowed, which brings the total launch count to 2.
            Step("restart_after_backoff_once", started
                && Ci2SmokeLaunchCount == 2, new { Ci2SmokeLaunchCount });

            // === DPI 100/150/200 % ===
            foreach (var scale in new[] { "1", "1.5", "2" })
            {
                // The dot is replaced for the folder name, so "1.5" becomes "dpi1_5".
                var dir = Path.Combine(root, "dpi" + scale.Replace('.', '_'));
                var c = await ClassifyFixtureRun(dir, fixtureSource,
                    p => Sha256OfFile(p),
                    "--scale=" + scale + " --settings-osd-size --main-visible");
                // Each scale run must classify every TForm1 as Settings and still find an OSD.
                Step("dpi_" + scale + "_settings_on_osd_size_not_osd",
                    c.Settings && c.Osd, c);
            }

            // === onbekend venster wordt niet als OSD herkend ===
            var unknown = await ClassifyFixtureRun(Path.Combine(root, "unknown"), fixtureSource,
                p => Sha256OfFile(p), "--no-osd --extra-class=TFormDisplayX");
            // The fixture shows no OSD but a similarly named extra class; the summary must say the
            // OSD was not recognized.
            Step("unexpected_window_osd_not_recognized",
                unknown.Summary == "osd_not_recognized" && !unknown.Osd, unknown);

            // === onbekende hash: OSD niet herkend ===
            var untrusted = await ClassifyFixtureRun(Path.Combine(root, "untrusted"), fixtureSource,
                _ => new string('0', 64), "");
            // The hash delegate returns a fixed string instead of the file's hash, and the OSD
            // must then go unrecognized.
            Step("untrusted_binary_osd_not_recognized",
                untrusted.Summary == "osd_not_recognized", untrusted);
            Step("label_osd_not_recognized",
                Ci2WindowIdentity.Label("osd_not_recognized") == "OSD niet herkend");

            // === late activation ===
            ApplyCi2KeystrokeConfig(cfg with { KeystrokeEnabled = false });
            await BoothWindow.Pump(1);
            ApplyCi2KeystrokeConfig(cfg);
            // Re-enabling after a disable must bring CI2 mode and booth focus back, within a limit
            // of 8000.
            var late2 = await WaitUntilAsync(() =>
                PagerWire.IsCi2 &&
                PagerWire.FocusBothOnFixtureWindows().Contains(ownPid), 8000);
            Step("late_activation_from_admin", late2, null);

            // === zonder PIN-menu geen toegang tot de instellingen ===
            ServiceOpenCi2Settings_Click(this, new RoutedEventArgs());
            // With the panel collapsed, the settings click must only put an explanation in the
            // text box.
            Step("settings_explain_refused_without_pin_menu",
                ServiceCi2SettingsText.Text.Contains("niet de gekozen")
                || ServiceCi2SettingsText.Text.Contains("sessie"),
                ServiceCi2SettingsText.Text);

            // === PIN-menu open → uitleg, geen vensterverandering ===
            ServicePanel.Visibility = Visibility.Visible;
            await BoothWindow.Pump(1);
            ServiceOpenCi2Settings_Click(this, new RoutedEventArgs());
            // With the panel visible, the text must name the shortcut and every settings window
            // must stay hidden.
            Step("settings_explain_in_pin_menu_never_opens_window",
                ServiceCi2SettingsText.Text.Contains("Ctrl+Alt+S")
                && Ci2LastWindows.Where(w => w.Kind == Ci2WindowKind.Settings)
                    .All(w => !w.Visible),
                ServiceCi2SettingsText.Text);
            ServicePanel.Visibility = Visibility.Collapsed;

            // Compares key state and outbox count with the values taken before the first step.
            Step("no_credit_from_process_or_window",
                ReadCi2KeyState() == keyBefore &&
                Ci2OutboxPending() == outboxBefore,
                new { keyBefore, keyAfter = ReadCi2KeyState(), outboxBefore, outboxAfter = Ci2OutboxPending() });
            Step("focus_stays_booth_end",
                PagerWire.FocusBothOnFixtureWindows().Contains(ownPid));
        }
        catch (Exception ex) { Step("exception", false, ex.ToString()); }
        finally
        {
            // géén achterblijvende keystroke na de test
            try { ApplyCi2KeystrokeConfig(new Ci2Config()); } catch { }
            // Kills every ci2 process started from under root, including the classification runs;
            // processes under other paths are left alone.
            foreach (var p in Process.GetProcessesByName("ci2"))
                using (p) { try { if (p.MainModule?.FileName?.StartsWith(
                    root, StringComparison.OrdinalIgnoreCase) == true) p.Kill(); } catch { } }
            // Extra processes are killed if still running and always disposed.
            foreach (var p in extraProcs)
            {
                try { if (!p.HasExited) p.Kill(); } catch { }
                p.Dispose();
            }
            // Clears the overrides set during the test, so trust decisions fall back to their
            // normal path.
            s_ci2SmokeTrustedExe = null;
            s_ci2SmokeTrustedSha256 = null;
            s_ci2SmokePaymentAllowed = null;
            s_ci2SmokeVendorAutostart = null;
            s_ci2SmokeAppStartedAt = null;
        }
        // The report directory is created again before the final write.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath))!);
        // The report fixes kind, fixture facts and tested constants, then adds the first failure
        // and all steps.
        var payload2 = new
        {
            kind = "cash2_program_fixture",
            vendor_facts = "windows_fixture_not_vendor_not_hardware",
            tested = new
            {
                version = "2.8.4.8",
                sha256 = "33915ad6f19ce4eb51d408c06febca3a2573acdfa889a2da9ced40f64adde5c6",
                osdClass = "TFormDisplay",
                settingsClass = "TForm1",
            },
            failure,
            steps
        };
        // Indented output keeps the report readable as text.
        var json = System.Text.Json.JsonSerializer.Serialize(payload2,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(reportPath, json);
        // Exit code 1 whenever any step failed.
        Application.Current.Shutdown(failure is null ? 0 : 1);
    }

    /// <summary>
    /// Starts a fresh fixture copy in dir and treats it as the validated, trusted program for one
    /// observation pass. It returns the summary, whether settings were classified correctly,
    /// whether an OSD was seen, and this process's windows.
    /// </summary>
    private async Task<Ci2ClassifyResult> ClassifyFixtureRun(string dir,
        string fixtureSource, Func<string, string> sha, string args)
    {
        CopyDir(fixtureSource, dir);
        var path = Path.Combine(dir, "ci2.exe");
        File.Copy(Path.Combine(dir, "CydaTro.Ci2Fixture.exe"), path);
        // The previous values are captured so the finally block can restore them whatever the
        // outcome.
        var prevExe = s_ci2ValidatedExe;
        var prevTrusted = s_ci2SmokeTrustedExe;
        var prevSha = s_ci2SmokeTrustedSha256;
        var prevProgExe = _ci2ProgExe;
        var psi = new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = dir };
        // Arguments are split on single spaces with empty entries dropped, so an empty string
        // passes no arguments and quoted values are not supported.
        foreach (var a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        try
        {
            s_ci2ValidatedExe = path;
            s_ci2SmokeTrustedExe = path;
            s_ci2SmokeTrustedSha256 = sha(path);
            _ci2ProgExe = path;
            // Gives the fixture 1800 to create its windows before the single observation.
            await Task.Delay(1800);
            Ci2ObserveWindows(true);
            // Only windows of this run's pid count; windows of other running copies are ignored.
            var mine = Ci2LastWindows.Where(w => w.Pid == p.Id).ToList();
            // Settings is true only when at least one TForm1 exists and every TForm1 is classified
            // Settings.
            return new Ci2ClassifyResult(_ci2OsdSummary,
                mine.Where(w => w.ClassName == "TForm1").All(w => w.Kind == Ci2WindowKind.Settings)
                && mine.Any(w => w.ClassName == "TForm1"),
                mine.Any(w => w.Kind == Ci2WindowKind.Osd), mine);
        }
        finally
        {
            // Restores the saved state and clears the hash cache, so that a hash computed during
            // this run does not influence later trust checks.
            try { p.Kill(); } catch { }
            s_ci2ValidatedExe = prevExe;
            s_ci2SmokeTrustedExe = prevTrusted;
            s_ci2SmokeTrustedSha256 = prevSha;
            _ci2ProgExe = prevProgExe;     // geen test-exe in de programma-staat
            s_ci2HashCache = null;
        }
    }

    /// <summary>
    /// Copies only the top-level files, overwriting existing ones; subdirectories are not copied.
    /// </summary>
    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)), overwrite: true);
    }

    /// <summary>
    /// Builds the database, cash book store and ledger uploader once, then returns the cached store
    /// on later calls.
    /// </summary>
    private async Task<CydaTro.Infrastructure.Storage.CashBookStore> CashBookAsync()
    {
        if (_cashBook is not null) return _cashBook;
        var db = new LocalDatabase(null);
        await db.InitializeAsync(default);
        var store = new CydaTro.Infrastructure.Storage.CashBookStore(db, null);
        await store.InitializeAsync(default);
        var identity = new DeviceIdentityService(db, AppPaths.DevicePrivateKeyPath, null);
        var credentials = new DeviceCredentialService(db, identity);
        // The API client takes the device key from the credential service on each call through the
        // delegate, and signs requests with the device private key.
        var uploader = new CydaTro.Infrastructure.Storage.CashLedgerUploader(db, store,
            new CydaTroCashLedgerApiClient(new HttpClient { BaseAddress = CloudApiBase.Resolve() },
                async ct => (await credentials.GetOrCreateAsync(ct)).DeviceKey,
                new DeviceRequestSigner(AppPaths.DevicePrivateKeyPath, null)),
            null);
        await uploader.InitializeAsync(default);
        // The uploader is kept in its own field; the store is cached only after every
        // initialization step has succeeded.
        _cashUploader = uploader;
        return _cashBook = store;
    }
}
