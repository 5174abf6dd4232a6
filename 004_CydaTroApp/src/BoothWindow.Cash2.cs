/*
 * Checks, watches and drives an external Ci2 keystroke payment program, and decides whether new
 * booth settings may be applied now. A Ci2 target counts as current only if four things hold: its
 * binary matches a known length and SHA-256, it was captured under the same config object and
 * unpair epoch, its process runs in this session, and the start time matches the one recorded when
 * processes were validated. Window observation builds on that validation: it classifies the
 * program's top-level windows, logs summary changes, and hides windows not allowed outside a
 * ten-minute operator unlock. The config half combines native session flags, a web UI state that
 * expires after a lease, and payment journal checks into a ConfigApplyGate. It also keeps a
 * persisted admin block state and throttles background preparation of candidate assets.
 */
namespace CydaTro.App;

using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.RightsManagement;
using System.Text.Json;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Net.Security;
using System.Runtime.ExceptionServices;
using System.Runtime.Intrinsics.Arm;
using System.Diagnostics.Metrics;
using System.Runtime.Intrinsics.X86;
using System.Runtime.Intrinsics;
using System.Numerics;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using CydaTro.Core.Config;
using CydaTro.Core.Offline;
using CydaTro.Core.Payments;
using CydaTro.Core.Runtime;
using CydaTro.Core.Sessions;
using Diag = System.Diagnostics.Process;
using Core = CydaTro.Core.Payments;
using CoreConfig = CydaTro.Core.Config;
using CydaTro.Hardware;
using CydaTro.Infrastructure.Networking;
using CydaTro.Infrastructure.Storage;
using QRCoder;

public partial class BoothWindow
{
    /// <summary>
    /// Returns true only if the target is still the same live, trusted instance under the current
    /// config; any failure gives false.
    /// </summary>
    async Task<bool> Ci2BlockTargetCurrentAsync(Core.Ci2BlockTarget target, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The dispatcher reads _config and _ci2KsConfig. ReferenceEquals means a replaced config
        // object counts as changed even when its values are equal. So a target captured before a
        // config swap, an unpair or a change of payment mode is refused.
        var configured = await Dispatcher.InvokeAsync(() =>
            ReferenceEquals(target.ConfigOwner, _config) && target.EnrollmentEpoch == EnrollmentStateStore.CurrentUnpairEpoch &&
            target.Configured == (_ci2KsConfig is not null));
        ct.ThrowIfCancellationRequested();
        // The binary check comes before the process is opened; a replaced or altered executable
        // fails here.
        if (!configured || !Ci2BinaryTrusted(target.Instance.Path)) return false;
        try
        {
            using var process = Diag.GetProcessById(target.Instance.Pid);
            // The process must not have exited, its id and UTC start time must match the captured
            // instance, and its main module and session must match. GetProcessById throws for a
            // vanished pid, and MainModule or StartTime can throw for an inaccessible process; the
            // catch maps all of these to false.
            return !process.HasExited &&
                   Core.Ci2WindowIdentity.SameInstance(target.Instance, process.Id, process.StartTime.ToUniversalTime()) &&
                   Core.Ci2KeystrokeProgram.IsValidatedProcess(process.MainModule?.FileName, target.Instance.Path, process.SessionId, target.Instance.SessionId);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns one of three strings: "unsupported" when the request or helper is unacceptable,
    /// "failed" when the target check, launch, exit code or re-check fails, and "sent" only after
    /// exit code 0 with the target still current.
    /// </summary>
    async Task<string> RunCi2BlockHelperAsync(Core.Ci2BlockTarget target, string want, CancellationToken ct)
    {
        if (!await Ci2BlockTargetCurrentAsync(target, ct)) return "failed";
        var exe = target.Instance.Path;
        var dir = Path.GetDirectoryName(exe) ?? "";
        var remote = Path.Combine(dir, "ci2remote.exe");
        // Allowed yields the single argument the helper may receive for the requested action, or
        // null to refuse it.
        var arg = Core.Ci2VendorContract.Allowed(want);
        // The helper must exist next to the validated executable and pass the sibling check, so no
        // other ci2remote.exe is ever started.
        if (arg is null || !File.Exists(remote) || !Core.Ci2VendorContract.IsSiblingTool(remote, exe, "ci2remote.exe")) return "unsupported";
        ct.ThrowIfCancellationRequested();
        var si = new ProcessStartInfo(remote) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = dir };
        // ArgumentList passes the value as one argument, so it needs no manual quoting.
        si.ArgumentList.Add(arg);
        using var helper = Diag.Start(si);
        // Process.Start can return null when no new process was started.
        if (helper is null) return "failed";
        try
        {
            // If ct is cancelled, WaitForExitAsync throws and the finally block below still cleans
            // up the helper.
            await helper.WaitForExitAsync(ct).ConfigureAwait(false);
            // The target is checked again after the helper exits, because the program may have
            // restarted or the config may have changed while it ran.
            return helper.ExitCode == 0 && await Ci2BlockTargetCurrentAsync(target, ct) ? "sent" : "failed";
        }
        finally
        {
            // This kills a helper left running after cancellation, then waits without a token so
            // it is gone before the using disposes the handle. Kill can throw if the helper exits
            // in between; that is ignored.
            if (!helper.HasExited)
            {
                try { helper.Kill(entireProcessTree: true); } catch { }
                await helper.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
    }


    /// <summary>
    /// With running false no processes are listed and no windows are enumerated, so the summary is
    /// built from an empty observation list.
    /// </summary>
    void Ci2ObserveWindows(bool running)
    {
        var obs = new List<Ci2WinObservation>();
        // The caller owns these Process objects; the finally block disposes every one of them.
        var current = running ? Ci2ValidatedProcesses() : new List<Diag>();
        try
        {
            // The trust flag is refreshed on each pass. The hash cache in Ci2BinaryTrusted
            // rehashes only when the path, length or write time changes.
            _ci2BinaryTrusted = Ci2BinaryTrusted(_ci2ProgExe);
            var pids = new HashSet<uint>(current.Select(p => (uint)p.Id));
            if (pids.Count > 0)
            {
                // EnumWindows visits every top-level window. Each return true continues the
                // enumeration, so skipped windows never stop it.
                _ = EnumWindows((h, _) =>
                {
                    // A zero return means the handle is no longer valid; that window is skipped.
                    if (GetWindowThreadProcessId(h, out var pid) == 0) return true;
                    var same = pids.Contains(pid);
                    // Processen buiten ons tellen alleen mee wanneer de smoke ze laat meekijken (s_ci2SmokeForeignPids).
                    if (!same && !Ci2SmokeObserveForeign(pid)) return true;
                    var cls = Ci2ClassName(h);
                    var owner = GetWindow(h, GwOwner);
                    // An unowned window counts as same-process. An owned one counts only when its
                    // owner's pid equals the window's pid.
                    var ownerSameProcess = owner == IntPtr.Zero || (GetWindowThreadProcessId(owner, out var ownerPid) != 0 && ownerPid == pid);
                    GetWindowRect(h, out var r);
                    obs.Add(new Ci2WinObservation(h.ToInt64(), (int)pid, cls, IsWindowVisible(h),
                        Core.Ci2WindowIdentity.Classify(same, _ci2BinaryTrusted, cls, ownerSameProcess),
                        r.Right - r.Left, r.Bottom - r.Top));
                    return true;
                }, IntPtr.Zero);
            }
        }
        catch { }
        finally
        {
            foreach (var p in current) p.Dispose();
        }

        // Only windows classified as some kind feed the summary. It is logged only when it differs
        // from the previous pass.
        var summary = Core.Ci2WindowIdentity.Summarize(running, obs.Where(o => o.Kind != Core.Ci2WindowKind.None).Select(o => (o.Kind, o.Visible)));
        if (summary != _ci2OsdSummary) AppendRuntimeLog("Cash2: " + Core.Ci2WindowIdentity.Label(summary) + ".");
        _ci2OsdSummary = summary;
        // Ci2LastWindows keeps every observation, including windows of kind None.
        Ci2LastWindows = obs;

        // Cash2-vensters die buiten de servicebediening niet in beeld horen, worden verborgen
        // (niet gesloten).
        var unlocked = Ci2OperatorSettingsUnlocked;
        var concealed = 0;
        foreach (var o in obs)
        {
            // MayConceal decides from the class, the kind, binary trust, whether the pid still has
            // its recorded start time, visibility and the unlock state.
            if (!Core.Ci2WindowIdentity.MayConceal(o.ClassName, o.Kind, _ci2BinaryTrusted,
                Ci2SameInstanceNow(o), o.Visible, unlocked)) continue;
            var h = new IntPtr(o.Handle);
            // Before hiding, this checks again that the handle still belongs to the same pid and
            // class, because a window can close and its handle be reused between enumeration and
            // this loop. SW_HIDE hides the window; it does not close it.
            if (GetWindowThreadProcessId(h, out var cpid) != 0 && cpid == (uint)o.Pid && Ci2ClassName(h) == o.ClassName) { _ = ShowWindow(h, SwHide); concealed++; }
        }
        if (concealed > 0)
        {
            Ci2SettingsConcealed += concealed;
            // Hiding a window can leave focus elsewhere, so the booth window is brought back to
            // the foreground.
            Ci2RestoreBoothFocus();
            // This logs only on the first pass that conceals a window after a pass where nothing
            // was concealed or visible.
            if (!_ci2SettingsVisible) AppendRuntimeLog("Cash2: instellingenvenster buiten het servicemenu uit beeld gehouden.");
        }
        // The flag is true if something was hidden this pass, or a visible service or settings
        // window exists while unlocked. The is-pattern binds before &&, so the kind test covers
        // both kinds.
        _ci2SettingsVisible = concealed > 0 || obs.Any(o => o.Kind is Core.Ci2WindowKind.ServiceMenu or Core.Ci2WindowKind.Settings && o.Visible && unlocked);
    }

    /// <summary>
    /// A null smoke pid set means no foreign process is ever observed.
    /// </summary>
    static bool Ci2SmokeObserveForeign(uint pid) => s_ci2SmokeForeignPids?.Contains(pid) ?? false;

    // Verificatie van de Cash2-binary op lengte en SHA-256.
    internal static bool Ci2BinaryTrusted(string? exe)
    {
        if (exe is null) return false;
        try
        {
            var fi = new FileInfo(exe);
            if (!fi.Exists) return false;
            // The cache hit needs the same path string, byte length and UTC write time as the last
            // hash. An exception is not cached, so the next call retries.
            if (s_ci2HashCache is var hc && hc is not null && hc.Value.path == exe && hc.Value.length == fi.Length && hc.Value.utc == fi.LastWriteTimeUtc)
                return hc.Value.trusted;
            using var fs = File.OpenRead(exe);
            var hash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            // ToHexString gives uppercase hex, which is lowercased, so an override hash matches
            // only when it is written in lowercase. The override applies only when both smoke
            // values are set and the full paths match without regard to case.
            bool ok = (fi.Length == 7_358_688 && hash == "33915ad6f19ce4eb51d408c06febca3a2573acdfa889a2da9ced40f64adde5c6") ||
                      (s_ci2SmokeTrustedSha256 is { } shaOvr && s_ci2SmokeTrustedExe is { } exeOvr && string.Equals(Path.GetFullPath(exeOvr), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase) && hash == shaOvr);
            s_ci2HashCache = (exe, fi.Length, fi.LastWriteTimeUtc, ok);
            return ok;
        }
        catch { return false; }
    }

    /// <summary>
    /// Nothing is opened here. The click only starts the unlock window and shows instructions, and
    /// it refuses without a keystroke config, with the service panel hidden, or during a guest
    /// session.
    /// </summary>
    private void ServiceOpenCi2Settings_Click(object sender, RoutedEventArgs e)
    {
        if (!Core.Ci2KeystrokeProgram.MayOpenSettings(_ci2KsConfig is not null, ServicePanel.Visibility == Visibility.Visible, CurrentConfigGate().GuestSessionActive))
        {
            ServiceCi2SettingsText.Text = "Cash2 Keystroke is niet de gekozen betaalwijze, of er loopt een sessie.";
            return;
        }
        // For example, a click at 12:00 UTC allows the settings until 12:10, but only while
        // ServiceMenuOpenAnywhere stays true.
        _ci2OperatorSettingsUntil = DateTimeOffset.UtcNow.AddMinutes(10);
        ServiceCi2SettingsText.Text = Ci2KeystrokeProgramRunning()
            ? "Open de Cash2-instellingen met de eigen service-sneltoets van Cash2 (standaard Ctrl+Alt+S, met het Cash2-wachtwoord). Sluit ze met HIDE op de pagina About. Status: " + Core.Ci2WindowIdentity.Label(_ci2OsdSummary) + "."
            : "Cash2 Keystroke draait niet of is niet geïnstalleerd.";
    }

    /// Het Cash2-instellingenvenster is nooit baliesessie- of klant-zichtbaar: alleen met het
    /// CydaTro-servicemenu open, en ook dan maar 10 minuten per operatordruk.
    private bool Ci2OperatorSettingsUnlocked => ServiceMenuOpenAnywhere && DateTimeOffset.UtcNow < _ci2OperatorSettingsUntil;

    private void Ci2LockOperatorSettings()
    {
        // The default DateTimeOffset is the minimum value, so the UtcNow comparison in
        // Ci2OperatorSettingsUnlocked is false right away.
        _ci2OperatorSettingsUntil = default;
    }

    private static bool Ci2SameInstanceNow(Ci2WinObservation o)
    {
        DateTime startUtc;
        // This pid must have been recorded by Ci2ValidatedProcesses. A pid with no recorded start
        // time is never treated as the same instance. The lock covers only the dictionary lookup.
        lock (s_ci2InstanceStarts) if (!s_ci2InstanceStarts.TryGetValue(o.Pid, out startUtc)) return false;
        try
        {
            using var p = Diag.GetProcessById(o.Pid);
            // Comparing start times rejects an unrelated process that reused the pid.
            return !p.HasExited && p.StartTime.ToUniversalTime() == startUtc;
        }
        catch { return false; }
    }

    /// Na bekijken gedraagt de kiosk zich weer als een kiosk: het booth-venster krijgt de
    /// voorgrond terug. Alleen ingrijpen wanneer de voorgrond niet al bij dit proces ligt.
    private void Ci2RestoreBoothFocus()
    {
        var fg = GetForegroundWindowKs();
        // Activate is called only when no foreground window exists or the foreground belongs to
        // another process.
        if (fg != IntPtr.Zero && GetWindowThreadProcessId(fg, out var pid) != 0 && (int)pid == Environment.ProcessId) return;
        try { Activate(); } catch { }
    }

    private static string Ci2ClassName(IntPtr h)
    {
        // Win32 class names are at most 256 characters. A zero return from GetClassNameW gives an
        // empty string.
        var buf = new char[256];
        var n = GetClassNameW(h, buf, buf.Length);
        return n <= 0 ? "" : new string(buf, 0, n);
    }

    /// Actief keystrokeproces in onze sessie met het geverifieerde bestand; identiteit per
    /// StartTime in s_ci2InstanceStarts.
    private static List<Diag> Ci2ValidatedProcesses()
    {
        // The session must equal this process's session, so instances in other user sessions are
        // left out.
        var session = Diag.GetCurrentProcess().SessionId;
        var result = new List<Diag>();
        foreach (var p in Diag.GetProcesses())
        {
            var k = false;
            try
            {
                k = Core.Ci2KeystrokeProgram.IsKeystrokeProcessName(p.ProcessName, s_ci2ValidatedExe) &&
                    Core.Ci2KeystrokeProgram.IsValidatedProcess(p.MainModule?.FileName, s_ci2ValidatedExe, p.SessionId, session) && !p.HasExited;
                // Each validated pid's UTC start time is stored for Ci2SameInstanceNow. Entries
                // are overwritten when seen again and are not removed here.
                if (k) lock (s_ci2InstanceStarts) s_ci2InstanceStarts[p.Id] = p.StartTime.ToUniversalTime();
            }
            catch { }
            // A process that throws during the checks keeps k false and is disposed at once; only
            // matches are returned.
            if (k) result.Add(p); else p.Dispose();
        }
        return result;
    }

    /// <summary>
    /// Candidate folders come from uninstall registry entries whose DisplayName contains either
    /// substring, compared without case. Fixed folder names under four special folders are added.
    /// Empty and duplicate folders are dropped, top-level .exe files are listed, and PickExecutable
    /// chooses among them.
    /// </summary>
    internal static string? FindCi2KeystrokeExecutable()
    {
        var dirs = new List<string>();
        foreach (var t in new[] {
                     (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                     (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                     (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                 })
        {
            try
            {
                using var root = t.Item1.OpenSubKey(t.Item2);
                if (root is null) continue;
                foreach (var sub in root.GetSubKeyNames())
                {
                    using var k = root.OpenSubKey(sub);
                    if (k?.GetValue("DisplayName") is not string name) continue;
                    if (!name.Contains("cash-interface2", StringComparison.OrdinalIgnoreCase) &&
                        !name.Contains("keystroke", StringComparison.OrdinalIgnoreCase)) continue;
                    if (k.GetValue("InstallLocation") is string loc && loc.Length > 0) dirs.Add(loc);
                    if (k.GetValue("DisplayIcon") is string icon && icon.Length > 0)
                        dirs.Add(Path.GetDirectoryName(icon.Split(',')[0].Trim('"')) ?? "");
                }
            }
            catch { }
        }
        foreach (var b in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
        {
            if (string.IsNullOrEmpty(b)) continue;
            dirs.Add(Path.Combine(b, "bksoft", "CI2keystroke"));
            dirs.Add(Path.Combine(b, "bksoft", "CI2 keystroke"));
            dirs.Add(Path.Combine(b, "CASH-Interface2"));
            dirs.Add(Path.Combine(b, "CI2Keystroke"));
            dirs.Add(Path.Combine(b, "CASH-Interface2 keystroke edition"));
        }
        var candidates = new List<string>();
        foreach (var d in dirs.Where(d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (Directory.Exists(d)) candidates.AddRange(Directory.EnumerateFiles(d, "*.exe", SearchOption.TopDirectoryOnly));
            }
            catch
            {
            }
        }
        return Core.Ci2KeystrokeProgram.PickExecutable(candidates);
    }

    internal ConfigSync? ConfigSync { get; set; }

    /// <summary>
    /// A web UI state older than WebUiStateLease is treated as absent. A page that stopped
    /// reporting then no longer holds the menu open or a session active.
    /// </summary>
    WebUiState? FreshWebUiState()
    {
        var state = _webUiState;
        return state is not null && DateTimeOffset.UtcNow - state.AtUtc <= WebUiStateLease
            ? state
            : null;
    }

    internal bool ServiceMenuOpenAnywhere => ServicePanel.Visibility == Visibility.Visible || ServicePinPromptActive || FreshWebUiState()?.ServiceMenuOpen == true;
    internal ConfigApplyGate CurrentConfigGate() => CurrentConfigGate(null);

    /// <summary>
    /// Owner ids come from confirmedOwner when given, else from _config. The gate's three values
    /// are: a session or payment is active, the activity snapshot is busy, and a payment hold
    /// reason exists.
    /// </summary>
    internal ConfigApplyGate CurrentConfigGate(ConfigRequestOwner? confirmedOwner)
    {
        var web = FreshWebUiState();
        var tenant = confirmedOwner is null ? _config.OwnerTenantId : confirmedOwner.Tenant;
        var device = confirmedOwner is null ? _config.OwnerDeviceId : confirmedOwner.Device;
        var enrollment = confirmedOwner is null ? _config.OwnerEnrollmentId : confirmedOwner.Enrollment;
        var reason = ConfigPaymentHoldReason(tenant, device, enrollment, web);
        // The hold reason is logged only when it changes, not on every gate query.
        if (reason != _lastConfigPaymentHold)
        {
            _lastConfigPaymentHold = reason;
            if (reason is not null) AppendRuntimeLog("Nieuwe instellingen wachten op betaling: " + reason);
        }
        bool webPaying = _session.State is BoothSessionState.CreditSelected or BoothSessionState.Paying or BoothSessionState.PayComplete or BoothSessionState.ShareReady;
        return new ConfigApplyGate(
            _nativeStarting || _nativeQrOffering || _nativeFinalizing || _nativeSession is not null || webPaying || (web?.GuestSessionActive == true),
            ActivitySnapshot().Busy,
            reason is not null) { PaymentReason = reason };
    }

    /// <summary>
    /// The order of checks sets which reason wins. Live payment signals come first. The journal is
    /// read only when tenant, device and enrollment are all non-empty. A pending QR intent is
    /// checked last.
    /// </summary>
    string? ConfigPaymentHoldReason(string tenant, string device, string enrollment, WebUiState? web)
    {
        if (_nativeTerminalChecking || _payter?.State is Core.PayterTerminalState.ConfirmedPaid or Core.PayterTerminalState.Paid ||
            _ci2?.OpenCardBalanceCents > 0 || web?.PaymentPending == true)
            return "payment_pending";
        if (!string.IsNullOrEmpty(tenant) && !string.IsNullOrEmpty(device) && !string.IsNullOrEmpty(enrollment))
        {
            try
            {
                if (NativeSessions.HasUnresolvedQr(tenant, device, enrollment))
                    return "payment_qr_retained";
                if (NativeSessions.HasPendingGuestCheckout(tenant, device, enrollment))
                    return "payment_checkout_retained";
                if (NativeSessions.HasPendingCash2Offer(tenant, device, enrollment))
                    return "payment_cash2_retained";
            }
            catch (Exception ex)
            {
                // A journal read error is logged once per exception type. A later successful read
                // clears the remembered type, so the same error is logged again if it comes back.
                if (_lastPaymentJournalError != ex.GetType())
                {
                    _lastPaymentJournalError = ex.GetType();
                    AppendRuntimeLog("Betaaljournaal niet leesbaar: " + ex.GetType().Name);
                }
                return "payment_journal_unavailable";
            }
            _lastPaymentJournalError = null;
        }
        if (_nativeQrIntent is not null) return "payment_pending";
        return null;
    }

    /// <summary>
    /// Flag is true only for a JSON true value; missing, non-boolean or non-object input gives
    /// false.
    /// </summary>
    private object HandleWebUiState(JsonElement parameters)
    {
        static bool Flag(JsonElement p, string name) => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        // before comes through FreshWebUiState, so after a lease has expired a new report raises
        // no kick and no menu-closed handling.
        var before = FreshWebUiState();
        var state = new WebUiState(
            Flag(parameters, "serviceMenuOpen"),
            Flag(parameters, "guestSessionActive"),
            Flag(parameters, "paymentPending"),
            DateTimeOffset.UtcNow,
            Flag(parameters, "shareScreen"));
        _webUiState = state;
        if (before is not null && (before.GuestSessionActive || before.PaymentPending) &&
            !state.GuestSessionActive && !state.PaymentPending)
        {
            // A guest session or payment that has just ended lets config sync retry applying held
            // settings.
            ConfigSync?.Kick();
        }
        if (before?.ServiceMenuOpen == true && !state.ServiceMenuOpen) OnServiceMenuClosedByOperator();
        if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(ObserveUsbLight);
        if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(UpdateCi2KeystrokeReceiverTitle);
        var sync = ConfigSync?.State;
        // pendingVersion is set only when the pending config differs from the applied one.
        // appliedVersion falls back to the config's desired version when nothing is applied yet.
        return new
        {
            ok = true,
            leaseMs = (int)WebUiStateLease.TotalMilliseconds,
            appliedVersion = sync?.Applied?.Version ?? _config.DesiredVersion,
            appliedSha256 = sync?.Applied?.PayloadSha256,
            guestSha256 = _config.GuestSha256,
            pendingVersion = sync?.Pending is { } pending && !pending.SameAs(sync.Applied) ? pending.Version : null,
            status = sync?.Describe(ConfigSync?.Online ?? false),
            blocked = AdminBlock.Blocked,
            blockScope = AdminBlock.Scope,
            blockCheckedAt = AdminBlock.CheckedAtUtc?.ToString("O")
        };
    }

    private object HandleConfigGuestSnapshot()
    {
        // _config is read once, so version, hash and JSON all come from the same config object.
        var c = _config;
        var snap = c.GuestJson;
        return new
        {
            ok = snap is not null && GuestSnapshotCheck.IsValid(snap, c.GuestSha256),
            version = c.DesiredVersion,
            sha256 = c.GuestSha256,
            json = snap
        };
    }

    internal void ShowConfigSyncStatus(string? appliedVersion, string text)
    {
        // A blank applied version leaves the shown version as it was.
        if (!string.IsNullOrWhiteSpace(appliedVersion)) VersionText.Text = appliedVersion;
        ServiceConfigSyncText.Text = text;
        // The guest stage is redrawn only in phases that show config progress, or while a native
        // start is refreshing config.
        var control = GuestDesignOwned && (_guestPhase is GuestPhase.Idle or GuestPhase.Activation or GuestPhase.WaitingOffline or GuestPhase.Error || _nativeStartConfigRefreshing);
        if (control) UpdateGuestStage();
    }

    void OnServiceMenuClosedByOperator()
    {
        _servicePaymentGrant = null;
        _servicePaymentOpening = null;
        ServicePaymentRows.Children.Clear();
        ServicePaymentRevenueText.Text = "";
        // Closing the menu ends any operator unlock of the Ci2 settings at once.
        Ci2LockOperatorSettings();
        // Each step below checks ServiceMenuOpenAnywhere again. The menu can still count as open
        // through the service panel, the PIN prompt or a fresh web state.
        if (_kioskScreenMovePending && !ServiceMenuOpenAnywhere)
        {
            _kioskScreenMovePending = false;
            ApplyKioskScreen();
        }
        ConfigSync?.Kick();
        if (NativeGuestOwned && !ServiceMenuOpenAnywhere)
            ActivateCash2NativeGuestAsync(refreshCamera: true);
        if (NativeGuestOwned && !ServiceMenuOpenAnywhere && !_desktopPaused)
            ResumeNativeQrAsync();
        _ci2OperatorSettingsOpen = false;
        if (_ci2KsConfig is not null && !ServiceMenuOpenAnywhere) Ci2KeystrokeProgramTick();
    }

    /// <summary>
    /// The store is created on first use; the state is loaded from it once and kept in _adminBlock.
    /// </summary>
    BoothBlockStore AdminBlockStore => _adminBlockStore ??= new BoothBlockStore(Path.Combine(AppPaths.DataDirectory, "admin-block.json"));

    internal BoothBlockState AdminBlock => _adminBlock ??= AdminBlockStore.Load();

    internal void ObserveAdminBlock(BoothBlockObservation observation)
    {
        var before = AdminBlock;
        var next = BoothBlockPolicy.Apply(before, observation);
        // Apply returns the same reference when the observation changes nothing, so nothing is
        // saved or logged.
        if (ReferenceEquals(next, before)) return;
        try { AdminBlockStore.Save(next); }
        catch (Exception ex)
        {
            AppendRuntimeLog("Blokkadestatus niet opgeslagen: " + ex.GetType().Name);
            // If saving fails, a new blocked state is still applied in memory. An unblocked state
            // is not, so a failed save never lifts a block.
            if (!next.Blocked) return;
        }
        _adminBlock = next;
        // Session UI is refreshed only when the blocked flag itself changes, not for scope or
        // check-time updates.
        if (before.Blocked != next.Blocked)
        {
            AppendRuntimeLog(next.Blocked
                ? "Booth geblokkeerd door beheer (" + next.Scope + "); geen nieuwe sessies, lopend werk rondt af."
                : "Blokkade door beheer opgeheven.");
            RefreshSessionUi();
        }
    }

    internal bool RestartsForNativeDesignUpdates => NativeGuestOwned && NativeConnectedSmokeReport is null;

    /// <summary>
    /// Whether the candidate config's guest assets are in place: the offline set marked ready for its
    /// fingerprint must still resolve and verify on disk; otherwise they are being prepared or the
    /// last prepare's error says why not (CandidateAssetPolicy). PrepareCandidateAssetsSoon prepares.
    /// </summary>
    internal async Task<(CandidateAssetState Assets, string? Failure)> CandidateAssetsAsync(DeviceConfigResponse response, CancellationToken ct)
    {
        var ready = OfflineSetPreparer.ReadOfflineReady(OfflineStore);
        var (snapshot, reason) = await OfflineStore.ResolveStartableAsync(ct, response.ConfigFingerprint);
        var prepare = OfflinePrepareState.Current;
        // The resolve failure reason is passed on only when no startable snapshot was found for
        // the fingerprint.
        return CandidateAssetPolicy.Evaluate(response.ConfigFingerprint, ready?.ConfigFingerprint,
            snapshot is not null, snapshot is null ? reason : null, prepare.Running, prepare.ErrorCode);
    }

    internal void PrepareCandidateAssetsSoon(string? fingerprint, bool refresh = true)
    {
        // With refresh false, a fingerprint already marked ready skips preparation.
        if (!refresh && fingerprint is not null &&
            OfflineSetPreparer.ReadOfflineReady(OfflineStore)?.ConfigFingerprint == fingerprint)
            return;
        var prepare = OfflinePrepareState.Current;
        var now = DateTimeOffset.UtcNow;
        // No new prepare starts while one runs, or for the same fingerprint within 30 seconds. For
        // example, with the first call at t=0, a repeat at t=20 is ignored and one at t=31 starts
        // again. A different fingerprint is not throttled.
        if (prepare.Running || (_lastCandidatePrepareFingerprint == fingerprint && now - _lastCandidatePrepareAt < TimeSpan.FromSeconds(30)))
            return;
        // The fingerprint and time are recorded before the task starts, so the throttle applies
        // even if that prepare fails.
        _lastCandidatePrepareFingerprint = fingerprint;
        _lastCandidatePrepareAt = now;
        _ = Task.Run(async () =>
        {
            // This is fire-and-forget. Config sync is kicked only when RunOfflinePrepareAsync
            // returns a non-null result.
            if (await RunOfflinePrepareAsync("config_candidate", true) is not null)
                ConfigSync?.Kick();
        });
    }
}
